using Brabevex.Engine.Language;
using Brabevex.Engine.Reason.Thinking;
using Brabevex.Engine.Reason.Understanding;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Tracing;

namespace Brabevex.Engine.Reason;

/// <summary>
/// EE-gather-MQ — multi-query gather plan (generic capability, launch-week).
///
/// <para>When the prover needs a comparison / difference / multi-
/// support gather its gap does not name a SINGLE subject — it
/// needs every element of the comparison: departments for a
/// comparison question, the success + failure case for a
/// causal-why query, the multiple ranked indicators for a
/// multi-support inductive generalisation, etc.
/// </para>
///
/// <para>Pre-MQ, the only outer-gather path was the single-shot
/// <c>Research(_lastGapOrigin)</c> call after a decline. The probe
/// gap (e.g. "a universally quantified generalisation about every
/// 'telemetry indicator' requires enumerating all instances…")
/// steers DISCOVERY at one subject only — so the comparison /
/// difference / multi-support reasoning still declined because
/// one of the operands was missing.
/// </para>
///
/// <para>MQ closes that gap. The caller hands a
/// <see cref="Plan"/> — a primary gap project plus an ordered list
/// of related subjects — and <see cref="Execute"/> runs the
/// secondary queries SERIALLY before re-probing the outer loop.
/// The plan is policy-neutral: every term is a name; the caller
/// derived it from the question's structure
/// (<see cref="RelatedSubjects"/>); discovery
/// does the real work of finding the substrate records each
/// subject needs. No domain knowledge, no vocab additions, no
/// trigger list.
/// </para>
///
/// <para>Bounded by the existing per-turn gather budgets;
/// each secondary query decrements the same fetch budget
/// the primary did. The plan tolerates an empty / null
/// related-subjects array (it is just a single-subject plan);
/// a plan with zero subjects is a no-op.
/// </para>
/// </summary>
public static class MultiQueryGatherPlan
{
    /// <summary>
    /// A multi-query gather plan: the primary gap project plus
    /// an ordered list of related subjects the prover needs
    /// alongside it. Composable from any caller-supplied
    /// collection of names; the plan itself knows nothing about
    /// HOW the names relate or WHY the question wants them.
    /// </summary>
    public sealed record Plan(
        string GapOrigin,
        IReadOnlyList<string> Subjects);

    /// <summary>
    /// Outcome of an MQ gather run. Reports how many records the
    /// secondary queries added (the per-run
    /// <c>LastGatheredRecordCount</c> is reset by the
    /// caller's OUTER-level Research; the secondary added count
    /// surfaces here so a driver / test can confirm the plan
    /// fired) PLUS how many subjects were planned in total.
    /// </summary>
    /// <param name="RecordsAdded">
    /// Records landed across all secondary queries. Zero when
    /// every secondary's <c>Research</c> returned 0 (mock world,
    /// budget already exhausted, etc.).
    /// </param>
    /// <param name="QueriesIssued">
    /// Number of secondary <c>Research</c> calls actually fired.
    /// May be less than <c>SubjectsPlanned</c> when a budget
    /// gates a subject out before the loop reaches it (the
    /// per-turn query / fetch caps the researcher already
    /// enforces).
    /// </param>
    /// <param name="SubjectsPlanned">
    /// The plan's full subject count; useful for trace + test
    /// assertions but does NOT promise each subject fired.
    /// </param>
    public readonly record struct Result(
        int RecordsAdded,
        int QueriesIssued,
        int SubjectsPlanned,
        bool BudgetStopped,
        GatherStopReason StopReason)
    {
        /// <summary>True when the run stopped because the gap became answerable.</summary>
        public bool AnswerableStopped => StopReason == GatherStopReason.AnswerableFactLanded;
    }

