using Brabevex.Engine.Substrate;

namespace Brabevex.Engine.Compose.Plan;

/// <summary>
/// Adds a transitive IS-A category: when the subject's category heads chain upward
/// (A IS-A B IS-A C), states that it is in the broader category.
/// </summary>
public sealed class TransitiveCategoryMove : IInsightMove
{
    public string Name => "insight-broader-category";

    public void Apply(MoveContext ctx, PlanState state)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(state);
        // The depth limit of 4 bounds how far the IS-A chain is followed upward; direct heads are
        // left out because they are not new information.
        var broader = InsightGraph.TransitiveBeyondDirect(ctx, TripleRelation.IsA, 4);
        var grader = new CategoryQuality.Context(ctx.Compose.Store, ctx.Compose.Vocab, ctx.Compose.Language);
        // Null here means no direct head has a kind, and then any kind of broader category is
        // accepted.
        var subjectKind = DirectCategoryKind(ctx, grader);
        // Only the first broader category that passes is used; when the subject has a kind, a
        // broader category of another kind is skipped so the claim does not jump to an unrelated
        // sense.
        var category = broader.FirstOrDefault(c =>
            InsightHelpers.IsUsableCategory(c, ctx)
            && CategoryQuality.KindOf(grader, c) is { } kind
            && (subjectKind is null || kind == subjectKind));
        if (category is null)
        {
            return;
        }

        state.AddInsight(Name,
            $"More broadly, {InsightHelpers.Title(ctx.Subject)} {InsightHelpers.Copula(ctx)} a kind of {category}.",
            new InsightOperand("category", category));
    }

    /// <summary>
    /// Most frequent kind among the subject's direct IS-A heads; equal counts go
    /// to the ordinally smaller kind. Null when no direct head has a kind.
    /// </summary>
    private static string? DirectCategoryKind(MoveContext ctx, CategoryQuality.Context grader)
    {
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var head in InsightGraph.DirectHeads(ctx, TripleRelation.IsA))
        {
            var kind = CategoryQuality.KindOf(grader, head);
            if (kind is not null)
            {
                counts[kind] = counts.GetValueOrDefault(kind) + 1;
            }
        }

        string? best = null;
        var bestCount = 0;
        foreach (var (kind, count) in counts)
        {
            // The best is not null test stops the tie-break from running on the first entry.
            // Example: counts {b:2, a:2} gives "a"; {b:3, a:2} gives "b".
            if (count > bestCount || (count == bestCount && best is not null && string.CompareOrdinal(kind, best) < 0))
            {
                best = kind;
                bestCount = count;
            }
        }
        return best;
    }
}
