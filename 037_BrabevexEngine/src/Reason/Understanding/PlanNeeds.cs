using Brabevex.Engine.Language;

namespace Brabevex.Engine.Reason.Understanding;

/// <summary>Literate plan-needs: a cold miss is a typed lacune, not a value. From an unanswered <see cref="QueryPlan"/> <c>P</c> and what
/// evaluation established (the <see cref="PlanEvaluator.Result"/>), NL composes a <b>retrieval set</b> — the unmet needs that unlock an answer —
/// each with its query ladder and content-word groups, so curation may speak the same word the reader used. Grammar-driven throughout:
/// the plan decides which leg is unmet — the part that did not yield.</summary>
public static class PlanNeeds
{
    /// <summary>
    /// The unmet needs of <paramref name="result"/> over <paramref name="plan"/>, in evaluation order — empty when the plan is fully answered.
    /// Terms are the plan's spans, plurals/singulars come from the language pack's inflection, and the prose is the pack's own need templates.
    /// </summary>
    public static IReadOnlyList<Need> Unmet(ILanguage lang, Func<string, bool> isKnownWord, QueryPlan plan, PlanEvaluator.Result result)
    {
        ArgumentNullException.ThrowIfNull(lang);
        ArgumentNullException.ThrowIfNull(isKnownWord);
        ArgumentNullException.ThrowIfNull(plan);

        var needs = new List<Need>();
        Collect(lang, isKnownWord, plan, result, needs);
        return needs;
    }

