using Brabevex.Engine.Compare;
using Brabevex.Engine.Language;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.GrammarTriples;
using Brabevex.Engine.Tracing;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Reason.Thinking;

// ---------------------------------------------------------------------------
// SubstrateGate — think() ensures facts before answering
// ---------------------------------------------------------------------------
//
// think() is the plan-assembly stage: it produces sub-questions, compose
// directives, and the QA branch, but it does NOT feed Stage 4 yet.
// Before the answer is assembled, this gate checks whether the substrate
// actually holds enough grammar-triple evidence to answer the plan's
// sub-questions. If it does not, a researcher converts the gap into new
// evidence — using the engine's own grammar parser, with no LLM.
//
// The gate is domain-general by design: a different domain supplies a
// different researcher; the charter / loop is fixed.
// ---------------------------------------------------------------------------

public static class SubstrateGate
{
    /// Minimum grammar-triple hits for two subjects to be considered a
    /// substrate-backed comparison. Re-measured live 2026-11-19 (same grid
    /// as the causal gate): empty = 0, thin = 0-4, ok = 370+. Sits in the
    /// measured gap; below this, comparison must come from research, not
    /// from the LLM.
    public const int ComparatorThinHits = 150;

    /// Minimum count of DEDICATED articles — subject is the article's
    /// own head noun — for two subjects to be backed by direct
    /// substrate evidence rather than entity-graph reachability.
    ///
    /// Triple-only probes can be false-OK: "mercury" can match
    /// (planet_mercury)-[kind]->(papers) because the planet's category
    /// link reaches it through the entity graph. Dedicated-article count
    /// is the structural direct-knowledge signal: an article titled
    /// "Plastic" holds many same-subject grammar triples, while an
    /// article that merely mentions plastics only adds one.
    public const int ComparatorMinDedicatedArticles = 2;

    /// Minimum grammar-triple hits for a causal-gate sub-question to be
    /// considered already substrated. Re-measured live 2026-11-19
    /// (sasimi sentence_head 43→53, csv_to_json 125→131, our-world
    /// 49→55): empty = 0, thin = 41-53, ok = 251+. Sits mid-gap; below
    /// this, the new evidence must come from research, not from the LLM.
    public const int CausalThinHits = 150;

    /// Ensure the comparator subjects have NON-THIN substrate. Every
    /// subject whose grammar-triple evidence falls below
    /// ComparatorThinHits, or that has too few dedicated articles, goes
    /// into one multi-query gather. No-op when no researcher is supplied.
    public static void EnsureSubstrateForComparator(
        Context ctx,
        IReadOnlyList<string> subjects,
        string gapOrigin,
        Tracer tracer)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(subjects);
        ArgumentNullException.ThrowIfNull(gapOrigin);
        ArgumentNullException.ThrowIfNull(tracer);

        var thinSubjects = new List<string>();
        foreach (var subject in subjects)
        {
            // Probe via the resolver — same candidate chain the
            // comparator uses at runtime — so the gate decides on the
            // same substrate we'll resolve from. A raw exact-match probe
            // would miss "Python programming language" while the
            // comparator happily resolves it to the stored "python".
            var candidates = ReasonerKeys.CandidateKeys(
                subject, ctx.Vocab, ctx.Compounds, ctx.Entities, ctx.Articles,
                ctx.NgramOracle);
            // Hits are summed across all candidate keys, so a record reachable from more than one
            // key is counted once per key.
            int hits = 0;
            foreach (var key in candidates)
                hits += ctx.GrammarTriples.QueryCount(key);
            var subjectLower = subject.ToLowerInvariant();
            int dedicated = CountDedicatedArticles(ctx, subjectLower);
            tracer.Record(TraceKind.Trace,
                $"comparator probe \"{subject}\": " +
                $"hits={hits} dedicated_articles={dedicated}");
            // Thin if EITHER below hits floor OR too few dedicated articles.
            if (hits < ComparatorThinHits
                || dedicated < ComparatorMinDedicatedArticles)
            {
                tracer.Record(TraceKind.Gap,
                    $"thin substrate ({hits} < {ComparatorThinHits}) " +
                    $"for \"{subject}\" → multi-query gather");
                thinSubjects.Add(subject);
            }
        }

