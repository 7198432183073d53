using System.Collections.Concurrent;
using AlnoVio.Primitives;
using AlnoVio.Sql.Binding;
using AlnoVio.Sql.Catalog;
using AlnoVio.Values;

namespace AlnoVio.Execution;

/// <summary>
/// The bound default of each column of a table: the expression an INSERT
/// evaluates for a column it does not name.
/// </summary>
/// <remarks>
/// A default is evaluated with no row below it. A table with no entry, or a
/// column without a default, reads as null.
/// </remarks>
public sealed class ColumnDefaults
{
    /// <summary>
    /// Keyed by table id value. Unlike the check list, an empty map is stored as given.
    /// </summary>
    private readonly ConcurrentDictionary<uint, IReadOnlyDictionary<PathId, BoundExpression>> _byTable = new();

    /// <summary>
    /// A migration installs a new table version in the same slot.
    /// </summary>
    public void Adopt(CatalogTable original, CatalogTable replacement)
    {
        ArgumentNullException.ThrowIfNull(original);
        ArgumentNullException.ThrowIfNull(replacement);

        if (_byTable.TryGetValue(original.Id.Value, out IReadOnlyDictionary<PathId, BoundExpression>? defaults))
        {
            // The replacement shares the original's map. The original's entry stays.
            _byTable[replacement.Id.Value] = defaults;
        }
    }

    /// <summary>
    /// Attach a table's bound defaults, keyed by column path.
    /// </summary>
    public void Add(CatalogTable table, IReadOnlyDictionary<PathId, BoundExpression> defaults)
    {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(defaults);
        // This replaces any earlier map for the table.
        _byTable[table.Id.Value] = defaults;
    }

    /// <summary>
    /// The value a column's default evaluates to now, or null when the column
    /// has none.
    /// </summary>
    public ElvitiaValue Of(CatalogTable table, PathId path, ExpressionEvaluator evaluator)
    {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(evaluator);

        // With Row.Empty a default has no column values to read. It is evaluated again on every
        // call. A missing table or path gives Null, not Undefined.
        return _byTable.TryGetValue(table.Id.Value, out IReadOnlyDictionary<PathId, BoundExpression>? defaults)
            && defaults.TryGetValue(path, out BoundExpression? bound)
            ? evaluator.Evaluate(bound, Row.Empty)
            : ElvitiaValue.Null;
    }
}
