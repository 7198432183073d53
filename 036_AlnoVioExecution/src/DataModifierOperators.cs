using AlnoVio.Heap;
using AlnoVio.Primitives;
using AlnoVio.Records;
using AlnoVio.Security;
using AlnoVio.Sql.Binding;
using AlnoVio.Transactions;
using AlnoVio.Values;

namespace AlnoVio.Execution;

/// <summary>
/// Evaluates constants once, builds managed row members, writes them to a heap, and maintains
/// indexes. No SQL text or per-row binding state remains involved.
/// </summary>
public sealed class InsertOperator : QueryOperator
{
    private static readonly Row Empty = Row.Empty;
    private HeapFile _heap;
    private BoundInsert _insert;
    private TableIndexes _indexes;
    private CommitLog _commitLog;
    private CheckConstraints? _checks;
    private ForeignKeys? _references;
    private readonly List<KeyValuePair<PathId, ElvitiaValue>> _members;
    private readonly IReadOnlyList<Sql.Catalog.CatalogColumn> _required;
    private List<KeyValuePair<PathId, ElvitiaValue>>[] _batchMembers = [];
    private (List<KeyValuePair<PathId, ElvitiaValue>> Members, byte[] Record)[] _batchRows = [];
    private Stack<byte[]>? _exactRecordPool;
    private int _exactRecordLength = -1;
    private RecordBuilder? _builder;
    private ElvitiaTransaction _transaction;
    private ExpressionEvaluator _evaluator;
    private AccessToken _token;
    public InsertOperator(
        HeapFile heap, BoundInsert insert, ElvitiaTransaction transaction, ExpressionEvaluator evaluator, AccessToken token,
        TableIndexes indexes, CommitLog commitLog, CheckConstraints? checks = null, ForeignKeys? references = null)
    { _heap = heap; _insert = insert; _indexes = indexes; _commitLog = commitLog; _checks = checks; _references = references;
        _members = new(_insert.Columns.Count); _required = _insert.Target.RequiredColumns;
        _transaction = transaction; _evaluator = evaluator; _token = token; }
    /// <summary>
    /// An insert fed by a query is not reusable. A VALUES list can be rebound and run again.
    /// </summary>
    public override bool Reusable => _insert.Query is null;
    public override void Rebind(in PlanBinding binding)
    { _transaction = binding.Transaction; _evaluator = binding.Evaluator; _token = binding.Token; RowsWritten = 0; ReturnedRows = null; }
    /// <summary>How many rows this insert wrote.</summary>
    public long RowsWritten { get; private set; }
    public List<Row>? ReturnedRows { get; private set; }
    public override bool Execute(RowSink sink)
    {
        ArgumentNullException.ThrowIfNull(sink); RowsWritten = 0; ReturnedRows = _insert.Returning is null ? null : new List<Row>(_insert.Rows.Count);
        // Seeding must happen before any value is evaluated, so generated identities continue
        // after the stored maximum. For example, stored 3, 7 and 5 give a maximum of 7.
        SeedIdentityCounters();
        // More than one row takes the writer lock once for the whole batch. A single row takes it
        // inside WriteOne, after its values are evaluated.
        if (_insert.Rows.Count > 1)
        {
            // Bulk values are stable settled constants. Pay shared coordination overhead once, but
            // still evaluate each row independently and use the same heap/index machinery as the
            // proven single-row path.
            using var batchLock = _indexes.ForWriting();
            return ExecuteBatch();
        }
        // With zero rows nothing is written and the operator still reports success.
        foreach (var values in _insert.Rows) WriteOne(values, Empty);
        return true;
    }
    private void CaptureReturning(List<KeyValuePair<PathId, ElvitiaValue>> members)
    {
        if (_insert.Returning is null || ReturnedRows is null) return;
        ReturnedRows.Add(RecordShape.ProjectReturning(_insert.Returning, members));
    }
    /// <summary>
    /// Seed each identity counter of the target from the largest value already stored, once per
    /// execution, before assigning values.
    /// </summary>
    private void SeedIdentityCounters()
    {
        if (_evaluator.Identities is null) return;
        for (int column = 0; column < _insert.Columns.Count; column++)
        {
            var definition = _insert.Columns[column];
            if (!definition.IsIdentity) continue;
            // This "Schema.Name.Column" key must match the key built for NoticeUsed, or seeding
            // and explicit values would track different counters.
            var id = _insert.Target.Schema + "." + _insert.Target.Name + "." + definition.Name;
            long? maximum = TryMaxIdentity(definition);
            _evaluator.Identities.EnsureSeeded(id, definition.IdentitySeed, definition.IdentityIncrement, maximum);
        }
    }
    private long? TryMaxIdentity(Sql.Catalog.CatalogColumn column)
    {
        // The scan reads the whole heap under the transaction's snapshot. Missing, null and
        // non-Int64 values are skipped, and an empty table yields null.
        long? max = null; var path = column.Path; var schema = _heap.Schema;
        var snapshot = _transaction.Snapshot;
        _heap.Scan(ref _token, ref snapshot, _commitLog, (_, record) =>
        {
            if (!RecordAccessor.TryGetValue(record, schema, path, out var existing) || existing.IsNullLike) return true;
            if (existing.TypeCode == ElvitiaTypeCode.Int64)
            {
                var value = existing.AsInt64; max = max.HasValue ? Math.Max(max.Value, value) : value;
            }
            return true;
        });
        return max;
    }
    private bool ExecuteBatch()
    {
        int count = _insert.Rows.Count; _builder ??= new RecordBuilder(_heap.Schema);
        if (_batchMembers.Length < count)
        {
            var grown = new List<KeyValuePair<PathId, ElvitiaValue>>[count];
            // Member lists from earlier executions are carried over and reused, not reallocated.
            Array.Copy(_batchMembers, grown, _batchMembers.Length);
            _batchMembers = grown;
        }
        var rows = _batchRows;
        // The array only grows, so after a larger earlier batch it can be longer than count.
        // BatchRowSlice exposes just the first count entries.
        if (rows.Length < count) rows = _batchRows = new (List<KeyValuePair<PathId, ElvitiaValue>>, byte[])[count];
        int columnCount = _insert.Columns.Count;
        var required = _required;
        var qualifiedName = _insert.Target.QualifiedName;
        for (int rowIndex = 0; rowIndex < count; rowIndex++)
        {
            // Each row keeps its own list because every row's members must stay intact until the
            // batch insert and the RETURNING projection have run.
            var members = _batchMembers[rowIndex] ??= new List<KeyValuePair<PathId, ElvitiaValue>>(columnCount);
            members.Clear();
            var values = _insert.Rows[rowIndex];
            // Values beyond the column list are ignored. Columns with no value stay unset and are
            // rejected by ValidateRequired only if required.
            for (int assignment = 0; assignment < values.Count && assignment < _insert.Columns.Count; assignment++)
            {
                var column = _insert.Columns[assignment];
                var assigned = _evaluator.Evaluate(values[assignment], Empty);
                // Only an explicit Int64 value is reported to the counter, so values generated
                // later do not repeat one the caller supplied.
                if (column.IsIdentity && values[assignment] is not BoundIdentity && assigned.TypeCode == ElvitiaTypeCode.Int64
                    && _evaluator.Identities is { } counter)
                {
                    var id = _insert.Target.Schema + "." + _insert.Target.Name + "." + column.Name;
                    counter.NoticeUsed(id, assigned.AsInt64, column.IdentitySeed, column.IdentityIncrement);
                }
                Assign(members, column, assigned);
            }
            RecordShape.ValidateRequired(required, members, qualifiedName);
            _checks?.Enforce(_insert.Target, members, _evaluator);
            _references?.EnforceChild(_insert.Target, members, _transaction);
            // The pooled array may be longer than the record. The record is copied into an
            // exact-length buffer so it can outlive the rent, and the rent goes back in the
            // finally block even if the copy throws.
            var assignedRecord = RecordShape.BuildPooled(members, _transaction, _heap, _builder);
            try
            {
                var exactRecord = RentExactRecord(assignedRecord.Count);
                assignedRecord.AsSpan().CopyTo(exactRecord);
                rows[rowIndex] = (members, exactRecord);
            }
            finally { if (assignedRecord.Array is not null) System.Buffers.ArrayPool<byte>.Shared.Return(assignedRecord.Array); }
        }
        // Use the same visibility, uniqueness, heap, and commit-log machinery as the single-row path.
        // Constants are already evaluated; no SQL text or syntax state is present in these rows.
        _indexes.EnsureUniqueAndInsertBatch(in _token, _heap, _transaction, _commitLog, new BatchRowSlice(rows, count), false, false);
        // Record buffers go back to the pool only after the batch insert has consumed them.
        // Returning them earlier would let the next row overwrite a record before it is written.
        for (int rowIndex = 0; rowIndex < count; rowIndex++)
        {
            CaptureReturning(rows[rowIndex].Members);
            ReturnExactRecord(rows[rowIndex].Record);
        }
        // The count is set only after the whole batch succeeded. If any row fails a check or
        // index, RowsWritten stays 0.
        RowsWritten = count;
        return true;
    }