        // Thin subjects are still traced as gaps when no researcher is present. The method then
        // returns without gathering, so the caller sees no change in the substrate.
        if (thinSubjects.Count == 0 || ctx.AutoResearcher is null)
            return;

        var plan = MultiQueryGatherPlan.FromSubjects(gapOrigin, thinSubjects);
        var result = MultiQueryGatherPlan.Execute(
            ctx.AutoResearcher,
            plan,
            tracer);

        // The rebuild only runs when research admitted at least one record. Zero records leaves
        // derived structure untouched and avoids a full rebuild.
        if (result.RecordsAdded > 0)
        {
            tracer.Record(TraceKind.Note,
                $"auto-research multi-query added {result.RecordsAdded} " +
                $"records across {result.QueriesIssued} subjects");
            // Multi-query ingested new facts; derived structure
            // (EntityStore, NgramOracle, SenseStore) is built once at
            // startup, so rebuild before the gate asserts non-thin —
            // otherwise the gate cannot see facts ingested a line above.
            RebuildAfterResearch(ctx, tracer);
        }
    }

    /// Ensure the subjects of causal, counterfactual and
    /// relational-attribute sub-questions have NON-THIN substrate.
    /// Pass-through and plan-step sub-need sub-questions contribute the
    /// parsed subject of their prompt. Each subject is reduced to its
    /// known form, probed once via the same resolver chain the
    /// comparator uses, and the thin ones go into one multi-query
    /// gather. No-op when no researcher is supplied.
    public static void EnsureSubstrateForCausal(
        Context ctx,
        ILanguage language,
        ThinkingPlan plan,
        Tracer tracer)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(language);
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(tracer);

        var seen = new HashSet<string>(StringComparer.Ordinal);
        var probes = new List<(string Subject, string Origin)>();
        foreach (var sq in plan.SubQuestions)
        {
            // Rationales are matched by ordinal prefix, so a rationale such as "causal/why-chain"
            // also counts. These kinds carry explicit subjects, so their Subjects list is probed
            // as given and the prompt is not re-parsed.
            if (sq.Rationale.StartsWith("causal/why", StringComparison.Ordinal) ||
                sq.Rationale.StartsWith("counterfactual", StringComparison.Ordinal) ||
                sq.Rationale.StartsWith("relational-attribute", StringComparison.Ordinal))
            {
                foreach (var s in sq.Subjects)
                    probes.Add((s, sq.Prompt));
                continue;
            }
            if (sq.Rationale.StartsWith("pass-through", StringComparison.Ordinal) ||
                Brabevex.Engine.Reason.QaFrames.PlanStepGatherHooks
                    .IsPlanStepSubNeedRationale(sq.Rationale))
            {
                // Pass-through and plan-step sub-need questions carry no usable Subjects, so the
                // subject is taken from the parsed prompt. A null parse or a blank subject adds no
                // probe.
                var cand = language.ParseQuestion(sq.Prompt)?.SubjectSurface.Trim();
                if (!string.IsNullOrEmpty(cand))
                    probes.Add((cand, sq.Prompt));
            }
        }

        var thin = new List<(string Subject, string Origin)>();
        foreach (var (raw, origin) in probes)
        {
            var subject = ReduceToKnownSubject(ctx, raw);
            var subjectLower = subject.ToLowerInvariant();
            // Dedup happens after reduction and lowercasing, so "Python programming language" and
            // "python" from different sub-questions are probed once, under the first origin that
            // reached them.
            if (!seen.Add(subjectLower))
                continue;

            var candidates = ReasonerKeys.CandidateKeys(
                subject, ctx.Vocab, ctx.Compounds, ctx.Entities, ctx.Articles,
                ctx.NgramOracle);
            int hits = 0;
            foreach (var key in candidates)
                hits += ctx.GrammarTriples.QueryCount(key);
            int dedicated = CountDedicatedArticles(ctx, subjectLower);
            tracer.Record(TraceKind.Trace,
                $"substrate probe \"{subject}\": " +
                $"hits={hits} dedicated_articles={dedicated}");
            // Causal probes need only one dedicated article, while the comparator needs
            // ComparatorMinDedicatedArticles. Thin still means either test fails: 60 hits with 0
            // dedicated articles is thin.
            if (hits < CausalThinHits || dedicated < 1)
                thin.Add((subject, origin));
        }

        if (thin.Count == 0 || ctx.AutoResearcher is null)
            return;

        // All thin subjects share the origin of the first thin entry as their gap origin; the
        // later origins are not passed to the gather.
        var gatherPlan = MultiQueryGatherPlan.FromSubjects(
            thin[0].Origin, thin.Select(t => t.Subject));
        var result = MultiQueryGatherPlan.Execute(
            ctx.AutoResearcher, gatherPlan, tracer);
        if (result.RecordsAdded > 0)
        {
            tracer.Record(TraceKind.Note,
                $"auto-research multi-query added {result.RecordsAdded} " +
                $"records across {result.QueriesIssued} subjects");
            RebuildAfterResearch(ctx, tracer);
        }
    }

    /// Ensure the plan-step sub-needs have NON-THIN substrate.
    /// PlanSubQuestions carry the relational facets explicitly and, when
    /// present, probe the grammar store with the first resolvable
    /// subject before any research is dispatched. No-op when the plan
    /// has no sub-needs; fails closed without a researcher.
    public static void EnsureSubstrateForPlanSubNeeds(
        Context ctx,
        ILanguage language,
        ThinkingPlan plan,
        Tracer tracer)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(language);
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(tracer);
        // No sub-needs means nothing to gather and nothing to trace.
        if (plan.PlanSubNeeds.Count == 0) return;

        tracer.Record(TraceKind.Decision,
            $"plan-step gather rung: {plan.PlanSubNeeds.Count} sub-need(s) " +
            $"[{string.Join(", ", plan.PlanSubNeeds.Select(n => n.GatherHook))}]");

        // This check comes before subject selection and probing, so a missing researcher skips the
        // store queries altogether.
        if (ctx.AutoResearcher is null)
        {
            tracer.Record(TraceKind.Decision,
                "plan-step gather rung: no researcher — fail closed");
            return;
        }

        string? subject = null;
        // The fallback origin is the whole prompt; it is replaced by the prompt of the
        // sub-question that supplies the subject.
        var gapOrigin = plan.OriginalPrompt;
        // Only the first sub-question that yields a subject is used, whether it comes from its
        // Subjects list or from a parsed prompt. Later sub-questions are never probed here.
        foreach (var sq in plan.SubQuestions)
        {
            if (sq.Subjects.Count > 0)
            {
                subject = ReduceToKnownSubject(ctx, sq.Subjects[0]);
                gapOrigin = sq.Prompt;
                break;
            }
            if (sq.Rationale.StartsWith("pass-through", StringComparison.Ordinal) ||
                Brabevex.Engine.Reason.QaFrames.PlanStepGatherHooks
                    .IsPlanStepSubNeedRationale(sq.Rationale))
            {
                var parsed = language.ParseQuestion(sq.Prompt);
                var cand = parsed?.SubjectSurface.Trim();
                if (!string.IsNullOrEmpty(cand))
                {
                    subject = ReduceToKnownSubject(ctx, cand);
                    gapOrigin = sq.Prompt;
                    break;
                }
            }
        }
        if (string.IsNullOrWhiteSpace(subject))
        {
            tracer.Record(TraceKind.Decision,
                "plan-step gather rung: no resolvable subject — fail closed");
            return;
        }

        var candidates = ReasonerKeys.CandidateKeys(
            subject, ctx.Vocab, ctx.Compounds, ctx.Entities, ctx.Articles,
            ctx.NgramOracle);
        int hits = 0;
        foreach (var key in candidates)
            hits += ctx.GrammarTriples.QueryCount(key);
        var dedicated = CountDedicatedArticles(ctx, subject.ToLowerInvariant());
        tracer.Record(TraceKind.Trace,
            $"plan-step substrate probe \"{subject}\": " +
            $"hits={hits} dedicated_articles={dedicated}");
        // These are the same thresholds as the causal path: at least CausalThinHits hits and at
        // least one dedicated article.
        if (hits >= CausalThinHits && dedicated >= 1)
        {
            tracer.Record(TraceKind.Decision,
                "plan-step gather rung: substrate sufficient — no research");
            return;
        }

        // One research call per NEED. A multi-step rationale
        // (comparative-event = 2 sub-needs, which-of = 1) gets the
        // subject + one discovered alternate per additional sub-need.
        var allSubjects = new List<string> { subject };
        if (plan.PlanSubNeeds.Count > 1)
        {
            var extra = plan.PlanSubNeeds.Count - 1;
            foreach (var alt in MultiQueryGatherPlan.DiscoverNeedAlternates(
                         subject, language))
            {
                // Stops once the list holds the subject plus one alternate per extra sub-need.
                // With 2 sub-needs, extra = 1, so the list stops at 2 entries; with 1 sub-need
                // this loop is skipped entirely.
                if (allSubjects.Count > extra) break;   // past the need count
                // Alternates are compared case-insensitively, so a differently cased copy of the
                // subject or of an earlier alternate is never added.
                if (!allSubjects.Any(s => string.Equals(
                        s, alt, StringComparison.OrdinalIgnoreCase)))
                    allSubjects.Add(alt);
            }
        }
        tracer.Record(TraceKind.Gap,
            $"thin substrate for plan-step gather \"{subject}\" → multi-query " +
            $"({allSubjects.Count} subject(s) for {plan.PlanSubNeeds.Count} step(s))");

        var bFSPlan = MultiQueryGatherPlan.FromSubjects(gapOrigin, allSubjects);
        var result = MultiQueryGatherPlan.Execute(
            ctx.AutoResearcher, bFSPlan, tracer);
        if (result.RecordsAdded > 0)
        {
            tracer.Record(TraceKind.Note,
                $"plan-step gather multi-query added {result.RecordsAdded} " +
                $"records across {result.QueriesIssued} queries");
            // Rebuild so every downstream probe sees what the walk just
            // ingested.
            RebuildAfterResearch(ctx, tracer);
        }
    }

    // -----------------------------------------------------------------------
    // helpers
    // -----------------------------------------------------------------------

    /// Walk N..1-word prefixes of the candidate, returning the first
    /// that resolves in the compound store or has at least one empirical
    /// hit in the grammar store. "python programming language" reduces
    /// to "python" when that's what's stored; "mercury" stays as is.
    /// If nothing reduces, the original candidate is returned unchanged.
    private static string ReduceToKnownSubject(Context ctx, string cand)
    {
        var words = cand.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Walks from longest to shortest, so the most specific known form wins. For "python
        // programming language" the loop tries 3, 2 and then 1 word.
        for (int n = words.Length; n >= 1; n--)
        {
            var prefix = string.Join(' ', words[..n]);
            var lower = prefix.ToLowerInvariant();

            // Compound dictionary lookup is the trusted truth — comparator
            // promotes to compound on every successful comparison, so this
            // catches "python" once a Python-vs-X comparison has fired.
            var compound = ctx.Compounds.TryLookup(lower);
            // The compound store is checked before the grammar store for each prefix length, so a
            // compound hit at length n ends the walk before any shorter prefix is considered.
            if (compound is not null)
                return prefix;

            // Empirical evidence: some triple has this word as subject
            // surface. Catches static-literal Python entries that never
            // compounded (e.g. ship-with-set-directory.triples.md).
            if (ctx.GrammarTriples.QueryCount(lower) > 0)
                return prefix;
        }
        // An empty or all-space candidate yields no words and comes back unchanged.
        return cand;
    }

    /// Count articles whose subject is the topic — either exactly the
    /// topic word ("plastic", "mercury", "python") or a multi-word form
    /// that starts or ends with the topic ("yellow plastic", "python
    /// programming language"). Direct-knowledge signal: an article that
    /// reaches the topic via entity-graph hop ("mercury is a planet")
    /// has its own subject as a different word, so it contributes 0,
    /// while a dedicated article ("plastic polymers") contributes 1.
    private static int CountDedicatedArticles(Context ctx, string topicLower)
    {
        // Matching on a word boundary keeps "plastics" or "plasticity" from counting for
        // "plastic", while "yellow plastic" still counts. Matches are case-insensitive because the
        // surface is lowercased.
        var prefix = topicLower + " ";
        var suffix = " " + topicLower;
        int n = 0;
        // This scans every article on each call, once per probed subject.
        foreach (var article in ctx.Articles.All)
        {
            var subj = ctx.Vocab.Surface(article.Subject.SurfaceId).ToLowerInvariant();
            if (subj == topicLower
                || subj.StartsWith(prefix, StringComparison.Ordinal)
                || subj.EndsWith(suffix, StringComparison.Ordinal))
            {
                n++;
            }
        }
        return n;
    }

    /// Re-run the startup derivation pipeline so a sub-claim the gate's
    /// auto-research walk just ingested is visible to its own immediate
    /// non-thin assertion instead of looking EvidenceAbsent.
    private static void RebuildAfterResearch(Context ctx, Tracer tracer)
    {
        // Without maintenance the gate skips the rebuild silently, so newly added records stay
        // invisible to derived indexes until something else rebuilds them.
        if (ctx.Maintenance is null) return;
        // Order follows startup: the entity store first, then the n-gram oracle, then sense
        // distillation.
        var entityKeys = ctx.Maintenance.RebuildEntityStore();
        var (uni, bi, tri) = ctx.Maintenance.RebuildNgramOracle();
        var (sc, ss, sp) = ctx.Maintenance.DistillSenses();
        tracer.Record(TraceKind.Note,
            $"post-research rebuild: entities={entityKeys} " +
            $"unigrams={uni} bigrams={bi} trigrams={tri} " +
            $"sense-candidates={sc} stored={ss} splits={sp}");
    }

    // -----------------------------------------------------------------------
    // Context lets the gate stay decoupled from ReasonerContext's
    // shape — any caller with the pieces can supply them.
    // -----------------------------------------------------------------------

    public sealed record Context(
        Brabevex.Engine.Vocab.Vocab Vocab,
        Brabevex.Engine.Substrate.CompoundStore Compounds,
        Brabevex.Engine.Substrate.EntityStore Entities,
        Brabevex.Engine.Substrate.ArticleStore Articles,
        Brabevex.Engine.Substrate.GrammarTriples.Store GrammarTriples,
        Brabevex.Engine.Substrate.NgramOracle NgramOracle,
        IAutoResearcher? AutoResearcher = null,
        ISubstrateMaintenance? Maintenance = null);
}

