using Brabevex.Engine.Language;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.GrammarTriples;

namespace Brabevex.Engine.Compose.Plan;

/// <summary>
/// A CONTRAST across a subject's OWN, INCOMPARABLE isa categories — "X is a and also b", where
/// the two heads sit on different axes neither of which subsumes the other. A subject with two
/// recorded agent-role kinds that are genuinely unrelated is best described as having both at
/// once; only fires with two incomparable isa facts recorded together. Nothing is generated: both
/// categories are the graph's own.
/// </summary>
public sealed class ContrastMove : IInsightMove, ICompositionMove
{
    public string Name => "insight-facets";

    public void Apply(MoveContext ctx, PlanState state)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(state);
        List<string> kinds = [];
        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (Record r in InsightHelpers.SubjectRecords(ctx))
        {
            if (r.Relation != TripleRelation.IsA || r.Obj is null)
            {
                continue;
            }

            string head = InsightHelpers.HeadWord(r.Obj.Surface, ctx.Compose.Language);
            // seen.Add runs last so a head rejected by the other gates is not marked as seen.
            if (!InsightHelpers.IsUsableCategory(head, ctx) ||
                !InsightHelpers.IsContentWord(ctx, head) ||
                !ctx.Compose.Language.IsAgentRoleNoun(head) ||
                !seen.Add(head))
            {
                continue;
            }

            // Only between two COMPLETELY incomparable (axes neither subsumes) categories.
            ILanguage lang = ctx.Compose.Language;
            // A head related to an already kept kind is skipped rather than replacing it, so the
            // first recorded kind on each axis wins.
            if (kinds.Exists(h => lang.IsBroaderCategory(head, h) || lang.IsBroaderCategory(h, head)))
            {
                continue;
            }

            kinds.Add(head);
            // Stops at two; later isa records are never read.
            if (kinds.Count >= 2)
            {
                break;
            }
        }

        if (kinds.Count < 2)
        {
            return;
        }

        // INDEFINITE on both -- these are two KINDS a subject HAS on top of each other, never a
        // unique pair; a definite article would claim uniqueness the facts cannot support.
        state.AddInsight(Name,
            $"Beyond being {WithArticle(ctx, kinds[0])}, {InsightHelpers.Title(ctx.Subject)} " +
            $"{InsightHelpers.Copula(ctx)} also {WithArticle(ctx, kinds[1])}.",
            new InsightOperand("category", kinds[0]),
            new InsightOperand("category", kinds[1]));
    }

    private static string WithArticle(MoveContext ctx, string noun)
    {
        string art = ctx.Compose.Language.IndefiniteArticle(noun, s => ctx.Compose.Vocab.TryGetId(s, out _));
        return art.Length == 0 ? noun : $"{art} {noun}";
    }
}
