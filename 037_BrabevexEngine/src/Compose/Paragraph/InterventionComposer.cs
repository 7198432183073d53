/*
 * Answers "what happens if we prevent X" by walking forward from the cause through
 * CausalReasoner.EffectClosure, up to maxDepth steps. If the caller names an effect, one hedged
 * sentence is built about that effect and any other cause that could still produce it. Otherwise
 * the first few distinct effects in closure order are listed. Both paths pass the text to
 * RecordAudit and then return it. Either way the result is an empty string when the depth is not
 * positive, the cause is blank, the closure is empty, or no closure edge matches the named effect.
 */
using System.Globalization;

namespace Brabevex.Engine.Compose.Paragraph;

/// <summary>
/// Pearl L2 intervention paragraphs (causal.md §3; F2 §5.4): answers
/// "if we prevent X, what happens?" by walking the forward `Did(_,cause,X)`
/// closure under intervention — not the L1 "why" backward walk. The result
/// is a hedged prediction, never a certainty.
///
/// Closure edges come from the caller's causal context; this module
/// hardcodes no domain rules.
/// </summary>
public static class InterventionComposer
{
    /// <summary>
    /// Compose a hedged L2-intervention paragraph for "prevent X".
    /// <paramref name="cause"/> is X. When <paramref name="effect"/> is set,
    /// answers "if prevented, did Y happen / can it still happen" paragraph.
    /// When null, lists downstream effect surfaces from the forward closure.
    /// </summary>
    public static string Compose(CausalReasoner.Context ctx, string cause, string? effect = null, int maxDepth = DefaultMaxDepth, Brabevex.Engine.Tracing.Tracer? tracer = null)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(cause);
        // The checks run in order: depth, then the trimmed cause, then the closure. The closure is
        // never computed for a zero depth or a blank cause.
        if (maxDepth <= 0) return string.Empty;
        var xCause = cause.Trim();
        if (xCause.Length == 0) return string.Empty;
        var closure = CausalReasoner.EffectClosure(ctx, xCause, maxDepth);
        if (closure.Count == 0) return string.Empty;
        // An effect that is only whitespace trims to empty and takes the open-effects path, the
        // same as null.
        var effectMatch = effect?.Trim();
        if (!string.IsNullOrEmpty(effectMatch))
            return ComposeTargeted(ctx, xCause, effectMatch, closure, tracer);
        return ComposeOpenEffects(xCause, closure, tracer);
    }

    public const int DefaultMaxDepth = 3;

    private static string ComposeTargeted(CausalReasoner.Context ctx, string cause, string effect, List<CausalReasoner.Edge> closure, Brabevex.Engine.Tracing.Tracer? tracer)
    {
        // EffectMatches is a case-insensitive substring test in both directions, so "rain" matches
        // an edge whose effect is "heavy rain". The first match in closure order becomes the
        // primary edge.
        var matches = closure.Where(e => EffectMatches(e.EffectDisplay, effect)).ToList();
        if (matches.Count == 0) return string.Empty;
        var primary = matches[0];
        var effectLabel = primary.EffectDisplay;
        // EffectMatches is symmetric and the primary edge already matched, so the label becomes
        // the caller's trimmed wording rather than the edge's display.
        if (EffectMatches(effect, effectLabel)) effectLabel = effect.Trim();
        // This picks the first direct cause of the same effect that does not match the prevented
        // cause. Because matching is by substring, preventing "smoke" also rules out "cigarette
        // smoke" as an alternative.
        var altCause = CausalReasoner.DirectCauses(ctx, primary.EffectDisplay)
            .FirstOrDefault(c => !EffectMatches(c.CauseDisplay, cause));
        string conclusion;
        if (altCause is null)
        {
            conclusion = string.Format(CultureInfo.InvariantCulture,
                "If we prevent {0}, {1} would likely be reduced or not occur, given the known causal link from {0} to {1}. " +
                "This is a hedged intervention prediction, not a certainty.",
                cause, effectLabel);
        }
        else
        {
            conclusion = string.Format(CultureInfo.InvariantCulture,
                "If we prevent {0}, {1} could still occur via {2}, though the path from {0} would likely be blocked. " +
                "This is a hedged intervention prediction, not a certainty.",
                cause, effectLabel, altCause.CauseDisplay);
        }
        // When an alternative cause exists, its edge is added to the audit as an extra premise.
        RecordAudit(tracer, cause, effectLabel, primary, conclusion, otherCause: altCause);
        return conclusion;
    }

    private static string ComposeOpenEffects(string cause, List<CausalReasoner.Edge> closure, Brabevex.Engine.Tracing.Tracer? tracer)
    {
        // Take up to four distinct effect surfaces in closure order.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var shown = new List<string>();
        CausalReasoner.Edge? lead = null;
        foreach (var edge in closure)
        {
            // The set ignores case, so "Flood" and "flood" count once, and the first spelling seen
            // is the one kept.
            if (!seen.Add(edge.EffectDisplay)) continue;
            shown.Add(edge.EffectDisplay);
            // The first new effect's edge leads the audit, and its Support value is the one
            // recorded.
            if (lead is null) lead = edge;
            if (shown.Count >= 4) break;
        }
        if (shown.Count == 0 || lead is null) return string.Empty;

        var sb = new System.Text.StringBuilder();
        sb.Append("If we prevent ");
        sb.Append(cause);
        sb.Append(", effects that would likely be affected include ");
        sb.Append(JoinAnd(shown));
        sb.Append(". This is a hedged intervention prediction, not a certainty.");
        var conclusion = sb.ToString();
        RecordAudit(tracer, cause, shown[0], lead, conclusion, otherCause: null);
        return conclusion;
    }

    private static void RecordAudit(Brabevex.Engine.Tracing.Tracer? tracer, string cause, string effect, CausalReasoner.Edge edge,
        string conclusion, CausalReasoner.Edge? otherCause)
    {
        // Without a tracer, nothing is recorded, but the paragraph is still returned by the
        // caller.
        if (tracer is null) return;
        var premises = new List<string> { string.Format(CultureInfo.InvariantCulture, "do(prevent {0})", cause), string.Format(CultureInfo.InvariantCulture, "Did({0}, cause, {1})", edge.CauseDisplay, edge.EffectDisplay) };
        if (otherCause is not null)
            premises.Add(string.Format(CultureInfo.InvariantCulture, "also Did({0}, cause, {1})", otherCause.CauseDisplay, otherCause.EffectDisplay));
        var trace = new List<string> { string.Format(CultureInfo.InvariantCulture, "EffectClosure({0}) support={1}", cause, edge.Support) };
        tracer.RecordInference(new Brabevex.Engine.Tracing.InferenceRecord(Brabevex.Engine.Tracing.ReasoningMode.CausalIntervention, premises, trace,
            conclusion, "Pearl L2 intervention — EffectClosure under do(prevent X); hedged, not a certain world (F2 #204)"));
    }

    private static bool EffectMatches(string a, string b)
    {
        // For example, "Heavy rain " against "rain" trims, fails equality, then matches by
        // containment, so it returns true.
        var x = a.Trim(); var y = b.Trim();
        return string.Equals(x, y, StringComparison.OrdinalIgnoreCase)
               || x.Contains(y, StringComparison.OrdinalIgnoreCase) || y.Contains(x, StringComparison.OrdinalIgnoreCase);
    }

    private static string JoinAnd(IReadOnlyList<string> items)
    {
        if (items.Count == 0) return string.Empty;
        if (items.Count == 1) return items[0];
        if (items.Count == 2) return items[0] + " and " + items[1];
        var lead = string.Join(", ", items.Take(items.Count - 1));
        // Three or more items get a serial comma: "a, b, and c".
        return lead + ", and " + items[^1];
    }
}