/// Callback the gate uses to pull new grammar triples into the substrate
/// when reasoning needs evidence that isn't there. The orchestrator
/// supplies the concrete implementation; the gate only sees the door.
public interface IAutoResearcher
{
    /// Ingest evidence about the topic and return the number of records
    /// admitted.
    int Research(string subject, string gapOrigin, Tracing.Tracer tracer);

    /// One surface a walk has ENGAGED, by URL — a graph frontier has no
    /// topic keyword to carry. Default records nothing: implementations
    /// without a URL door opt out rather than fake one.
    int ResearchUrl(string url, string subject, Tracing.Tracer tracer) => 0;
}

/// Derived-structure maintenance the gate may need between ingestion and
/// its own assertions. Declared WHERE it is consumed (same seam rules as
/// IAutoResearcher): the orchestrator supplies the door, the gate never
/// sees the store internals.
public interface ISubstrateMaintenance
{
    /// Re-derive the entity graph from the live ArticleStore. Returns
    /// the resulting IndexKey count.
    int RebuildEntityStore();

    /// Re-derive the n-gram oracle. Returns (unigram, bigram, trigram)
    /// counts.
    (uint Unigram, uint Bigram, uint Trigram) RebuildNgramOracle();

    /// Revisit sense hygiene. Returns (candidates, stored, splits).
    /// Default no-op keeps older implementations source compatible.
    (int Candidates, int Stored, int Splits) DistillSenses() => (0, 0, 0);
}
