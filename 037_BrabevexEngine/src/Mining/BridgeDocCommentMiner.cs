using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.Bridge;
using Brabevex.Engine.Substrate.CodeGraph;

namespace Brabevex.Engine.Mining;

/// <summary>
/// Agent 2 of the foundation build: mines <b>correct NL↔code bridges from
/// source comments</b> instead of from fallible LLM guesses.
///
/// <para>The substrate already indexes every doc comment as a
/// <see cref="CodeRelation.Documents"/> fact (subject = concept surface,
/// object = qualified symbol). This miner walks those facts and proposes a
/// bridge wherever a comment names a symbol whose concept the substrate
/// knows but which has no bridge yet — an undocumented-bridge surface.</para>
///
/// <para>Dismissal-filtered: a documented pair the human already rejected,
/// or one that is already bridged, never appears as a candidate.</para>
/// </summary>
public static class BridgeDocCommentMiner
{
    /// <summary>Marks provenance for bridges approved off miner output.</summary>
    public const string MinedSourceUrl = "https://mined.example/bridge-doc-comments-v1";

    /// <summary>
    /// Propose undocumented bridges from doc comments. Returns at most
    /// <paramref name="limit"/> candidates.
    /// </summary>
    public static IReadOnlyList<BridgeCandidate> Mine(
        Substrate.CodeGraph.Store code,
        Substrate.Bridge.Store bridge,
        IBridgeDismissals dismissed,
        int limit = 100)
    {
        ArgumentNullException.ThrowIfNull(code);
        ArgumentNullException.ThrowIfNull(bridge);
        ArgumentNullException.ThrowIfNull(dismissed);
        // An empty code store has nothing to mine, so no bridge edges are read.
        if (code.IsEmpty) return Array.Empty<BridgeCandidate>();

        // Already-bridged (concept, symbol) pairs — don't re-propose these.
        HashSet<(string, string)> bridged = new();
        foreach (BridgeEdge e in bridge.Edges)
        {
            string? sym = e.CodeSymbol;
            // Edges with no symbol or an empty one can't match a documented pair and are left out.
            if (sym is { Length: > 0 })
                bridged.Add((e.NlConcept.ToLowerInvariant(), sym.ToLowerInvariant()));
        }

        HashSet<(string, string)> seen = new();
        List<BridgeCandidate> candidates = new();

        foreach (CodeFact fact in code.Facts)
        {
            if (fact.Relation != CodeRelation.Documents) continue;
            if (string.IsNullOrWhiteSpace(fact.Subject) || string.IsNullOrWhiteSpace(fact.Object))
                continue;

            (string, string) key = (fact.Subject.ToLowerInvariant(), fact.Object.ToLowerInvariant());
            // Only the first fact of a pair in enumeration order sets the reported file and line.
            if (!seen.Add(key)) continue;             // same pair documented in multiple places
            if (bridged.Contains(key)) continue;      // already bridged
            // Passes the original spelling; the dismissal source does its own normalising.
            if (dismissed.IsDismissed(fact.Subject, fact.Object)) continue; // human said no

            candidates.Add(new BridgeCandidate(
                NlConcept: fact.Subject,
                CodeSymbol: fact.Object,
                SourceFile: fact.SourceFile,
                Line: fact.StartLine));
        }

        // Sorting before Take makes the cut stable regardless of fact order; Math.Max means a
        // limit of zero or less still returns one candidate.
        return candidates
            .OrderBy(c => c.NlConcept, StringComparer.OrdinalIgnoreCase)
            .ThenBy(c => c.CodeSymbol, StringComparer.OrdinalIgnoreCase)
            .Take(Math.Max(1, limit))
            .ToList();
    }
}
