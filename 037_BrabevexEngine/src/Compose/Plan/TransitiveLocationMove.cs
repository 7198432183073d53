using Brabevex.Engine.Substrate;

namespace Brabevex.Engine.Compose.Plan;

/// <summary>
/// Adds a transitive location: a location reached through a category
/// (A IS-A B AtLoc C) rather than stated directly transfers ("X is located in C").
/// </summary>
public sealed class TransitiveLocationMove : IInsightMove
{
    public string Name => "insight-broader-place";

    public void Apply(MoveContext ctx, PlanState state)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(state);
        // Location uses the same depth limit of 4 as the category move; only the first location
        // reached is stated.
        var locations = InsightGraph.TransitiveBeyondDirect(ctx, TripleRelation.AtLoc, 4);
        if (locations.Count == 0)
        {
            return;
        }

        state.AddInsight(Name,
            $"More broadly, {InsightHelpers.Title(ctx.Subject)} {InsightHelpers.Copula(ctx)} located in {locations[0]}.",
            new InsightOperand("place", locations[0]));
    }
}
