/*
 * Looks for two entities that the subject's records reach through non-IS-A relations and that both
 * IS-A the same usable category, then records one insight naming the pair and the shared kind.
 * Object heads are deduplicated in first-seen order. Pairs are then tried as (0,1), (0,2), …,
 * (1,2), …, and for each pair the later entity's kinds are scanned in order. The first kind that
 * passes every check wins, and the method returns at once.
 */
using Brabevex.Engine.Substrate;

namespace Brabevex.Engine.Compose.Plan;

/// <summary>
/// Adds a shared kind: two distinct entities the surface reports associate
/// with the subject are each in IS-A to one common category, a link neither
/// surface states directly.
/// </summary>
public sealed class CommonKindMove : IInsightMove
{
    public string Name => "insight-common-kind";

    public void Apply(MoveContext ctx, PlanState state)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(state);
        var subjectWords = InsightHelpers.Words(ctx.Subject);
        var facts = InsightHelpers.SubjectRecords(ctx);
        var entities = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var head in InsightGraph.NonIsaObjectHeads(ctx, facts, subjectWords))
        {
            // The ordinal set drops repeated heads while the list keeps first-seen order, so heads
            // met earlier are paired first.
            if (seen.Add(head))
            {
                entities.Add(head);
            }
        }

        for (var i = 0; i < entities.Count; i++)
        {
            var firstKinds = new HashSet<string>(
                InsightGraph.Heads(ctx.Compose.Store, entities[i], TripleRelation.IsA, ctx.Compose.Language),
                StringComparer.Ordinal);
            // An entity with no IS-A heads can share no kind, so it is skipped as the first member
            // of a pair.
            if (firstKinds.Count == 0)
            {
                continue;
            }

            for (var j = i + 1; j < entities.Count; j++)
            {
                foreach (var kind in InsightGraph.Heads(ctx.Compose.Store, entities[j], TripleRelation.IsA, ctx.Compose.Language))
                {
                    // A kind equal to either entity is rejected, so an entity is never reported as
                    // a kind of itself.
                    if (!firstKinds.Contains(kind) || kind == entities[i] || kind == entities[j]
                        || !InsightHelpers.IsUsableCategory(kind, ctx))
                    {
                        continue;
                    }

                    state.AddInsight(Name,
                        $"In {InsightHelpers.Title(ctx.Subject)}'s "
                            + $"record, both {entities[i]} and {entities[j]} "
                            + $"are kinds of {kind}.",
                        new InsightOperand("object", entities[i]), new InsightOperand("object", entities[j]),
                        new InsightOperand("sharedKind", kind));
                    return;
                }
            }
        }
    }
}