    private byte[] RentExactRecord(int length)
    {
        // The pool holds buffers of a single length only. A new length drops every pooled buffer
        // and starts over, so a popped buffer always has exactly the requested length.
        if (_exactRecordLength != length)
        {
            _exactRecordPool = [];
            _exactRecordLength = length;
        }
        else if (_exactRecordPool is { Count: > 0 }) return _exactRecordPool.Pop();
        return new byte[length];
    }

    private void ReturnExactRecord(byte[] buffer)
    {
        // Buffers rented before the pooled length changed are not kept. At most 512 are held, and
        // anything beyond that is left to the collector.
        if (buffer.Length != _exactRecordLength) return;
        _exactRecordPool ??= [];
        if (_exactRecordPool.Count < 512) _exactRecordPool.Push(buffer);
    }

    private sealed class BatchRowSlice(
        (List<KeyValuePair<PathId, ElvitiaValue>> Members, byte[] Record)[] rows,
        int count) : IReadOnlyList<(List<KeyValuePair<PathId, ElvitiaValue>> Members, byte[] Record)>
    {
        public (List<KeyValuePair<PathId, ElvitiaValue>> Members, byte[] Record) this[int index]
            => rows[index];
        public int Count => count;
        public IEnumerator<(List<KeyValuePair<PathId, ElvitiaValue>> Members, byte[] Record)> GetEnumerator()
        { for (int index = 0; index < count; index++) yield return rows[index]; }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
    /// <summary>
    /// Write one row whose values are already projected/constant. This is an internal heap/index
    /// boundary rather than an SQL execution path: no text, syntax tree, or query context is used.
    /// </summary>
    public void WriteFrom(Row row)
    { ArgumentNullException.ThrowIfNull(row); using var writeLock = _indexes.ForWriting(); WriteFromUnlocked(row); }
    /// <summary>Write already projected internal rows under one writer critical section.</summary>
    public void WriteMany(IReadOnlyList<Row> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // Using ??= keeps rows from earlier WriteMany or WriteFrom calls. Both ReturnedRows and
        // RowsWritten accumulate until Execute or Rebind resets them.
        ReturnedRows ??= _insert.Returning is null ? null : new List<Row>(rows.Count);
        SeedIdentityCounters();
        using var writeLock=_indexes.ForWriting();
        for(int i=0;i<rows.Count;i++) WriteFromUnlocked(rows[i]);
    }
    /// <summary>
    /// The caller must already hold the writer lock from _indexes.ForWriting().
    /// </summary>
    private void WriteFromUnlocked(Row row)
    {
        var members = _members; members.Clear();
        // `row` aligns with `_insert.Columns` positionally.
        for (int index = 0; index < _insert.Columns.Count && index < row.Length; index++)
            Assign(members, _insert.Columns[index], row[index]);
        // The default and identity values the binder added follow the row's own columns.
        var defaults = _insert.Query is not null && _insert.Rows.Count == 1 ? _insert.Rows[0] : [];
        for (int index = 0; index < defaults.Count; index++)
            Assign(members, _insert.Columns[_insert.Columns.Count - defaults.Count + index], _evaluator.Evaluate(defaults[index], Empty));
        WriteUnlocked(members);
        CaptureReturning(members);
        RowsWritten++;
    }

    private void WriteOne(IReadOnlyList<BoundExpression> values, Row context)
    {
        var members = _members;
        members.Clear();
        for (int index = 0; index < values.Count && index < _insert.Columns.Count; index++)
        {
            var column = _insert.Columns[index];
            var value = _evaluator.Evaluate(values[index], context);
            // Remember only an explicit value. Ordinary implicit inserts use the incrementally
            // updated counter.
            if (column.IsIdentity && values[index] is not BoundIdentity && value.TypeCode == ElvitiaTypeCode.Int64
                && _evaluator.Identities is { } counter)
            {
                var id = _insert.Target.Schema + "." + _insert.Target.Name + "." + column.Name;
                counter.NoticeUsed(id, value.AsInt64, column.IdentitySeed, column.IdentityIncrement);
            }
            Assign(members, column, value);
        }
        using var writeLock = _indexes.ForWriting();
        WriteUnlocked(members);
        CaptureReturning(members);
        RowsWritten++;
    }
    private void WriteUnlocked(List<KeyValuePair<PathId, ElvitiaValue>> members)
    {
        RecordShape.ValidateRequired(_required, members, _insert.Target.QualifiedName);
        _checks?.Enforce(_insert.Target, members, _evaluator);
        _references?.EnforceChild(_insert.Target, members, _transaction);   // a child row must point at an existing parent
        _builder ??= new RecordBuilder(_heap.Schema);
        // Build the full-width record into a pooled buffer; Insert copies it into the page, so the
        // rent can be returned straight away.
        var assignedRecord = RecordShape.BuildPooled(members, _transaction, _heap, _builder);
        try
        {
            _indexes.EnsureUniqueAndInsert(in _token, _heap, _transaction, _commitLog, members,
                assignedRecord.AsSpan());
        }
        finally
        {
            if (assignedRecord.Array is not null) System.Buffers.ArrayPool<byte>.Shared.Return(assignedRecord.Array);
        }
    }
    public override string Describe(BoundPrinter printer) => $"Insert into {_insert.Target.QualifiedName}";
    private void Assign(List<KeyValuePair<PathId, ElvitiaValue>> members, Sql.Catalog.CatalogColumn column, ElvitiaValue value)
    {
        // A plain column stores the value as-is; a document column takes an object and spreads its
        // pairs over its paths — so one column can carry a whole sub-tree rather than one leaf.
        if (!ReferenceEquals(column, _insert.Target.DocumentColumn))
        {
            RecordShape.Add(members, column.Path, value);
            return;
        }
        // A null document value contributes no paths at all.
        if (value.IsNullLike) return;
        if (value.TypeCode != ElvitiaTypeCode.Object)
            throw new ElvitiaQueryException(
                $"a document column takes an object, and this is {value.TypeCode}; parsing JSON text is " +
                "not implemented yet");
        foreach (var entry in value.AsObject) RecordShape.Set(members, entry.Key, entry.Value);
    }
}

/// <summary>
/// Apply the assignments to a stored row, and write the record back.
/// </summary>
public sealed class UpdateOperator : QueryOperator
{
    private HeapFile _heap;
    private BoundUpdate _update;
    private QueryOperator _rows;
    private TableIndexes _indexes;
    private CommitLog _commitLog;
    private CheckConstraints? _checks;
    private ForeignKeys? _references;
    private ElvitiaTransaction _transaction;
    private ExpressionEvaluator _evaluator;
    private AccessToken _token;
    private readonly QueryOperator[] _inputs;
    public UpdateOperator(
        HeapFile heap, BoundUpdate update, ElvitiaTransaction transaction, ExpressionEvaluator evaluator,
        QueryOperator rows, AccessToken token, TableIndexes indexes, CommitLog commitLog, CheckConstraints? checks = null, ForeignKeys? references = null)
    { _heap = heap; _update = update; _rows = rows; _indexes = indexes; _commitLog = commitLog; _checks = checks; _references = references;
        _transaction = transaction; _evaluator = evaluator; _token = token; _inputs = [_rows]; }
    public long RowsWritten { get; private set; }
    public List<Row>? ReturnedRows { get; private set; }   // Update ... OUTPUT ... — the post-image of each changed row.
    public override bool Reusable => true;
    public override void Rebind(in PlanBinding binding)
    { _transaction = binding.Transaction; _evaluator = binding.Evaluator; _token = binding.Token; RowsWritten = 0; ReturnedRows = null; }

