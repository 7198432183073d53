/*
 * Follows two hops of non-IS-A object heads, from the subject to a bridge entity and from the
 * bridge to a target. It records one connection sentence for the first bridge and target pair
 * found, then returns.
 */
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.GrammarTriples;

namespace Brabevex.Engine.Compose.Plan;

/// <summary>
/// Adds a mediated connection: a depth-2 chain (subject -> M -> target) where
/// both hops follow non-IS-A object heads and the target differs from M.
/// </summary>
public sealed class MediatedConnectionMove : IInsightMove
{
    public string Name => "insight-bridge";

    public void Apply(MoveContext ctx, PlanState state)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(state);
        var subjectWords = InsightHelpers.Words(ctx.Subject);
        var facts = InsightHelpers.SubjectRecords(ctx);
        foreach (var bridge in InsightGraph.NonIsaObjectHeads(ctx, facts, subjectWords))
        {
            // The bridge head string is used directly as the store query key, and the second hop
            // reuses the subject's words as the same filter applied on the first hop.
            var further = InsightGraph.NonIsaObjectHeads(ctx, ctx.Compose.Store.Query(bridge, null), subjectWords);
            foreach (var target in further)
            {
                // A bridge that points back to itself would give a one-hop chain, so that target
                // is skipped.
                if (target == bridge)
                {
                    continue;
                }

                state.AddInsight(Name,
                    $"Through {InsightHelpers.Title(bridge)}, {InsightHelpers.Title(ctx.Subject)} {InsightHelpers.Copula(ctx)} connected "
                        + $"to {InsightHelpers.Title(target)}.",
                    new InsightOperand("bridge", bridge), new InsightOperand("target", target));
                return;
            }
        }
    }
}