    private static void Collect(ILanguage lang, Func<string, bool> isKnownWord, QueryPlan plan, PlanEvaluator.Result result, List<Need> needs)
    {
        switch (plan)
        {
            // Only a count whose provenance is Stated counts as answered; a count result with any
            // other provenance, or no result at all, still yields a need.
            case CountPlan cp when result is not PlanEvaluator.CountResult { Provenance: PlanEvaluator.Completeness.Stated }:
                {
                    var (type, argument) = TypeAndArgument(cp.Set);
                    var sgType = Singular(lang, isKnownWord, type);
                    var plType = Plural(lang, isKnownWord, type);
                    // the count query names the plural of the counted type, scoped by the filter's argument; without a scope
                    // or a pack template it is the bare plural.
                    var count = argument.Length > 0 && lang.CountNeedQueryTemplate.Length > 0 ? lang.CountNeedQueryTemplate : "{1}";
                    needs.Add(new Need(
                        Format(lang.NeedStatedCountTemplate, Scope(lang, plType, argument)),
                        Ladder(Format(count, argument, plType), argument, sgType),
                        Groups(WordsOf(argument), Alternates(sgType, plType)),
                        NeedsNumeral: true));
                    break;
                }
            case ExtremePlan ex when result is not PlanEvaluator.ExtremeResult:
                {
                    var (type, argument) = TypeAndArgument(ex.Set);
                    needs.Add(new Need(
                        Format(lang.NeedStatedExtremeTemplate, Scope(lang, Join(ex.Property, type), argument)),
                        Ladder(Join(argument, ex.Property, type), argument, type),
                        Groups(WordsOf(argument), Alternates(ex.Property), Alternates(Singular(lang, isKnownWord, type), Plural(lang, isKnownWord, type))),
                        NeedsNumeral: false));
                    break;
                }
            // A set result with zero members counts as unanswered, the same as no result.
            case NamePlan np when result is not PlanEvaluator.SetResult { Members.Count: > 0 }:
                {
                    var (type, argument) = TypeAndArgument(np.Set);
                    var sgType = Singular(lang, isKnownWord, type);
                    var plType = Plural(lang, isKnownWord, type);
                    needs.Add(new Need(
                        Format(lang.NeedLinkedMemberTemplate, type, argument),
                        Ladder(Join(argument, plType), argument, sgType),
                        Groups(WordsOf(argument), Alternates(sgType, plType)),
                        NeedsNumeral: false));
                    break;
                }
            case NearestPlan nr when result is not PlanEvaluator.NearestResult:
                {
                    var type = TypeAndArgument(nr.Set).Item1;
                    needs.Add(new Need(
                        Format(lang.NeedStatedValuesTemplate, nr.Property, Plural(lang, isKnownWord, type)),
                        Ladder(Join(type, nr.Property), type),
                        Groups(WordsOf(nr.Property), Alternates(Singular(lang, isKnownWord, type), Plural(lang, isKnownWord, type))),
                        NeedsNumeral: true));
                    break;
                }
            case HoldsPlan hl when result is not PlanEvaluator.HoldsResult:
                needs.Add(ClaimNeed(lang, isKnownWord, hl.Display, hl.Property, hl.Subject, hl.SubjectPlural));
                break;
            case DescribePlan dp when result is not PlanEvaluator.DescribeResult:
                needs.Add(new Need(
                    "facts about " + dp.Display,
                    Ladder(dp.Subject, Join(dp.Subject, "definition")),
                    Groups(WordsOf(dp.Subject)),
                    NeedsNumeral: false));
                break;
            case ArithmeticPlan ap when result is not PlanEvaluator.ScalarResult:
                needs.Add(new Need(
                    Format(lang.NeedDatedLifeTemplate, ap.Display),
                    Ladder(ap.Subject),
                    Groups(WordsOf(ap.Subject)),
                    NeedsNumeral: false));
                break;
            // Same rule as the name case: an empty member set still needs curation.
            case ProjectPlan pp when result is not PlanEvaluator.SetResult { Members.Count: > 0 }:
                {
                    // the curator asserts the selected term of the anchor; the ladder and term groups ride the anchor and the selector.
                    needs.Add(new Need(
                        Format(lang.NeedProjectionTemplate, pp.Selector, pp.Display),
                        Ladder(Join(pp.Anchor, pp.Selector), pp.Anchor),
                        Groups(WordsOf(pp.Anchor), Alternates(pp.Selector)),
                        NeedsNumeral: false));
                    break;
                }
            // The guard fires unless both sides are non-empty, so at least one of the two inner
            // checks always adds a need here.
            case DifferencePlan dp when result is not PlanEvaluator.DifferenceResult { OnlyA.Count: > 0, OnlyB.Count: > 0 }:
                // whichever side is empty — or the evaluator could not ground both sides — is a lacune of its own.
                if (result is not PlanEvaluator.DifferenceResult { OnlyA.Count: > 0 })
                    needs.Add(new Need(Format(lang.NeedDifferenceTemplate, dp.DisplayA), Ladder(dp.SubjectA), Groups(WordsOf(dp.SubjectA))));
                if (result is not PlanEvaluator.DifferenceResult { OnlyB.Count: > 0 })
                    needs.Add(new Need(Format(lang.NeedDifferenceTemplate, dp.DisplayB), Ladder(dp.SubjectB), Groups(WordsOf(dp.SubjectB))));
                break;
            case ComparePlan cp when result is not PlanEvaluator.CompareResult:
                // comparison is set algebra over the two predicate sets, so a lacune needs each predicate's extension.
                needs.Add(new Need(
                    Format(lang.NeedCompareTemplate, cp.DisplayA, cp.DisplayB),
                    Ladder(cp.SubjectA, cp.SubjectB, Join(cp.SubjectA, cp.SubjectB)),
                    Groups(WordsOf(cp.SubjectA), WordsOf(cp.SubjectB)),
                    NeedsNumeral: true));
                break;
            // modal and belief claims are curated like any other claim.
            case ModalHoldsPlan hlm:
                needs.Add(ClaimNeed(lang, isKnownWord, hlm.Display, hlm.Property, hlm.Subject, hlm.SubjectPlural));
                break;
            case FuzzyHoldsPlan fl:
                needs.Add(ClaimNeed(lang, isKnownWord, fl.Display, fl.Property, fl.Subject, fl.SubjectPlural));
                break;
            case ConjoinPlan cj:
                // recurse per part, threading what evaluation established for each — an answered part contributes nothing.
                var parts = (result as PlanEvaluator.ConjoinResult)?.Parts;
                foreach (var part in cj.Parts)
                {
                    // Parts are matched to results by record equality on the plan, so two equal
                    // parts share the first matching result; a part with no result is collected as
                    // if unanswered, with a null result.
                    var partResult = parts?.FirstOrDefault(p => Equals(p.Plan, part))?.Part;
                    Collect(lang, isKnownWord, part, partResult, needs);
                }
                break;
            // every other shape is not a case for a retrieval set
        }
    }

    /// <summary>The retrieval-set need for a claim: did <paramref name="subject"/> stand in the claimed relation <paramref name="property"/>?
    /// The prose states the claim with its copula; the ladder and word groups ride the subject's forms and the property.</summary>
    private static Need ClaimNeed(ILanguage lang, Func<string, bool> isKnownWord, string display, string property, string subject, bool subjectPlural)
    {
        // a plural subject copulates "are"; otherwise the display's final word decides.
        var copula = subjectPlural ? "are" : Copula(lang, isKnownWord, display);
        var sg = lang.SingularizeNoun(subject, isKnownWord);
        // The plural is built from the singular, not the raw subject, so a plural subject is never
        // pluralized twice.
        var pl = lang.PluralizeNoun(sg);
        // a multiword subject gives one group per word; a single word groups its inflections with the display.
        var wordGroups = subject.Contains(' ') ? WordsOf(subject) : new[] { Alternates(subject, sg, pl, display) };
        // plural subject: the display first, then the subject's forms.
        var queries = subjectPlural ? Ladder(display, subject, sg, pl) : Ladder(subject, Join(subject, property));
        return new Need(Format(lang.NeedStatedClaimTemplate, $"{display} {copula} {property}"), queries, Groups(wordGroups, Alternates(property)));
    }

