using AlnoVio.Heap;
using AlnoVio.Indexing;
using AlnoVio.Primitives;
using AlnoVio.Records;
using AlnoVio.Security;
using AlnoVio.Sql.Binding;
using AlnoVio.Sql.Catalog;
using AlnoVio.Transactions;
using AlnoVio.Values;

namespace AlnoVio.Execution;

/// <summary>
/// A leaf plan node that locates rows through a secondary <see cref="PathIndex"/> instead of scanning
/// the heap. Each qualifying record is materialised through the shared <see cref="SeekRow"/> helper.
/// </summary>
/// <remarks>
/// A column mask lets the seek skip decoding columns no consumer reads, <see cref="MaterialisesDocument"/>
/// false skips building the document cell, and a pushed-down projection (<see cref="ProjectionSlots"/>)
/// narrows each yielded row to the projected schema columns. A single-slot projection over a unique
/// index emits its one cell directly, without building a <see cref="Row"/>.
/// </remarks>
public sealed partial class IndexSeekOperator(
    HeapFile heap,
    CatalogTable table,
    PathIndex index,
    IReadOnlyList<ElvitiaValue> key,
    IReadOnlyList<BoundExpression> keyExpressions,
    ExpressionEvaluator evaluator,
    ElvitiaTransaction transaction,
    CommitLog commitLog,
    AccessToken token,
    bool materialiseDocument = true,
    bool[]? columnMask = null,
    int[]? projectionSlots = null) : QueryOperator
{
    private readonly ElvitiaValue[] _sought = new ElvitiaValue[keyExpressions.Count];
    /// <summary>
    /// Held in fields rather than read from the constructor parameters so Rebind can replace them
    /// when a cached plan is reused.
    /// </summary>
    private ElvitiaTransaction _transaction = transaction;
    private AccessToken _token = token;
    private ExpressionEvaluator _evaluator = evaluator;

    /// <summary>
    /// Cached mapping for the projection fast paths. Built lazily on first use and reused across
    /// subsequent executions (the cached forms are structural: same slot list => same result),
    /// avoiding a per-Execute allocation when the operator is re-executed.
    /// </summary>
    private bool _mapsReady;
    private (bool FromKey, int Index)[]? _coverMap;
    private int[]? _keyMap;
    private RowSink? _activeSink;
    private RecordSchema? _activeSchema;
    private HeapVisibleRidVisitor? _visitProjected;
    private bool _emitCell;
    private ElvitiaValue _emittedCell;
    private Rid _emittedRid;
    private bool _hasEmittedCell;

    /// <summary>
    /// The total record members read while building rows, counted by reference through
    /// <see cref="SeekRow"/>.
    /// </summary>
    public long MembersRead;

    /// <inheritdoc />
    public override bool Reusable => true;

    /// <summary>
    /// Rebind the operator for a reused parameterized plan: swap in the new statement's
    /// transaction, evaluator, and access token, and zero the statistics.
    /// </summary>
    public override void Rebind(in PlanBinding binding)
    {
        // The projection maps are kept, since they depend only on the slots and the index, which a
        // rebind does not change.
        _transaction = binding.Transaction;
        _token = binding.Token;
        _evaluator = binding.Evaluator;
        CandidatesConsidered = 0;
        RowsRead = 0;
        MembersRead = 0;
        Executions = 0;
    }

    /// <summary>
    /// Lazily construct the per-slot lookup arrays the projection paths consult per candidate: a
    /// covering array for an index whose leaf carries every projected column
    /// (<see cref="PathIndex.CoveringPaths"/>), and otherwise a positional key array for an index that
    /// carries the projected paths in its seek key. Both are pure functions of the projection slots and
    /// the index shape, computed once per operator instance.
    /// </summary>
    private void EnsureMaps()
    {
        // Built once per instance. WithColumnMask and WithProjection build new instances, so the
        // maps cannot go stale.
        if (_mapsReady) return;
        var slots = projectionSlots;
        if (slots is not null)
        {
            _coverMap = MapProjectionCovering(slots);
            // The key map is needed only when covering fails. The covering map already prefers key
            // paths, so a null cover means no covering paths or some slot outside both.
            if (_coverMap is null) _keyMap = MapProjectionToSeekKey(slots);
        }
        _mapsReady = true;
    }

    public PathIndex Index => index;
    public int KeyLength => keyExpressions.Count;

    /// <summary>
    /// The column mask the seek uses to skip decoding columns the downstream plan never reads;
    /// <see langword="null"/> when no mask is set. Set through <see cref="WithColumnMask"/>.
    /// </summary>
    public bool[]? ColumnMask => columnMask;

    /// <summary>
    /// Whether the seek materialises each row's document cell.
    /// </summary>
    public bool MaterialisesDocument => materialiseDocument;

    /// <summary>
    /// True when a projection has been pushed into the seek: the seek's yield shape follows
    /// <see cref="ProjectionSlots"/> instead of the full Row.ColumnCount.
    /// </summary>
    public bool Projects => projectionSlots is not null;

    /// <summary>
    /// The output-ordered list of schema column indexes the seek projects onto when
    /// <see cref="Projects"/> is true; the seek's yield cell at position i is the
    /// schema column at <c>projectionSlots[i]</c>.
    /// </summary>
    public int[]? ProjectionSlots => projectionSlots;

    /// <inheritdoc />
    public override QueryResult MaterializeResult(IReadOnlyList<string> columns, IReadOnlyList<Sql.Types.SqlType>? columnTypes = null)
    {
        // The narrow cell-extraction shortcut: a projected seek onto a unique index emits the
        // single cell directly, never a Row. Saves the Row heap-alloc on every such lookup.
        var slots = projectionSlots;
        // Limited to a full key on a unique index because then at most one record can match, and
        // the shortcut holds only one cell.
        if (slots is null || slots.Length != 1 || !index.IsUnique || keyExpressions.Count < index.Paths.Count) return base.MaterializeResult(columns, columnTypes);

        _emitCell = true;
        // Cleared first so a cell left from an earlier run is never returned for a seek that finds
        // nothing.
        _hasEmittedCell = false;
        try
        {
            // The sink is never reached in emit mode. VisitProjected captures the cell and stops
            // the walk itself.
            Execute(static _ => true);
            return _hasEmittedCell ? QueryResult.FromCell(columns, _emittedCell, _emittedRid, columnTypes) : QueryResult.Empty(columns, columnTypes);
        }
        finally
        {
            // Reset in finally so later Execute calls go back to yielding rows to the sink, even
            // if the seek threw.
            _emitCell = false;
            _hasEmittedCell = false;
        }
    }

    /// <inheritdoc />
    public override bool TryMaterializeScalar(out ElvitiaValue? value)
    {
        // Same single-cell shortcut as MaterializeResult: a single-slot projection onto a unique
        // index yields at most one cell, captured without building a Row.
        var slots = projectionSlots;
        if (slots is null || slots.Length != 1 || !index.IsUnique) return base.TryMaterializeScalar(out value);

        _emitCell = true;
        _hasEmittedCell = false;
        try
        {
            Execute(static _ => true);
            // No match still returns true with a null value, an empty scalar rather than a
            // fallback to the base path.
            value = _hasEmittedCell ? _emittedCell : null;
            return true;
        }
        finally
        {
            _emitCell = false;
            _hasEmittedCell = false;
        }
    }

    /// <summary>
    /// Clone with a different column mask, keeping everything else.
    /// </summary>
    public IndexSeekOperator WithColumnMask(bool[]? mask) => new(
        heap, table, index, key, keyExpressions, _evaluator, _transaction, commitLog, _token,
        materialiseDocument, mask, projectionSlots);

    /// <summary>
    /// Push a projection through the seek. The seek yield cells become only the projected slots in
    /// <paramref name="slots"/> order.
    /// </summary>
    public IndexSeekOperator WithProjection(int[] slots)
    {
        ArgumentNullException.ThrowIfNull(slots);
        return new(heap, table, index, key, keyExpressions, _evaluator, _transaction, commitLog, _token,
            materialiseDocument, columnMask, slots);
    }

    /// <inheritdoc />
    public override string Describe(BoundPrinter printer)
    {
        var summary = $"Index seek {table.QualifiedName} on ({string.Join(", ", key)})";
        var slots = projectionSlots;
        if (slots is not null)
        {
            summary += $"; Project slots [{string.Join(", ", slots)}]";
        }
        return summary;
    }

    /// <summary>
    /// How many index entries the seek visited. Useful for diagnostics: a properly selective
    /// seek visits a handful of entries rather than the whole collection.
    /// </summary>
    public long CandidatesConsidered { get; private set; }

    /// <summary>
    /// How many distinct heap records the seek fetched and checked. Together with
    /// <see cref="CandidatesConsidered"/> this makes the index's selectivity observable.
    /// </summary>
    public long RowsRead { get; private set; }

    /// <summary>
    /// How many times the operator has walked the index.
    /// </summary>
    public long Executions { get; private set; }

    private bool VisitProjected(Rid rid, ReadOnlySpan<byte> record)
    {
        // Checked per visited record so a long seek can be cancelled.
        _transaction.Interrupt.ThrowIfRequested();
        // _activeSchema is captured per Execute; the visitor is reused across executions.
        var schema = _activeSchema!;
        var slots = projectionSlots;
        // The single-slot path applies to any index. Only _emitCell, set for unique indexes,
        // changes what happens to the cell.
        if (slots is not null && slots.Length == 1)
        {
            // Single-cell projection: build the value directly. MaterializeResult sets
            // _emitCell to skip the Row alloc.
            var cell = SeekRow.BuildProjectedOne(slots[0], record, schema, table, heap, materialiseDocument, ref MembersRead);
            if (_emitCell)
            {
                _emittedCell = cell;
                _emittedRid = rid;
                _hasEmittedCell = true;
                RowsRead++;
                // Returning false stops the walk after the first visible record.
                return false;
            }
            RowsRead++;
            // The sink's result is passed back, so a false from the consumer ends the seek.
            return _activeSink!(Row.Single(cell, rid));
        }
        var row = slots is not null
            ? new Row(SeekRow.BuildProjected(slots, record, schema, table, heap, materialiseDocument, ref MembersRead)) { Rid = rid }
            : new Row(SeekRow.Build(record, schema, table, heap, materialiseDocument, columnMask, ref MembersRead)) { Rid = rid };
        RowsRead++;
        return _activeSink!(row);
    }

    /// <summary>
    /// Map each output slot to its index in the seek-key array, or null if any slot's field
    /// path is not a key path of the index.
    /// </summary>
    private int[]? MapProjectionToSeekKey(int[] slots)
    {
        // Stack scratch means a slot that fails to map costs no heap array. Only a complete map is
        // copied out.
        Span<int> target = stackalloc int[slots.Length];
        var keyLen = keyExpressions.Count;
        for (var i = 0; i < slots.Length; i++)
        {
            var slotPath = table.Columns[slots[i]].Path;
            var found = -1;
            // Bounded by the seek key length, because only a key prefix carries values. Example:
            // index on (a, b, c) sought with 2 key values cannot map a slot on c.
            for (var k = 0; k < keyLen && k < index.Paths.Count; k++)
            {
                if (index.Paths[k] == slotPath) { found = k; break; }
            }
            // One unmapped slot rejects the whole projection.
            if (found < 0) return null;
            target[i] = found;
        }
        return target.ToArray();
    }

    /// <summary>
    /// Map each output slot to either the index's key array (when the slot's path is a key
    /// path) or the covering member array (when the path is one of
    /// <see cref="PathIndex.CoveringPaths"/>). Returns null when the index has no covering paths or
    /// any slot is neither kind.
    /// </summary>
    /// <remarks>
    /// The mapping precedence is the key first, then the covering array. Only slots whose path is not
    /// a key path consult the covering array.
    /// </remarks>
    private (bool FromKey, int Index)[]? MapProjectionCovering(int[] slots)
    {
        var cover = index.CoveringPaths;
        // Null here makes EnsureMaps fall back to the seek-key map.
        if (cover is null) return null;
        var result = new (bool, int)[slots.Length];
        var keyLen = keyExpressions.Count;
        for (var i = 0; i < slots.Length; i++)
        {
            var slotPath = table.Columns[slots[i]].Path;
            var found = false;
            for (var k = 0; k < keyLen && k < index.Paths.Count; k++)
            {
                // Key positions win, so a path that is both a key and a covering path reads the
                // key value.
                if (index.Paths[k] == slotPath) { result[i] = (true, k); found = true; break; }
            }
            if (found) continue;
            for (var c = 0; c < cover.Count; c++)
            {
                if (cover[c] == slotPath) { result[i] = (false, c); found = true; break; }
            }
            if (!found) return null;
        }
        return result;
    }
}
