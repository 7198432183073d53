namespace Brabevex.Engine.Grammar;

/// <summary>An unresolved surface as recorded by the compile loop.</summary>
/// <param name="Surface">The surface that could not be resolved.</param>
/// <param name="Detail">The error detail suitable for an agent/user repair prompt.</param>
/// <param name="Hits">How often it has been hit.</param>
public sealed record ClarityGap(string Surface, string Detail, int Hits);

/// <summary>
/// The shared store of unresolved surfaces: recorded during a pipeline run, surfaced per turn
/// when determinism is expected, cleared on a real change of mind.
/// </summary>
public sealed class ClarityGapStore {
    /// <summary>
    /// Keys compare ordinal and case-insensitive, so surfaces differing only in letter case share
    /// one entry and one hit count.
    /// </summary>
    private readonly Dictionary<string, ClarityGap> _bySurface = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>All currently recorded unresolved surfaces.</summary>
    public IReadOnlyCollection<ClarityGap> All => _bySurface.Values.ToList();

    /// <summary>Number of unresolved surfaces.</summary>
    public int Count => _bySurface.Count;

    /// <summary>Records (or increments) an unresolved surface.</summary>
    /// <param name="surface">The unresolved surface.</param>
    /// <param name="detail">The error detail.</param>
    public void Record(string surface, string detail) {
        ArgumentNullException.ThrowIfNull(surface);
        ArgumentNullException.ThrowIfNull(detail);
        if (this._bySurface.TryGetValue(surface, out var current)) {
            // A repeat keeps the first recorded detail and surface casing; only the hit count
            // grows. The record is immutable, so a copy replaces the entry.
            this._bySurface[surface] = current with { Hits = current.Hits + 1 };
        } else {
            // A new surface starts at one hit, so any stored gap has Hits of at least one.
            this._bySurface[surface] = new ClarityGap(surface, detail, 1);
        }
    }

    /// <summary>Clears all records (real change of mind).</summary>
    public void Clear() => this._bySurface.Clear();
}
