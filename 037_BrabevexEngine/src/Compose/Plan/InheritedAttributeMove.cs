using Brabevex.Engine.Substrate;

namespace Brabevex.Engine.Compose.Plan;

/// <summary>
/// Adds an inherited attribute: when one of the subject's direct categories
/// carries a recurring quality Attr, states that typical members of that
/// category share the property.
/// </summary>
public sealed class InheritedAttributeMove : IInsightMove
{
    public string Name => "insight-inherited";

    public void Apply(MoveContext ctx, PlanState state)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(state);
        var subjectWord = InsightHelpers.HeadWord(ctx.Subject, ctx.Compose.Language);
        foreach (var category in InsightGraph.DirectHeads(ctx, TripleRelation.IsA))
        {
            if (!InsightHelpers.IsUsableCategory(category, ctx))
            {
                continue;
            }

            // Vote rather than first-match: an attribute must recur among the
            // category's Attr heads to win; equal counts go to the one seen first.
            var votes = new Dictionary<string, int>(StringComparer.Ordinal);
            var firstSeen = new Dictionary<string, int>(StringComparer.Ordinal);
            // The subject's own head word is passed in to be excluded, so the category is never
            // said to be typically the subject itself.
            foreach (var attribute in InsightGraph.Heads(ctx.Compose.Store, category, TripleRelation.Attr, ctx.Compose.Language))
            {
                if (!InsightHelpers.IsQualityAttr(ctx, attribute, [subjectWord]))
                {
                    continue;
                }
                votes[attribute] = votes.GetValueOrDefault(attribute) + 1;
                firstSeen.TryAdd(attribute, firstSeen.Count);
            }

            string? bestAttr = null;
            // Starting at 1 with a strict > means an attribute seen once never wins; at least two
            // votes are needed. Example: {red:1, fast:1} yields nothing.
            var bestVotes = 1;
            foreach (var (attribute, count) in votes)
            {
                // On equal votes the earlier firstSeen index wins, which keeps the choice
                // independent of dictionary enumeration order.
                if (count > bestVotes || (count == bestVotes && bestAttr is not null && firstSeen[attribute] < firstSeen[bestAttr]))
                {
                    bestAttr = attribute;
                    bestVotes = count;
                }
            }
            if (bestAttr is not null)
            {
                var article = ctx.Compose.Language.IndefiniteArticle(
                    category,
                    word => ctx.Compose.Vocab.TryGetId(word, out _));
                // An empty article, used for words the language gives none, leaves the bare
                // category with no stray space.
                var categoryPhrase = article.Length == 0 ? category : $"{article} {category}";
                state.AddInsight(Name,
                    $"As {categoryPhrase}, {InsightHelpers.Title(ctx.Subject)} {InsightHelpers.Copula(ctx)} typically {bestAttr}.",
                    new InsightOperand("category", category), new InsightOperand("property", bestAttr));
                // Only the first category that yields a recurring attribute produces a claim;
                // later categories are not tried.
                return;
            }
        }
    }
}
