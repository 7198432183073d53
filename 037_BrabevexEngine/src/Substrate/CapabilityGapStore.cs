/*
 * Counts capability gaps keyed by kind and case-folded subject, tracking how often each was hit
 * and whether every report came from a public source. Only gaps still marked Public feed
 * PublicAggregate, which sums hits per kind for federation. Import replaces the whole set, and
 * Clear empties it.
 */
using System.Diagnostics.CodeAnalysis;
namespace Brabevex.Engine.Substrate;
public static class CapabilityGapKinds
{
    public const string Tool        = "tool";
    public const string CodeQuery   = "code_query";
    public const string Ingest      = "ingest";
    public const string Counterfactual = "counterfactual";
    public const string Analogy        = "analogy";
    public const string Planning       = "planning";
    public const string Abduction      = "abduction";
    /// <summary>
    /// True for three of the seven kinds: tool, code_query and ingest.
    /// </summary>
    public static bool IsToolSpecKind(string kind) =>
        string.Equals(kind, Tool, StringComparison.Ordinal)
        || string.Equals(kind, CodeQuery, StringComparison.Ordinal)
        || string.Equals(kind, Ingest, StringComparison.Ordinal);
}
public sealed class CapabilityGapStore
{
    /// <summary>
    /// Kind is compared case-sensitively; subject is lowercased with the invariant culture before
    /// it is used in the key.
    /// </summary>
    private readonly Dictionary<(string Kind, string Subject), CapabilityGap>
        _byKey = new();
    /// <summary>
    /// Returns a copied snapshot, so callers can enumerate it while Record runs.
    /// </summary>
    public IReadOnlyCollection<CapabilityGap> All => _byKey.Values.ToList();
    public int Count => _byKey.Count;
    public void Record(
        string kind,
        string subject,
        string detail,
        SourceClass provenance = SourceClass.Unknown)
    {
        ArgumentNullException.ThrowIfNull(kind);
        ArgumentNullException.ThrowIfNull(subject);
        ArgumentNullException.ThrowIfNull(detail);
        var key = (kind, subject.ToLowerInvariant());
        if (_byKey.TryGetValue(key, out CapabilityGap? existing))
        {
            // A repeat stays Public only if both the stored and the new report are Public.
            // Anything else becomes Private, so a gap first recorded as Unknown turns Private on
            // its next hit.
            SourceClass promoted =
                existing.Provenance == SourceClass.Public && provenance == SourceClass.Public
                    ? SourceClass.Public : SourceClass.Private;
            // The first subject spelling and detail are kept; later details are dropped.
            _byKey[key] = existing with { Hits = existing.Hits + 1, Provenance = promoted };
            return;
        }
        _byKey[key] = new CapabilityGap(kind, subject, detail, 1, provenance);
    }
    public IReadOnlyList<(string Kind, int Hits)> PublicAggregate() =>
        _byKey.Values
            .Where(g => g.Provenance == SourceClass.Public)
            .GroupBy(g => g.Kind, StringComparer.Ordinal)
            .Select(grp => (Kind: grp.Key, Hits: grp.Sum(g => g.Hits)))
            .OrderByDescending(x => x.Hits)
            .ThenBy(x => x.Kind, StringComparer.Ordinal)
            .ToList();
    public void Import(IEnumerable<CapabilityGap> gaps)
    {
        ArgumentNullException.ThrowIfNull(gaps);
        // Existing gaps are discarded first. Null entries are skipped, and of two gaps whose
        // subjects differ only by case, the later one wins.
        _byKey.Clear();
        foreach (CapabilityGap g in gaps)
            if (g is not null)
                _byKey[(g.Kind, g.Subject.ToLowerInvariant())] = g;
    }
    public void Clear() => _byKey.Clear();
}
