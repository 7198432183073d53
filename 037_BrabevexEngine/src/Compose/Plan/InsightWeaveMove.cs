using Brabevex.Engine.Substrate;

namespace Brabevex.Engine.Compose.Plan;

/// <summary>
/// WEAVES several deep-insight candidates into one short layered passage: each move runs in order
/// and every DISTINCT reading it finds is emitted, up to a cap, paired with its attributed claims
/// (and, through the planner, the grounding chain that supports it). Only GRAPH-backed sentences
/// are emitted — the moves derive every one from the graph rather than generating them.
/// </summary>
public sealed class InsightWeaveMove : IInsightMove, ICompositionMove
{
    private readonly IReadOnlyList<ICompositionMove> _moves;
    private readonly int _max;

    /// <summary>
    /// A max of zero or less emits nothing, since the loop stops before running any move.
    /// </summary>
    public InsightWeaveMove(IReadOnlyList<ICompositionMove> moves, int max = 5)
    {
        ArgumentNullException.ThrowIfNull(moves);
        _moves = moves;
        _max = max;
    }

    public string Name => "insight-weave";

    public void Apply(MoveContext ctx, PlanState state)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(state);
        int taken = 0;
        HashSet<string> used = new(StringComparer.Ordinal);
        foreach (ICompositionMove move in _moves)
        {
            if (taken >= _max)
            {
                break;
            }

            // Each move writes to a fresh scratch state, so only sentences that survive
            // deduplication, with their claims, reach the shared state.
            PlanState scratch = new();
            move.Apply(ctx, scratch);
            foreach (string sentence in scratch.Sentences)
            {
                // An identical sentence from an earlier move is dropped along with its claims, so
                // one reading never appears twice.
                if (!used.Add(sentence))
                {
                    continue;
                }

                state.Sentences.Add(sentence);
                state.Emitted++;
                // Claims are matched to their sentence by exact text, so a move must add claims
                // with the sentence string it emits.
                foreach (InsightClaim claim in scratch.Claims)
                {
                    if (claim.Sentence == sentence)
                    {
                        state.Claims.Add(claim);
                    }
                }

                taken++;
                // The cap counts sentences, not moves, so it can stop partway through one move's
                // output.
                if (taken >= _max)
                {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// The reporter-view weave. EVERY move here is graph-shape-gated (shared peers,
    /// incomparable categories, negative distinctions, temporal span), so none of them
    /// fires when its shape is absent.
    /// </summary>
    public static InsightWeaveMove Default { get; } = new(
    [
        new PeerComparisonMove(),
        new ContrastMove(),
        new NegativeDistinctionMove(),
        new NegativeContrastMove(),
        new TemporalSpanMove(),
    ]);

    /// <summary>All deep moves, for an exploratory do-more weave.</summary>
    public static InsightWeaveMove Full { get; } = new(
    [
        new TransitiveCategoryMove(), new PeerComparisonMove(), new ContrastMove(),
        new CommonKindMove(), new NegativeDistinctionMove(), new NegativeContrastMove(),
        new InheritedAttributeMove(), new MediatedConnectionMove(), new GeneralizationMove(),
        new TransitiveLocationMove(), new TemporalSpanMove(),
    ]);
}
