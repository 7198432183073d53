namespace Brabevex.Engine.Compose.Shape;

using System.Collections.Generic;
using System.Linq;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.GrammarTriples;

/// <summary>
/// A corpus-frequency catalog over <see cref="Shape"/>s: how often each triple-
/// shape occurs across a substrate's grammar-triple records. This is the
/// analyze-side aggregation the SaGa spec describes — "extract triples → collect
/// signatures → group signatures → count frequency → inspect common signatures."
///
/// Read-only and additive: it derives a frequency map from a
/// <see cref="GrammarTriples.Store"/>; it never writes the substrate. Two uses
/// follow from the map:
///
/// <list type="bullet">
///   <item>An emission-template generator can enumerate the common shapes and
///         emit a frame per shape.</item>
///   <item>Ordered shape-hypotheses: a decoder that has not run yet can fall back
///         to keeping the <i>most common</i> shapes rather than the most similar
///         ones — the same relational prior emission uses, run backward.</item>
/// </list>
///
/// <see cref="Top"/> orders by descending frequency and tiebreaks on the
/// <see cref="Shape"/> tag string, so a sort is never left to dictionary insertion order.
/// </summary>
public sealed class ShapeCatalog
{
    /// <summary>
    /// Keyed by the whole Shape value, so two shapes with the same relation but different object,
    /// bucket or subordination are counted separately.
    /// </summary>
    private readonly Dictionary<Shape, ulong> _counts = new();

    /// <summary>
    /// Frequency of each distinct shape, exposed as a read-only dictionary so the API
    /// offers no mutation.
    /// </summary>
    public IReadOnlyDictionary<Shape, ulong> Counts => _counts;

    /// <summary>Total number of records aggregated (the sum of all counts).</summary>
    public ulong Total { get; private set; }

    /// <summary>True when the catalog holds no shapes.</summary>
    public bool IsEmpty => _counts.Count == 0;

    /// <summary>Number of distinct shapes held.</summary>
    public int Length => _counts.Count;

    /// <summary>
    /// Aggregates <paramref name="store"/>'s records into a frequency catalog.
    /// Records are read in the store's insertion order, so the underlying
    /// dictionary's insertion order is stable; <see cref="Top"/> still sorts
    /// explicitly but the structure is reproducible for any direct iteration.
    /// </summary>
    /// <exception cref="System.ArgumentNullException"><paramref name="store"/> is null.</exception>
    public static ShapeCatalog FromStore(Store store)
    {
        System.ArgumentNullException.ThrowIfNull(store);

        var catalog = new ShapeCatalog();
        foreach (var record in store.Records)
        {
            var shape = Shape.FromRecord(record);
            // GetValueOrDefault gives 0 for a shape not yet seen, so the first record of a shape
            // stores 1 and later ones add to it.
            catalog._counts[shape] = catalog._counts.GetValueOrDefault(shape) + 1UL;
            // Total moves once per record, so it always equals the sum of all counts and the
            // number of records read.
            catalog.Total++;
        }
        return catalog;
    }

    /// <summary>
    /// Returns up to <paramref name="n"/> shapes ordered by descending frequency,
    /// tiebreaking deterministically on the <see cref="Shape.Tag"/> string. An
    /// <paramref name="n"/> at or above <see cref="Length"/> returns every shape;
    /// <paramref name="n"/> &lt;= 0 returns empty.
    /// </summary>
    public List<(Shape Shape, ulong Count)> Top(int n) =>
        _counts
            .Select(static kv => (kv.Key, kv.Value))
            .OrderByDescending(static t => t.Value)
            .ThenBy(static t => t.Key.Tag())
            .Take(n)
            .ToList();

    /// <summary>
    /// Returns every shape whose relation is <paramref name="rel"/>, ordered by
    /// descending count.
    /// </summary>
    public List<(Shape Shape, ulong Count)> ForRelation(TripleRelation rel) =>
        _counts
            .Where(kv => kv.Key.Relation == rel)
            .Select(static kv => (kv.Key, kv.Value))
            .OrderByDescending(static t => t.Value)
            .ToList();
}
