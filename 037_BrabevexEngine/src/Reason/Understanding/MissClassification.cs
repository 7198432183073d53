using Brabevex.Engine.Compose.Paragraph;
using Brabevex.Engine.Substrate;

namespace Brabevex.Engine.Reason.Understanding;

/// <summary>
/// When a need was not answered, label <b>why</b>: either the base already states the need's
/// content, an article on the shelf carries a raw sentence matching the need, or nothing
/// on the shelf matches it.
/// </summary>
public static class MissClassification
{
    /// <summary>Miss labels.</summary>
    public enum Label : byte
    {
        /// <summary>
        /// No matching sentence anywhere — the source article is absent or thin.
        /// </summary>
        WebLackedIt,

        /// <summary>
        /// The source article carries a sentence that matches the need, yet no edge survived
        /// extraction.
        /// </summary>
        ExtractionDroppedIt,

        /// <summary>
        /// The base already states the need's content, yet no rendered edge demonstrates it.
        /// </summary>
        RenderGap,
    }

    /// <summary>
    /// Result of <see cref="Classify"/>. <see cref="Sentence"/> + <see cref="Source"/> are
    /// the evidence behind a <see cref="Label.ExtractionDroppedIt"/> label, for traces.
    /// </summary>
    /// <param name="Label">The label assigned to the miss.</param>
    /// <param name="Sentence">Matching raw sentence, when one was found; otherwise <c>null</c>.</param>
    /// <param name="Source">Source title for that sentence, when present; otherwise <c>null</c>.</param>
    public sealed record Verdict(Label Label, string? Sentence = null, string? Source = null);

    /// <summary>Immutable classification inputs: shelf handles + raw-sentence slice.</summary>
    /// <param name="Articles">Article shelf to scan for matching raw sentences.</param>
    /// <param name="RawSentences">Raw-sentence access for <paramref name="Articles"/>.</param>
    public sealed record Context(
        ArticleStore Articles,
        CausalPassageComposer.IArticleRawSentences RawSentences);

    /// <summary>
    /// Labels a missed <paramref name="need"/>. When <paramref name="factsBackedNeed"/> is
    /// true the base already states the need's content and the label is
    /// <see cref="Label.RenderGap"/> without scanning; otherwise the first raw shelf sentence
    /// matching the need gives <see cref="Label.ExtractionDroppedIt"/>, and no match gives
    /// <see cref="Label.WebLackedIt"/>.
    /// </summary>
    /// <param name="ctx">Article shelf and raw sentence access.</param>
    /// <param name="need">The need whose evidence is being tested.</param>
    /// <param name="factsBackedNeed">When true, the base already states this need's content — classification is RenderGap without a scan.</param>
    public static Verdict Classify(
        Context ctx,
        PlanNeeds.Need need,
        bool factsBackedNeed)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(need);
        if (factsBackedNeed)
            return new Verdict(Label.RenderGap);
        // The scan stops at the first matching sentence, so the evidence reported depends on shelf
        // and sentence order.
        foreach (var article in ctx.Articles.All)
        {
            var sentences = ctx.RawSentences.GetRawSentences(article);
            // Articles with no raw sentences are skipped, not treated as a match.
            if (sentences is null) continue;
            foreach (var s in sentences)
                if (Matches(s, need))
                    return new Verdict(Label.ExtractionDroppedIt, s, article.Source);
        }

        return new Verdict(Label.WebLackedIt);
    }

    private static bool Matches(string sentence, PlanNeeds.Need need) =>
        MatchesContent(sentence, need.ContentWordGroups, need.NeedsNumeral);

    /// <summary>
    /// True when <paramref name="sentence"/> carries, as a whole word, at least one word of
    /// every group in <paramref name="contentWordGroups"/>, and a digit when
    /// <paramref name="needsNumeral"/> is set.
    /// </summary>
    internal static bool MatchesContent(
        string sentence,
        IReadOnlyList<IReadOnlyList<string>> contentWordGroups,
        bool needsNumeral)
    {
        // A need with no content groups never matches, so an empty need is always labelled
        // WebLackedIt.
        if (contentWordGroups.Count == 0) return false;
        // The digit test is a cheap pre-filter; any digit in the sentence satisfies it, whatever
        // number the need expects.
        if (needsNumeral && !sentence.Any(char.IsDigit)) return false;
        var lower = sentence.ToLowerInvariant();
        foreach (var group in contentWordGroups)
        {
            var hit = false;
            // Groups are ANDed and the words inside each group are ORed.
            foreach (var w in group)
                if (ContainsWord(lower, w))
                {
                    hit = true;
                    break;
                }

            if (!hit)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Boundary-aware word search: <paramref name="word"/> must not sit inside a longer word.
    /// </summary>
    private static bool ContainsWord(string lowerSentence, string word)
    {
        if (word.Length == 0) return false;
        var from = 0;
        while (true)
        {
            var at = lowerSentence.IndexOf(word, from, StringComparison.Ordinal);
            if (at < 0) return false;
            // Only letters count as boundaries, so "cats" fails for "cat" but "cat2" and "cat's"
            // match.
            var startOk = at == 0 || !char.IsLetter(lowerSentence[at - 1]);
            var end = at + word.Length;
            var endOk = end >= lowerSentence.Length || !char.IsLetter(lowerSentence[end]);
            if (startOk && endOk) return true;
            // The search resumes one character past the last hit, so overlapping occurrences are
            // still tried.
            from = at + 1;
        }
    }
}
