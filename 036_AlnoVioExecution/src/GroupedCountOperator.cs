/*
 * Counts visible rows of a heap table per value of one BIGINT column and emits one row per group.
 * Each group row is either a compact key-count pair or is widened to the input row shape with the
 * count appended. Keys 0 through 255 are tallied in a fixed array and all other keys in a
 * dictionary, each remembering first-seen order. Rows whose value is missing, null-like or not
 * Int64 fall into a single null group.
 */
using System.Runtime.InteropServices;
using AlnoVio.Sql.Binding;
using AlnoVio.Sql.Catalog;
using AlnoVio.Heap;
using AlnoVio.Records;
using AlnoVio.Security;
using AlnoVio.Transactions;
using AlnoVio.Values;

namespace AlnoVio.Execution;

/// <summary>Count visible rows by one BIGINT column without materialising source rows.</summary>
public sealed class GroupedCountOperator : QueryOperator
{
    private readonly HeapFile _heap;
    private readonly CatalogTable _table;
    private readonly CatalogColumn _groupColumn;
    private readonly CommitLog _commitLog;
    private readonly int _inputWidth;
    private readonly bool _compactOutput;
    private ElvitiaTransaction _transaction;
    private AccessToken _token;
    /// <summary>
    /// Keys in [0, 256) are counted in _dense by index, while _denseSeen and _denseOrder record
    /// which of them occurred and in what order.
    /// </summary>
    private const int DenseLimit = 256;
    private readonly long[] _dense = new long[DenseLimit];
    private readonly bool[] _denseSeen = new bool[DenseLimit];
    private readonly List<long> _denseOrder = new(128);
    private readonly Dictionary<long, long> _counts = new(128);
    private readonly List<long> _order = new(128);
    private long _nullCount;
    private bool _hasNull;

    public GroupedCountOperator(
        HeapFile heap, CatalogTable table, CatalogColumn groupColumn,
        ElvitiaTransaction transaction, CommitLog commitLog, AccessToken token,
        int inputWidth, bool compactOutput = false)
    {
        _heap = heap; _table = table; _groupColumn = groupColumn;
        _commitLog = commitLog; _inputWidth = inputWidth; _compactOutput = compactOutput;
        _transaction = transaction; _token = token;
    }

    public bool CompactOutput => _compactOutput;
    public long RowsSeen { get; private set; }
    public long GroupCount { get; private set; }

    public override bool Reusable => true;

    public override IReadOnlyList<QueryOperator> Inputs => [];

    /// <summary>
    /// Supplies the transaction and token for the next run and zeroes the reported statistics.
    /// </summary>
    public override void Rebind(in PlanBinding binding)
    {
        _transaction = binding.Transaction;
        _token = binding.Token;
        RowsSeen = GroupCount = 0;
    }

    public override bool Execute(RowSink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        // Tallies are cleared on every Execute, so a rerun of the same plan starts from zero.
        _counts.Clear(); _order.Clear(); _denseOrder.Clear();
        Array.Clear(_dense, 0, DenseLimit);
        Array.Clear(_denseSeen, 0, DenseLimit);
        _nullCount = 0;
        _hasNull = false;
        RowsSeen = 0;
        var schema = _heap.Schema;
        int outputSlot = _groupColumn.Ordinal;
        // When the schema maps the column path to a slot, the heap's counting routine fills the
        // same buffers AddKey uses; otherwise each visible record is decoded here.
        if (schema.TryGetSlot(_groupColumn.Path, out int slot))
        {
            RowsSeen = _heap.CountInt64ColumnDense(
                _token, _transaction.Snapshot, _commitLog, slot,
                _dense, _denseSeen, _denseOrder, _counts, _order, out _nullCount,
                _transaction.Interrupt);
            _hasNull = _nullCount > 0;
        }
        else _heap.Scan(_token, _transaction.Snapshot, _commitLog, (_, record) =>
        {
            // Checks for cancellation once every 64 rows (RowsSeen 0, 64, 128, …) before the count
            // is bumped.
            if ((RowsSeen & 0x3f) == 0) _transaction.Interrupt.ThrowIfRequested();
            ElvitiaValue value = default;
            RowsSeen++;
            if (!RecordAccessor.TryGetValue(record, schema!, _groupColumn.Path, out value) ||
                value.IsNullLike || value.TypeCode != ElvitiaTypeCode.Int64)
            { _hasNull = true; _nullCount++; return true; }
            AddKey(value.AsInt64);
            return true;
        }, _transaction.Interrupt);
        // Emission order is the null group, then dense keys, then dictionary keys, each in
        // first-seen order; a false from the sink stops emission and is returned.
        if (_hasNull)
        {
            GroupCount++; if (!EmitGroup(sink, outputSlot, ElvitiaValue.Null, _nullCount)) return false;
        }
        foreach (long key in _denseOrder)
        { GroupCount++; if (!EmitGroup(sink, outputSlot, ElvitiaValue.FromInt64(key), _dense[key])) return false; }
        foreach (long key in _order)
        { GroupCount++; if (!EmitGroup(sink, outputSlot, ElvitiaValue.FromInt64(key), _counts[key])) return false; }
        return true;
    }

    private void AddKey(long key)
    {
        // The unsigned cast sends negative keys to the dictionary: -1 becomes 2^64-1, which is not
        // below 256, while 7 indexes _dense[7].
        if ((ulong)key < DenseLimit)
        {
            int ordinal = (int)key;
            if (!_denseSeen[ordinal]) { _denseSeen[ordinal] = true; _denseOrder.Add(key); }
            _dense[ordinal]++;
        }
        else
        {
            // A single lookup finds or inserts the key; a new key gets a zero slot and is appended
            // to _order, and the ref increment then makes its count 1.
            ref long count = ref CollectionsMarshal.GetValueRefOrAddDefault(_counts, key, out bool exists);
            if (!exists) _order.Add(key);
            count++;
        }
    }

    private bool EmitGroup(RowSink sink, int keyOrdinal, ElvitiaValue key, long count)
    {
        if (_compactOutput) return sink(new Row([key, ElvitiaValue.FromInt64(count)]));
        // Every input column is Undefined except the group column, and the count goes last:
        // inputWidth 3, ordinal 1, key 7, count 5 gives [Undefined, 7, Undefined, 5].
        var row = new ElvitiaValue[_inputWidth + 1];
        for (int i = 0; i < _inputWidth; i++) row[i] = ElvitiaValue.Undefined;
        if ((uint)keyOrdinal < (uint)_inputWidth) row[keyOrdinal] = key;
        row[_inputWidth] = ElvitiaValue.FromInt64(count);
        return sink(new Row(row));
    }

    public override string Describe(BoundPrinter printer) =>
        $"Count visible {_table.QualifiedName} by {_groupColumn.Name}" + (_compactOutput ? "; Project key, count" : null);
}