    /// <summary>
    /// Build a plan from explicit subject names. De-duplicates
    /// case-insensitively while preserving the caller's first-
    /// occurrence ordering (so the primary still goes first and
    /// the caller's ranking — e.g. "alpha department first" —
    /// survives).
    /// </summary>
    public static Plan FromSubjects(
        string gapOrigin,
        IEnumerable<string> subjects)
    {
        ArgumentNullException.ThrowIfNull(gapOrigin);
        ArgumentNullException.ThrowIfNull(subjects);

        var list = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Blank entries are dropped and the rest trimmed before the case-insensitive check, so "
        // Alpha" and "alpha" collapse to the first one seen.
        foreach (var raw in subjects)
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            var s = raw.Trim();
            if (!seen.Add(s)) continue;
            list.Add(s);
        }
        return new Plan(gapOrigin, list);
    }

    /// <summary>
    /// Build a plan from the primary gap project + an ordered
    /// list of related subjects. The primary ALWAYS leads the
    /// plan so the narrated proposition is preserved as the
    /// authoritative fact-find target.
    /// </summary>
    public static Plan FromPrimaryAndRelated(
        string gapOrigin,
        string primarySubject,
        IEnumerable<string>? relatedSubjects = null)
    {
        ArgumentNullException.ThrowIfNull(gapOrigin);
        ArgumentNullException.ThrowIfNull(primarySubject);

        // The primary goes first so first-occurrence de-duplication keeps it in the lead even if a
        // related subject repeats it.
        var subjects = new List<string> { primarySubject };
        if (relatedSubjects is not null) subjects.AddRange(relatedSubjects);
        return FromSubjects(gapOrigin, subjects);
    }

    /// <summary>
    /// Build a plan whose subjects are the queries discovered from a
    /// need phrase (see <see cref="DiscoverNeedQueries"/>).
    /// </summary>
    public static Plan FromNeedPhrase(
        string gapOrigin,
        string needPhrase,
        ILanguage? language = null)
    {
        ArgumentNullException.ThrowIfNull(gapOrigin);
        ArgumentNullException.ThrowIfNull(needPhrase);

        return FromSubjects(gapOrigin, DiscoverNeedQueries(needPhrase, language));
    }

    /// <summary>
    /// Discover the query phrases a need phrase stands for: the
    /// substrate's own candidates first, then (when a language is
    /// supplied) the need's content words joined into one phrase and,
    /// for a single content word, its singular form. Falls back to the
    /// trimmed need phrase when nothing else was found.
    /// </summary>
    public static IReadOnlyList<string> DiscoverNeedQueries(
        string needPhrase,
        ILanguage? language = null)
    {
        ArgumentNullException.ThrowIfNull(needPhrase);

        // Substrate candidates come first so they lead the list; language-derived queries below
        // are only appended when not already present.
        var queries = new List<string>(SourceQualificationStore.DiscoverCandidatesFromNeed(needPhrase));
        if (language is not null)
        {
            var tokens = SourceQualificationStore.TokenizeNeed(needPhrase);
            if (tokens.Count > 0)
            {
                var content = new List<string>();
                foreach (var token in tokens)
                {
                    if (!language.IsFunctionWord(token)) content.Add(token);
                }
                // All content words are joined into one phrase; with tokens "the", "server",
                // "logs" and "the" a function word, this adds "server logs".
                if (content.Count >= 1)
                    AddDistinctQuery(queries, string.Join(' ', content));
                // Singularizing applies only to a single content word; a multi-word phrase is left
                // as it stands.
                if (content.Count == 1)
                {
                    var singular = language.SingularizeNoun(content[0]);
                    // A singular equal to the original, ignoring case, would be a duplicate, and a
                    // one-character result is too short to search, so both are skipped.
                    if (!string.Equals(singular, content[0], StringComparison.OrdinalIgnoreCase)
                        && singular.Length > 1)
                    {
                        AddDistinctQuery(queries, singular);
                    }
                }
            }
        }
        // The raw phrase is the last resort, used only when nothing was discovered; a blank phrase
        // yields an empty list.
        if (queries.Count == 0 && !string.IsNullOrWhiteSpace(needPhrase))
            queries.Add(needPhrase.Trim());
        return queries;
    }

    /// <summary>
    /// Up to two alternate queries for a need phrase: the discovered
    /// queries after the first. Empty when discovery found one or none.
    /// </summary>
    public static IReadOnlyList<string> DiscoverNeedAlternates(
        string needPhrase,
        ILanguage? language = null)
    {
        var queries = DiscoverNeedQueries(needPhrase, language);
        // The first discovered query is the one normally already tried, so only the ones after it
        // count as alternates.
        if (queries.Count <= 1) return Array.Empty<string>();
        return queries.Skip(1).Take(2).ToList();
    }

    private static void AddDistinctQuery(List<string> list, string phrase)
    {
        if (string.IsNullOrWhiteSpace(phrase)) return;
        var s = phrase.Trim();
        if (list.Any(x => string.Equals(x, s, StringComparison.OrdinalIgnoreCase))) return;
        list.Add(s);
    }

    /// <summary>
    /// The related subjects a query plan names — properties, compared
    /// operands, anchors / selectors and set arguments / types — in
    /// first-occurrence order, de-duplicated case-insensitively.
    /// </summary>
    public static IReadOnlyList<string> RelatedSubjects(QueryPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);

        var related = new List<string>();
        CollectRelated(plan, related);
        return related;
    }

    private static void CollectRelated(QueryPlan plan, List<string> related)
    {
        switch (plan)
        {
            case HoldsPlan holds:
                AddRelated(related, holds.Property);
                break;
            case ModalHoldsPlan modal:
                AddRelated(related, modal.Property);
                break;
            case FuzzyHoldsPlan fuzzy:
                AddRelated(related, fuzzy.Property);
                break;
            case ComparePlan compare:
                AddRelated(related, compare.SubjectA);
                AddRelated(related, compare.SubjectB);
                break;
            case DifferencePlan difference:
                AddRelated(related, difference.SubjectA);
                AddRelated(related, difference.SubjectB);
                break;
            case ProjectPlan project:
                AddRelated(related, project.Anchor);
                AddRelated(related, project.Selector);
                break;
            // Conjunctions recurse into every part, so the subjects of all parts land in one list
            // in part order.
            case ConjoinPlan conjoin:
                foreach (var part in conjoin.Parts)
                    CollectRelated(part, related);
                break;
            case NamePlan name:
                CollectSetRelated(name.Set, related);
                break;
            case CountPlan count:
                CollectSetRelated(count.Set, related);
                break;
            case ExtremePlan extreme:
                CollectSetRelated(extreme.Set, related);
                AddRelated(related, extreme.Property);
                break;
        }
    }

    private static void CollectSetRelated(SetExpr set, List<string> related)
    {
        switch (set)
        {
            // A filter chain is walked down to its source, so each filter argument and the
            // innermost type are all collected, outermost first.
            case FilterSet filter:
                AddRelated(related, filter.Argument);
                CollectSetRelated(filter.Source, related);
                break;
            case OfTypeSet ofType:
                AddRelated(related, ofType.Type);
                break;
        }
    }

    private static void AddRelated(List<string> related, string surface)
    {
        if (string.IsNullOrWhiteSpace(surface)) return;
        var s = surface.Trim();
        if (related.Any(r => string.Equals(r, s, StringComparison.OrdinalIgnoreCase))) return;
        related.Add(s);
    }

    /// <summary>
    /// Run the plan's subjects serially through the researcher. Stops
    /// early when a budgeted researcher reports its budget exhausted, or
    /// when a query added records and <paramref name="isGapAnswerable"/>
    /// reports the gap answerable. When
    /// <paramref name="discoverNeedAlternatesOnMiss"/> is set, a planned
    /// subject that added nothing queues its need-phrase alternates.
    /// </summary>
    public static Result Execute(
        IAutoResearcher researcher,
        Plan plan,
        Tracer tracer,
        Func<bool>? isGapAnswerable = null,
        bool discoverNeedAlternatesOnMiss = false,
        ILanguage? language = null)
    {
        ArgumentNullException.ThrowIfNull(researcher);
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(tracer);

        // The queue grows while the loop runs, so it is a copy of the plan's list; alternates
        // appended here are visited by the same for loop because its bound is re-read each pass.
        var queue = new List<string>(plan.Subjects);
        // Only subjects from the original plan may spawn alternates; an alternate that misses adds
        // nothing further, so discovery cannot chain without end.
        var planned = new HashSet<string>(plan.Subjects, StringComparer.OrdinalIgnoreCase);
        // Tracks everything ever queued so an alternate equal to a planned subject or an earlier
        // alternate, ignoring case, is never run twice.
        var queued = new HashSet<string>(plan.Subjects, StringComparer.OrdinalIgnoreCase);
        int total = queue.Count;
        // A plan with zero subjects issues no Research call and reports Completed, not a budget
        // stop.
        if (total == 0)
        {
            tracer.Record(TraceKind.Research, "multi-query gather: empty plan (no subjects)");
            return new Result(0, 0, 0, false, GatherStopReason.Completed);
        }

        tracer.Record(TraceKind.Research,
            $"multi-query gather plan: {total} subject(s) " +
            $"for gap \"{Truncate(plan.GapOrigin, 60)}\" → " +
            $"[{string.Join(", ", plan.Subjects)}]");

        int records = 0;
        int issued = 0;
        var stop = GatherStopReason.Completed;
        for (int j = 0; j < queue.Count; j++)
        {
            var subject = queue[j];
            // Refreshed each pass because alternates may have lengthened the queue; the final
            // Result reports this grown count as SubjectsPlanned.
            total = queue.Count;
            // The budget is checked before each call, so a subject is never sent once the budgeted
            // researcher reports exhaustion; a plain researcher has no such gate and runs every
            // subject.
            if (researcher is BudgetedAutoResearcher budgeted && budgeted.BudgetExhausted)
            {
                stop = GatherStopReason.BudgetExhausted;
                tracer.Record(TraceKind.Research,
                    $"multi-query gather stop: budget exhausted " +
                    $"after {issued}/{total} queries " +
                    $"(q={budgeted.QueriesUsed}/{budgeted.Budget.MaxQueries} " +
                    $"f={budgeted.FetchesUsed}/{budgeted.Budget.MaxFetches})");
                break;
            }

            int added = researcher.Research(subject, plan.GapOrigin, tracer);
            issued++;
            records += added;
            tracer.Record(TraceKind.Research,
                $"multi-query secondary[{issued}/{total}]: " +
                $"subject=\"{subject}\" added={added}");

            // Alternates are sought only on a miss (zero added), only when the caller opted in,
            // and only for subjects that were in the plan itself.
            if (added == 0 && discoverNeedAlternatesOnMiss && planned.Contains(subject))
            {
                int alternates = 0;
                foreach (var alternate in DiscoverNeedAlternates(subject, language))
                {
                    if (!queued.Add(alternate)) continue;
                    queue.Add(alternate);
                    alternates++;
                    tracer.Record(TraceKind.Research,
                        $"need-phrase discovery: miss \"{subject}\" " +
                        $"→ alternate \"{alternate}\"");
                }
                if (alternates > 0)
                {
                    total = queue.Count;
                    tracer.Record(TraceKind.Research,
                        $"need-phrase discovery: +{alternates} alternate(s) " +
                        $"(queue={total})");
                }
            }

            // The re-probe runs only after a query landed records, since a query that added
            // nothing cannot have changed whether the gap is answerable.
            if (added > 0 && isGapAnswerable is not null)
            {
                bool answerable;
                try
                {
                    answerable = isGapAnswerable();
                }
                catch (Exception ex)
                {
                    tracer.Record(TraceKind.Error,
                        "multi-query gap re-probe error: " + ex.GetType().Name);
                    answerable = false;
                }
                if (answerable)
                {
                    stop = GatherStopReason.AnswerableFactLanded;
                    tracer.Record(TraceKind.Research,
                        $"multi-query gather stop: answerable fact landed " +
                        $"after {issued}/{total} queries " +
                        $"(subject=\"{subject}\", records={records})");
                    break;
                }
            }
        }

        // Derived from the stop reason so the flag and the reason can never disagree.
        bool budgetStopped = stop == GatherStopReason.BudgetExhausted;
        tracer.Record(TraceKind.Research,
            $"multi-query gather done: issued={issued}/{total} " +
            $"records={records} stop={stop}");
        return new Result(records, issued, total, budgetStopped, stop);
    }

    private static string Truncate(string s, int max)
    {
        // The cut adds an ellipsis, so a truncated result is max + 1 characters long.
        if (s.Length <= max) return s;
        return s.Substring(0, max) + "…";
    }
}
