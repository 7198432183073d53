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

/// <summary>Seeks a path index for the rows whose document member at one path equals a value, and reads each candidate
/// through the heap's visibility check against the transaction's snapshot and the commit log.</summary>
public sealed class PathSeekOperator : QueryOperator
{
    public PathSeekOperator(HeapFile heap, CatalogTable table, LsmPathIndex index, ObjectId objectId, PathDictionary paths, PathId path, ElvitiaValue value, BoundExpression valueExpression,
        ExpressionEvaluator evaluator, ElvitiaTransaction transaction, CommitLog commitLog, AccessToken token, bool materialiseDocument = true,
        bool[]? columnMask = null, int[]? projectionSlots = null)
    {
        _heap = heap;
        _table = table;
        _index = index;
        _objectId = objectId;
        _paths = paths;
        _path = path;
        _value = value;
        _valueExpression = valueExpression;
        _commitLog = commitLog;
        _materialiseDocument = materialiseDocument;
        _columnMask = columnMask;
        _projectionSlots = projectionSlots;
        _transaction = transaction;
        _token = token;
        _evaluator = evaluator;
    }
    private HeapFile _heap;
    private CatalogTable _table;
    private LsmPathIndex _index;
    private ObjectId _objectId;
    private PathDictionary _paths;
    private PathId _path;
    private ElvitiaValue _value;
    private BoundExpression _valueExpression;
    private CommitLog _commitLog;
    private bool _materialiseDocument;
    private bool[]? _columnMask;
    private int[]? _projectionSlots;
    private ElvitiaTransaction _transaction;
    private AccessToken _token;
    private ExpressionEvaluator _evaluator;

    /// <summary>
    /// A public field rather than a property, so the row builders can add to it through a ref
    /// argument.
    /// </summary>
    public long MembersRead;

    public override bool Reusable => true;

    /// <summary>Rebinds the transaction, token and evaluator for a new execution and resets the counters.</summary>
    public override void Rebind(in PlanBinding binding)
    {
        _transaction = binding.Transaction;
        _token = binding.Token;
        _evaluator = binding.Evaluator;
        // Counters start again from zero on every rebind. They describe the executions since the
        // last bind, not the operator's lifetime.
        CandidatesConsidered = 0;
        RowsRead = 0;
        MembersRead = 0;
        Executions = 0;
    }
    /// <summary>The projection slots (null when the operator emits every stored member).</summary>
    public bool Projects => _projectionSlots != null;
    public int[]? ProjectionSlots => _projectionSlots;

    /// <summary>A copy of this operator that emits only the given slots.</summary>
    public PathSeekOperator WithProjection(int[] slots)
    {
        ArgumentNullException.ThrowIfNull(slots);
        // The copy shares the heap, index, transaction and evaluator. Its counters start at zero.
        return new PathSeekOperator(_heap, _table, _index, _objectId, _paths, _path, _value, _valueExpression, _evaluator, _transaction, _commitLog, _token, _materialiseDocument, _columnMask, slots);
    }

    public long CandidatesConsidered { get; private set; }
    public long RowsRead { get; private set; }
    public long Executions { get; private set; }

    /// <summary>Evaluates the value expression once per execution, then visits every candidate the index finds for it;
    /// a null-like value matches nothing.</summary>
    public override bool Execute(RowSink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        Executions++;
        var table = _table;
        var columns = table.Columns;
        var schema = _heap.Schema;
        // Evaluated against an empty row, once per execution. A rebound evaluator can therefore
        // give a different search value on each run.
        var argument = _evaluator.Evaluate(_valueExpression, Row.Empty);
        if (argument.IsNullLike) return true; // `path = null` matches nothing, as everywhere
        foreach (var rid in _index.Find(_objectId, _path, argument))
        {
            // Checked before every candidate, so a long index scan can be cancelled between rows.
            _transaction.Interrupt.ThrowIfRequested();
            CandidatesConsidered++;
            // The visit callback cannot return from Execute itself. It sets this flag, and the
            // flag is acted on only when the visit reports a visible row.
            var stop = false;
            // A fresh copy of the snapshot for each candidate, since the visibility check takes it
            // by ref.
            var snapshot = _transaction.Snapshot;
            if (_heap.TryVisitVisible(ref _token, rid, ref snapshot, _commitLog, record =>
            {
                ElvitiaValue[] values;
                var mask = _projectionSlots;
                // Projection slots take precedence. When slots are set, the column mask is not
                // used.
                if (mask != null)
                    values = SeekRow.BuildProjected(mask, record, schema, table, _heap, _materialiseDocument, ref MembersRead);
                else
                    values = SeekRow.Build(record, schema, table, _heap, _materialiseDocument, _columnMask, ref MembersRead);
                // Counts only rows that passed the visibility check. CandidatesConsidered also
                // counts index hits that turned out invisible.
                RowsRead++;
                if (!sink(new Row(values) { Rid = rid })) stop = true;
            }))
                if (stop) return false;
        }
        return true;
    }

    public override string Describe(BoundPrinter printer)
    {
        // Prints the value given at construction, not the one the value expression yields at
        // execution.
        var text = $"Path seek {_table.QualifiedName} on ({Name()} = {_value})";
        if (_projectionSlots != null) text += $"; Project slots [{string.Join(", ", _projectionSlots)}]";
        return text;
    }

    private string Name()
    {
        // Falls back to the numeric id when the dictionary holds no text for the path.
        return _paths.TryGetPath(_path, out var text) ? text : $"path {_path.Value}";
    }
}
