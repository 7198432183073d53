/*
 * Builds a hedged planning paragraph for a goal from the direct causes that
 * CausalReasoner.DirectCauses returns. It lists the first `limit` causes as levers and then adds
 * one upstream step behind the top cause. A caveat sentence comes next, and last an optional tool
 * sentence drawn from ToolSpecStore.BestForSubject. When the goal has no direct causes, only the
 * tool sentence can appear, or nothing.
 */
using System.Text;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.Tools;
using Brabevex.Engine.Tokens;

namespace Brabevex.Engine.Compose.Paragraph;

/// <summary>
/// Deliberate plan recipe (causal.md §3): answers *how* by
/// walking causal bridge Records and *why* via backward causes — a causal-web
/// chain, not a keyword recommender. Emits a hedged planning paragraph from
/// substrate causes of a goal subject.
/// </summary>
public static class PlanComposer
{
    /// <summary>Compose a plan paragraph; empty when no causal bridge exists.</summary>
    public static string Compose(CausalReasoner.Context ctx, string goal, int limit, ToolSpecStore? toolSpecs = null)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(goal);
        // A non-positive limit returns empty before any lookup, so JoinAnd below always gets at
        // least one lever.
        if (limit <= 0) return string.Empty;
        var ranked = CausalReasoner.DirectCauses(ctx, goal);
        // With no causal bridge, the tool suggestion is the only possible output.
        if (ranked.Count == 0) return ToolClosureOnly(toolSpecs, goal);
        var levers = ranked.Select(e => e.CauseDisplay).Take(limit).ToList();
        var sb = new StringBuilder();

        sb.Append($"To work toward {goal}, the main levers I can see are: ");
        sb.Append(JoinAnd(levers));
        sb.Append('.');

        var top = ranked[0].CauseDisplay;
        // This skips any upstream cause equal to the goal or to the top cause itself, so the
        // paragraph never says "X is itself driven by X" or loops back to the goal.
        var next = CausalReasoner.DirectCauses(ctx, top)
            .FirstOrDefault(d => !Eq(d.CauseDisplay, goal) && !Eq(d.CauseDisplay, top));
        if (next is not null)
        {
            sb.Append($" {Capitalize(top)} is itself driven by ");
            sb.Append(next.CauseDisplay);
            sb.Append(", so that's an upstream step.");
        }
        sb.Append(" This is a plan inferred from known cause-and-effect, not a guarantee.");
        // The tool sentence follows the caveat, and it appears only when a tool spec exists for
        // the goal.
        AppendToolClosure(sb, toolSpecs, goal);
        return sb.ToString();
    }

    private static string ToolClosureOnly(ToolSpecStore? toolSpecs, string goal)
    {
        var tool = toolSpecs?.BestForSubject(goal);
        if (tool is null) return string.Empty;
        var sb = new StringBuilder();
        sb.Append("To close gaps around ");
        sb.Append(goal);
        sb.Append(", a tool that ");
        sb.Append(tool.DesiredEffect);
        sb.Append(" would help.");
        AppendPatternRefs(sb, tool);
        return sb.ToString();
    }

    private static void AppendToolClosure(StringBuilder sb, ToolSpecStore? toolSpecs, string goal)
    {
        var tool = toolSpecs?.BestForSubject(goal);
        if (tool is null) return;
        sb.Append(" Closing remaining gaps would need a tool that ");
        sb.Append(tool.DesiredEffect);
        sb.Append('.');
        AppendPatternRefs(sb, tool);
    }

    private static void AppendPatternRefs(StringBuilder sb, ToolSpec spec)
    {
        if (spec.PatternRefs.Count == 0) return;
        sb.Append(" Suggested patterns: ");
        sb.Append(string.Join(", ", spec.PatternRefs));
        sb.Append('.');
    }

    private static string JoinAnd(IReadOnlyList<string> items)
    {
        // Unlike InterventionComposer's version, there is no serial comma here: three items give
        // "a, b and c".
        if (items.Count == 1) return items[0];
        if (items.Count == 2) return items[0] + " and " + items[1];
        var lead = string.Join(", ", items.Take(items.Count - 1));
        return lead + " and " + items[items.Count - 1];
    }

    private static bool Eq(string a, string b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static string Capitalize(string s) =>
        s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];
}