    public override bool Execute(RowSink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        // Returned rows start fresh on every execution, and stay null when there is no OUTPUT
        // clause.
        RowsWritten = 0; ReturnedRows = _update.Returning is null ? null : new List<Row>();
        // Materialise the input's rows first, so reading ahead of the writes keeps the set stable.
        var pending = new List<(Rid Rid, byte[] Record, List<KeyValuePair<PathId, ElvitiaValue>> Members)>();
        // All updates are computed and validated while reading, and written only afterwards. A
        // row failing against stored data therefore throws before any heap or index change; a
        // unique clash between the updated rows themselves is found while writing.
        _rows.Execute(row =>
        {
            // No new snapshot: the input already scanned the query's slice, and the rids here were
            // discovered under it.
            var members = RecordShape.Existing(_update.Target, row, offset: 0);
            foreach (var assignment in _update.Assignments)
                RecordShape.Set(members, assignment.Path, _evaluator.Evaluate(assignment.Value, row));
            RecordShape.Validate(_update.Target, members);
            // Check the NEW value against the constraints before writing anything.
            _checks?.Enforce(_update.Target, members, _evaluator);
            // Check the new values against every index before writing anything, excluding this row's own
            // entry — so re-setting a column to itself is not a violation. A violation throws, leaving the
            // heap and the indexes untouched: the statement fails as a whole.
            _indexes.EnsureUnique(in _token, _heap, _transaction, _commitLog, members, row.Rid);
            byte[]? oldBytes = null;
            var snapshot = _transaction.Snapshot;
            // Parent-side references are checked only when the old version is still visible.
            // Otherwise only the child side is checked, and the record is built with no old bytes.
            if (_heap.TryReadVisible(ref _token, row.Rid, ref snapshot, _commitLog, out var oldRow))
            {
                oldBytes = oldRow;
                _references?.EnforceChild(_update.Target, members, _transaction);
                _references?.EnforceParent(_update.Target, oldRow, _transaction, row.Rid, members);
            }
            else _references?.EnforceChild(_update.Target, members, _transaction);
            var record = RecordShape.Build(
                members, _transaction, _heap, previousRecord: oldBytes ?? []);
            // Memory is reserved for each materialised row before it is held in the pending list.
            Budget?.Reserve(record.Length + 24);
            pending.Add((row.Rid, record, members));
            return true;
        });
        var written = new HashSet<Rid>();
        foreach (var (rid, record, members) in pending)
        {
            // A row the input yields twice (a join matching it twice) is written once; the later
            // copy would be superseded anyway.
            if (!written.Add(rid)) continue;
            // Earlier rows of this statement are already indexed, so this also catches a value
            // repeated across the updated rows.
            _indexes.EnsureUnique(in _token, _heap, _transaction, _commitLog, members, rid);
            // Copy-on-write update: emits a NEW copy under this transaction; the committed original
            // stays visible to other readers via version selection.
            var newRid = _heap.Update(ref _token, _transaction, rid, record);
            // A superseded or removed row adds no index entry, is not returned and is not counted.
            if (newRid == Rid.None) continue; // superseded or already removed — nothing changed
            // Index entries point at the new version's rid, stamped with this transaction's write
            // id.
            _indexes.Add(members, newRid, _transaction.WriteXid);
            if (_update.Returning is not null && ReturnedRows is not null)
                ReturnedRows.Add(RecordShape.ProjectReturning(_update.Returning, members));
            RowsWritten++;
        }
        return true;
    }

    public override string Describe(BoundPrinter printer) => $"Update {_update.Target.QualifiedName} set {string.Join(", ", _update.Assignments.Select(a => a.Name))}";
    public override IReadOnlyList<QueryOperator> Inputs => _inputs;
}