    /// <summary>The subject scope phrase — the two-slot template's "among the type" (non-empty) or just the noun phrase when the argument does not
    /// scope (empty argument: a max/min over the whole type, a filter the engine did not evaluate).</summary>
    private static string Scope(ILanguage lang, string typePhrase, string argument) =>
        argument.Length == 0 || lang.NeedScopePhraseTemplate.Length == 0
            ? typePhrase
            : Format(lang.NeedScopePhraseTemplate, typePhrase, argument);

    /// <summary>The deepest filter's argument and the element type beneath it — the scope a need's prose names and its ladder grounds. Empty argument
    /// when nothing filters (a max/min over the whole type).</summary>
    private static (string Type, string Argument) TypeAndArgument(SetExpr set)
    {
        var argument = string.Empty;
        // Walks the filter chain down to its source, so with nested filters the last assignment
        // wins and only the innermost filter's argument survives; outer arguments are discarded.
        while (set is FilterSet f) { argument = f.Argument; set = f.Source; }
        // A source that is not an OfTypeSet yields an empty type, which Singular and Plural pass
        // through unchanged instead of inflecting.
        return (set is OfTypeSet ot ? ot.Type : string.Empty, argument);
    }
    /// <summary>
    /// An empty type is returned as is rather than passed to the language pack's inflection.
    /// </summary>
    private static string Singular(ILanguage lang, Func<string, bool> isKnownWord, string type) => type.Length == 0 ? type : lang.SingularizeNoun(type, isKnownWord);
    /// <summary>
    /// Singularizing before pluralizing makes an already-plural type come out in the same plural
    /// form.
    /// </summary>
    private static string Plural(ILanguage lang, Func<string, bool> isKnownWord, string type) => type.Length == 0 ? type : lang.PluralizeNoun(lang.SingularizeNoun(type, isKnownWord));
    /// <summary>The copula for a display whose head is `<paramref name="display"/>`'s final word: the language pack's own inflection decides —
    /// `singular(X) != X` means the word WAS plural (copula "are"). An idempotent word falls through to the singular copula "is".</summary>
    private static string Copula(ILanguage lang, Func<string, bool> isKnownWord, string display)
    {
        var parts = display.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Splitting drops empty entries, so an all-space display leaves no parts and the display
        // itself is inflected.
        var finalWord = parts.Length > 0 ? parts[^1] : display;
        // The comparison ignores case, so a word differing from its singular only by case still
        // takes "is".
        return !string.Equals(finalWord, lang.SingularizeNoun(finalWord, isKnownWord), StringComparison.OrdinalIgnoreCase) ? "are" : "is";
    }

    /// <summary>Formats a need template invariantly; an empty template space-joins the arguments instead.</summary>
    private static string Format(string template, params object[] args) => template.Length == 0
        ? Join(args.Select(a => a?.ToString() ?? string.Empty).ToArray())
        : string.Format(System.Globalization.CultureInfo.InvariantCulture, template, args);

    /// <summary>Space-joins the non-empty parts.</summary>
    private static string Join(params string?[] parts) =>
        string.Join(' ', Array.FindAll(parts, p => !string.IsNullOrEmpty(p)));

    /// <summary>A walking query ladder: the rungs, non-empty and deduplicated, in preference order.</summary>
    private static IReadOnlyList<string> Ladder(params string[] rungs)
    {
        var ladder = new List<string>();
        foreach (var rung in rungs)
            if (rung.Length > 0 && !ladder.Contains(rung))
                ladder.Add(rung);
        return ladder;
    }

    /// <summary>Content-word retrieval groups: the given groups — the question's own content words per cell slot — plus any
    /// extra groups, dropping empty ones.</summary>
    private static IReadOnlyList<IReadOnlyList<string>> Groups(IReadOnlyList<string>[] wordGroups, params IReadOnlyList<string>[] more)
    {
        var groups = new List<IReadOnlyList<string>>(wordGroups);
        groups.AddRange(more);
        // Empty groups are dropped after concatenation, so an empty type or property adds no group
        // that could never be satisfied.
        return groups.Where(g => g.Count > 0).ToList();
    }

    /// <summary>One group per word of a span phrase, lower-cased.</summary>
    private static IReadOnlyList<string>[] WordsOf(string phrase) =>
        phrase.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(w => (IReadOnlyList<string>)new[] { w.ToLowerInvariant() }).ToArray();

    /// <summary>One group of equivalent surface forms (singular/plural) — any of them satisfies the group.</summary>
    private static IReadOnlyList<string> Alternates(params string[] forms) =>
        forms.Where(f => f.Length > 0).Select(f => f.ToLowerInvariant()).Distinct().ToList();

    /// <summary>A curation need: what a resident-absent answer is waiting for — the lowering language's prose, the walking query ladder, and
    /// the content-word retrieval groups a curation cell's scorer spans, in order, with per-group alternates.</summary>
    public sealed record Need(
        string Prose,
        IReadOnlyList<string> Queries,
        IReadOnlyList<IReadOnlyList<string>> ContentWordGroups,
        bool NeedsNumeral = false);
}
