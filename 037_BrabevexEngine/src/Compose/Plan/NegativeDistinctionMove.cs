/*
 * Pairs a NotIsA category with an IS-A category of the subject and records one "Though a P,
 * subject is not a N" sentence. Both lists come from Collect in first-seen order. The negative is
 * picked first, then the first usable positive. If either is missing, nothing is recorded.
 */
using Brabevex.Engine.Substrate;

namespace Brabevex.Engine.Compose.Plan;

/// <summary>
/// Adds an exclusion insight ("X is not Y"): when the subject both IS-As one
/// category and NotIsA another, states the distinction. Kind usability follows
/// <see cref="InsightHelpers.IsUsableCategory"/>.
/// </summary>
public sealed class NegativeDistinctionMove : IInsightMove
{
    public string Name => "insight-not";

    public void Apply(MoveContext ctx, PlanState state)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(state);
        var positives = Collect(ctx, TripleRelation.IsA);
        // The set rejects in constant time any NotIsA head that the subject also IS-As, since the
        // sentence would then contradict itself.
        var positiveSet = new HashSet<string>(positives, StringComparer.Ordinal);
        string? negative = null;
        foreach (var candidate in Collect(ctx, TripleRelation.NotIsA))
        {
            if (positiveSet.Contains(candidate) || !InsightHelpers.IsUsableCategory(candidate, ctx))
            {
                continue;
            }

            negative = candidate;
            break;
        }

        if (negative is null)
        {
            return;
        }

        string? positive = null;
        // Positives are scanned in first-seen order, and the first usable one becomes the
        // contrast.
        foreach (var candidate in positives)
        {
            if (candidate == negative || !InsightHelpers.IsUsableCategory(candidate, ctx))
            {
                continue;
            }

            positive = candidate;
            break;
        }

        if (positive is null)
        {
            return;
        }

        var title = InsightHelpers.Title(ctx.Subject);
        var copula = InsightHelpers.Copula(ctx);
        var negativePhrase = WithArticle(ctx, negative);
        state.AddInsight(Name, $"Though {WithArticle(ctx, positive)}, {title} {copula} not {negativePhrase}.",
            new InsightOperand("category", positive), new InsightOperand("notCategory", negative));
    }

    /// <summary>
    /// Direct heads of one relation that are content words of at least three
    /// characters, deduplicated in first-seen order.
    /// </summary>
    private static List<string> Collect(MoveContext ctx, TripleRelation relation)
    {
        var found = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var head in InsightGraph.DirectHeads(ctx, relation))
        {
            // Heads shorter than three characters, such as a two-letter word, are dropped before
            // the content-word check is made.
            if (head.Length < 3 || !InsightHelpers.IsContentWord(ctx, head))
            {
                continue;
            }

            if (seen.Add(head))
            {
                found.Add(head);
            }
        }

        return found;
    }

    private static string WithArticle(MoveContext ctx, string noun)
    {
        // IndefiniteArticle is given a vocabulary-membership test, and an empty article makes the
        // method return the bare noun.
        var article = ctx.Compose.Language.IndefiniteArticle(noun, word => ctx.Compose.Vocab.TryGetId(word, out _));
        return article.Length == 0 ? noun : $"{article} {noun}";
    }
}
