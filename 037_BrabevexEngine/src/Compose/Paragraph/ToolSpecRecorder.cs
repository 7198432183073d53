using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.Bridge;
using Brabevex.Engine.Substrate.CodeGraph;
using Brabevex.Engine.Substrate.Tools;

namespace Brabevex.Engine.Compose.Paragraph;

/// <summary>
/// Draft tool specs from reasoner gaps whose retrieval surface names missing
/// tooling. Discrimination is mechanical: bridge kinds always qualify; prose /
/// derive kinds qualify only when the same retrieval buckets that drive the
/// reasoner hit the tool or pattern graph (see
/// <see cref="Substrate.CapabilityGapKinds.IsToolSpecKind"/>).
/// </summary>
public static class ToolSpecRecorder
{
    /// <summary>
    /// Append one draft when <paramref name="gapKind"/> is a qualifying
    /// tool-shaped gap. Refs are drawn from the bridge and code graph for the
    /// subject so the operator record names concrete pattern/tool objects.
    /// </summary>
    public static void DraftFromGap(
        ToolSpecStore store,
        string gapKind,
        string subject,
        string detail,
        Substrate.CodeGraph.Store? code,
        Substrate.Bridge.Store? bridge)
    {
        // A null store or a gap kind that does not qualify drops the draft silently instead of
        // throwing.
        if (store is null || !CapabilityGapKinds.IsToolSpecKind(gapKind))
            return;
        IReadOnlyList<string> refs = CollectPatternRefs(subject, code, bridge);
        store.Draft(gapKind, subject, detail, refs);
    }

    /// <summary>Retrieval-surface pattern/tool nominations for <paramref name="subject"/>.</summary>
    public static IReadOnlyList<string> CollectPatternRefs(
        string subject, Substrate.CodeGraph.Store? code, Substrate.Bridge.Store? bridge)
    {
        ArgumentNullException.ThrowIfNull(subject);
        var refs = new List<string>();
        // Refs dedup case-insensitively and keep first-seen order: bridge prompt matches, then
        // exact bridge edges, then code relations.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Add(string? value)
        {
            // Edges missing a symbol or tool id add nothing, so each edge may add zero, one or two
            // refs.
            if (string.IsNullOrWhiteSpace(value) || !seen.Add(value))
                return;
            refs.Add(value);
        }

        if (bridge is not null)
        {
            foreach (BridgeEdge edge in bridge.MatchPrompt(subject))
            {
                Add(edge.CodeSymbol);
                Add(edge.ToolId);
            }
            // Exact subject bucket under both storage keys.
            foreach (BridgeEdge edge in bridge.Query(subject))
            {
                Add(edge.CodeSymbol);
                Add(edge.ToolId);
            }
        }

        if (code is not null)
        {
            // Each relation is walked in both directions, so a subject that registers or invokes a
            // tool, and one registered or invoked by it, both nominate the other end.
            foreach (CodeRelation rel in new[]
                     {
                         CodeRelation.Registers,
                         CodeRelation.Invokes,
                         CodeRelation.IsA,
                     })
            {
                foreach (CodeFact fact in code.Query(subject, rel))
                    Add(fact.Object);
                foreach (CodeFact fact in code.QueryReverse(subject, rel))
                    Add(fact.Subject);
            }
        }

        return refs;
    }

}
