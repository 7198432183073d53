using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using AlnoVio.Heap;
using AlnoVio.Indexing;
using AlnoVio.Primitives;
using AlnoVio.Records;
using AlnoVio.Security;
using AlnoVio.Sql.Ast;
using AlnoVio.Sql.Binding;
using AlnoVio.Sql.Catalog;
using AlnoVio.Sql.Syntax;
using AlnoVio.Sql.Types;
using AlnoVio.Transactions;
using AlnoVio.Values;

namespace AlnoVio.Execution;

/// <summary>
/// Runs a whole SQL command inside a transaction. This is where parsing, binding, and the plan become work
/// done against the heap and the catalog.
/// </summary>
public sealed partial class QueryEngine
{
    private readonly SqlCatalog _catalog;
    private readonly TransactionManager _transactions;
    private readonly Func<CatalogTable, HeapFile> _heaps;
    private readonly global::AlnoVio.Execution.Optimization.QueryOptimizer _optimizer;
    private List<Row>? _recursiveWorkingTable;

    /// <summary>
    /// The memory budget of the statements running on this thread, created on first use.
    /// </summary>
    [ThreadStatic]
    private static MemoryBudget? _threadBudget;

    /// <summary>
    /// The most plan shapes a session keeps. A cache that never shrinks is a leak, so a dynamic application that
    /// sends each query as its own unique text pays a parse and a bind for every one. The whole cache clears at
    /// this count rather than keeping an order of use: a shape the application still sends is back within one
    /// query.
    /// </summary>
    public const int PlanCacheLimit = 256;

    /// <summary>
    /// The values of the statement shape in use, if any. Cleared while a prepared statement runs.
    /// </summary>
    [ThreadStatic]
    private static IReadOnlyList<ElvitiaValue>? _shapeValues;

    /// <summary>
    /// Counters for the plan cache, the physical-plan pool, and the optimizer.
    /// </summary>
    private long _planCacheHits;
    /// <summary>
    /// Counters are bumped with Interlocked and read with Interlocked.Read, so a 64-bit read is
    /// never torn.
    /// </summary>
    private long _planCacheMisses;
    private long _physicalPlanRents;
    private long _physicalPlanBuilds;
    private long _optimizerRuns;

    /// <summary>
    /// Buffered-returning statements discard their rows rather than materializing them when a caller will not
    /// read them. Insert, update, and delete return a count.
    /// </summary>
    [ThreadStatic]
    private static bool _drainRows;

    /// <summary>
    /// A scalar request lets the engine stream the answer straight into one slot rather than materializing a
    /// one-cell result.
    /// </summary>
    [ThreadStatic]
    private static bool _scalarMode;
    /// <summary>
    /// Set when the streaming path has already written the answer into the scalar slot.
    /// </summary>
    [ThreadStatic]
    private static bool _scalarHandled;
    [ThreadStatic]
    private static ElvitiaValue? _scalarValue;

    [ThreadStatic]
    private static IReadOnlyDictionary<string, ElvitiaValue>? _scopedParameters;

    /// <summary>The principal statements run as when the call names none.</summary>
    public string Principal { get; set; } = "dbo";

    public CheckConstraints Checks { get; } = new CheckConstraints();

    public ColumnDefaults Defaults { get; } = new ColumnDefaults();

    public IdentityAllocator Identities { get; } = new IdentityAllocator();

    public Dictionary<string, ElvitiaValue> Parameters { get; } = new(StringComparer.OrdinalIgnoreCase);

    public bool Optimize { get; set; } = true;

    public bool Vectorize { get; set; } = true;

    public QueryEngine(SqlCatalog catalog, TransactionManager transactions, Func<CatalogTable, HeapFile> heaps)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(transactions);
        ArgumentNullException.ThrowIfNull(heaps);
        _catalog = catalog;
        _transactions = transactions;
        _heaps = heaps;
        _optimizer = new global::AlnoVio.Execution.Optimization.QueryOptimizer(catalog.Paths);
    }

    /// <summary>The database's hook for resolving a table's indexes. Null in an engine without one wired.</summary>
    public Func<CatalogTable, TableIndexes>? Indexes { get; set; }

    /// <summary>
    /// Without a wired hook, a table falls back to TableIndexes.None.
    /// </summary>
    private TableIndexes IndexesOf(CatalogTable table) => Indexes?.Invoke(table) ?? TableIndexes.None(table);

    /// <summary>The server's hook for who may run what. Null keeps gating off.</summary>
    public global::AlnoVio.Sql.Catalog.IAuthorizer? Authorizer { get; set; }

    /// <summary>
    /// Writes whole rows through the heap's batched insert and each maintained index's batched entry
    /// insert, without going through SQL text: no parse or bind. Used by bulk load, where bypassing SQL is
    /// explicit.
    /// <para/>
    /// Each column name maps to a row slot by the path pinned for it (see <see cref="CatalogColumn.Path"/>);
    /// every row then binds from that slot, so no <c>columnName -&gt; slot</c> lookup survives in the per-row loop.
    /// </summary>
    /// <param name="tableName">The table to insert into. Must resolve to a <see cref="CatalogTable"/>.</param>
    /// <param name="columnNames">Column name per row-value slot, in slot order.</param>
    /// <param name="rows">One value array per row, in the same slot order as <paramref name="columnNames"/>.</param>
    /// <param name="transaction">A writable transaction; bulk load is DML, not a snapshot scan.</param>
    /// <param name="assumeUniqueKeys">The loader guarantees every primary/unique key value is unique over this
    /// batch and the table's existing rows.</param>
    /// <param name="deferIndexes">Write the heap rows and stage every maintained index's entries, but file
    /// none of them yet. The caller finishes the deferred indexes once for the whole bulk, after its last
    /// batch.</param>
    public long BulkInsert(
        string tableName,
        IReadOnlyList<string> columnNames,
        IReadOnlyList<ElvitiaValue[]> rows,
        ElvitiaTransaction transaction,
        bool assumeUniqueKeys = false,
        bool pageImageBulk = false,
        bool deferIndexes = false)
    {
        ArgumentException.ThrowIfNullOrEmpty(tableName);
        ArgumentNullException.ThrowIfNull(columnNames);
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(transaction);
        if (transaction.IsReadOnly)
            throw new ElvitiaQueryException("cannot bulk-insert in a read-only transaction");

        // The whole table name is one name part; it is not split into schema and table.
        if (!_catalog.TryResolve(new ObjectName(default, [new NamePart(tableName, IsDelimited: false)]), out CatalogObject? obj)
            || obj is not CatalogTable table)
            throw new ElvitiaQueryException($"table '{tableName}' was not found");

        if (columnNames.Count == 0)
            throw new ElvitiaQueryException("bulk insert requires at least one column");

        RecordSchema tableSchema = _heaps(table).Schema;
        PathId[] pathIds = new PathId[columnNames.Count];
        int[] slotOf = new int[columnNames.Count];
        for (int c = 0; c < columnNames.Count; c++)
        {
            CatalogColumn? column = table.Columns.FirstOrDefault(col =>
                col.Name.Equals(columnNames[c], StringComparison.OrdinalIgnoreCase));
            if (column is null)
                throw new ElvitiaQueryException($"column '{columnNames[c]}' was not found on '{table.QualifiedName}'");
            pathIds[c] = column.Path;
            // A column without a pinned slot cannot be encoded, so the load fails here, before any
            // row is built.
            if (!tableSchema.TryGetSlot(column.Path, out slotOf[c]))
                throw new ElvitiaQueryException($"column '{columnNames[c]}' is not pinned on '{table.QualifiedName}'");
        }

        HeapFile heap = _heaps(table);
        TableIndexes indexes = IndexesOf(table);
        var unique = indexes.Maintained;

        // The whole batch encodes in one loop, and the heap takes every encoded row at once; the indexes take
        // the whole batch the same way.
        AccessToken access = AccessToken.Grant([], [table.Id]);
        var encodeRecord = new RecordBuilder(tableSchema);
        // Each maintained index's key and covering path slots, once per load rather than once per row: the
        // same slots every row.
        var uniqueSlots = new int[unique.Count][];
        var coveringSlots = new int[unique.Count][];
        for (int u = 0; u < unique.Count; u++)
        {
            PathIndex index = unique[u].Index;
            uniqueSlots[u] = new int[index.Paths.Count];
            for (int i = 0; i < index.Paths.Count; i++)
                uniqueSlots[u][i] = IndexOfPath(pathIds, index.Paths[i]);
            IReadOnlyList<PathId> covering = index.CoveringPaths;
            if (covering is { Count: > 0 })
            {
                coveringSlots[u] = new int[covering.Count];
                for (int i = 0; i < covering.Count; i++)
                    coveringSlots[u][i] = IndexOfPath(pathIds, covering[i]);
            }
            else
            {
                // An empty array marks an index with no covering paths. For such an index the
                // coverings slot stays null, not an empty per-row array.
                coveringSlots[u] = [];
            }
        }

        int n = rows.Count;
        byte[][] encodedRows = new byte[n][];
        // Without the loader's promise each row's members are kept, to check its keys before anything is written.
        var members = assumeUniqueKeys ? null : new List<KeyValuePair<PathId, ElvitiaValue>>[n];
        // Indexed as [index][row]: each maintained index gets one key array per row, in row order,
        // matching encodedRows.
        var keys = new ElvitiaValue[unique.Count][][];
        var coverings = new ElvitiaValue[unique.Count][][];
        for (int u = 0; u < unique.Count; u++)
        {
            keys[u] = new ElvitiaValue[n][];
            if (coveringSlots[u].Length > 0)
                coverings[u] = new ElvitiaValue[n][];
        }

        for (int r = 0; r < n; r++)
        {
            var row = rows[r];
            // A short row throws before anything reaches the heap's batch insert, because every
            // row is encoded first. Values past the named columns are ignored.
            if (row.Length < pathIds.Length)
                throw new ElvitiaQueryException($"row {r} has {row.Length} value(s); expected {pathIds.Length}");

            var slots = new List<KeyValuePair<PathId, ElvitiaValue>>(pathIds.Length);
            for (int c = 0; c < pathIds.Length; c++)
                slots.Add(new KeyValuePair<PathId, ElvitiaValue>(pathIds[c], row[c]));

            encodedRows[r] = RecordShape.Build(slots, transaction, heap, encodeRecord);
            if (members is not null)
                members[r] = slots;
            for (int u = 0; u < unique.Count; u++)
            {
                int[] slotsFor = uniqueSlots[u];
                var key = new ElvitiaValue[slotsFor.Length];
                for (int i = 0; i < slotsFor.Length; i++)
                    key[i] = slotsFor[i] >= 0 ? row[slotsFor[i]] : ElvitiaValue.Undefined;
                keys[u][r] = key;

                int[] coverSlots = coveringSlots[u];
                if (coverSlots.Length > 0)
                {
                    var coveringValues = new ElvitiaValue[coverSlots.Length];
                    for (int i = 0; i < coverSlots.Length; i++)
                        coveringValues[i] = coverSlots[i] >= 0 ? row[coverSlots[i]] : ElvitiaValue.Undefined;
                    coverings[u][r] = coveringValues;
                }
            }
        }

        // Under the table's writer scope.
        using (indexes.ForWriting())
        {
            // Every unique key is checked against the table's rows and the rows before it in this
            // batch, unless the loader vouches for them.
            var seen = new HashSet<string>();
            for (int r = 0; members is not null && r < n; r++)
            {
                indexes.EnsureUnique(access, heap, transaction, _transactions.CommitLog, members[r]);
                for (int u = 0; u < unique.Count; u++)
                    if (unique[u].Index.IsUnique && !keys[u][r].Any(part => part.IsUndefined)
                        && !seen.Add(u + ":" + Convert.ToHexString(KeyEncoder.EncodeComposite(keys[u][r], unique[u].Index.Directions))))
                        throw new ElvitiaQueryException($"duplicate key on unique index '{unique[u].Definition.Name}' within the same bulk load");
            }

            Rid[] headRids = indexes.InsertEncodedBatch(
                access, heap, transaction, encodedRows, keys, coverings, pageImageBulk: pageImageBulk,
                deferIndexes: true);
            // With deferIndexes set, heap rows are written and entries staged, but nothing is
            // filed into the indexes. The caller must finish them once after its last batch.
            if (!deferIndexes)
                indexes.FileEncodedIndexes(headRids, transaction, keys, coverings, pageImageBulk: pageImageBulk);
        }
        // The count returned is the number of rows supplied. With an empty list it is zero, and
        // the batch calls still run with empty arrays.
        return n;

        static int IndexOfPath(PathId[] paths, PathId path)
        {
            for (int i = 0; i < paths.Length; i++)
                if (paths[i] == path)
                    return i;
            return -1;
        }
    }

    /// <summary>
    /// Resolves the catalog as a transaction reads it, or <see langword="null"/> when there is none to read.
    /// The database supplies it for a statement that travels in time.
    /// </summary>
    public Func<ElvitiaTransaction, SqlCatalog?>? CatalogAsOf { get; set; }

    /// <summary>
    /// Receives the instant a travel-bearing statement is about to answer at. The database supplies it.
    /// </summary>
    public Action<DateTimeOffset>? DemandReachable { get; set; }

    /// <summary>
    /// The database's picture of a table's contents, for costing cardinality. Null until the database wires
    /// its statistics.
    /// </summary>
    public Func<CatalogTable, global::AlnoVio.Execution.Optimization.TableStatistics?>? Statistics { get; set; }

    /// <summary>
    /// The foreign keys referential actions consult. Null when none are wired.
    /// </summary>
    public ForeignKeys? References { get; set; }

    /// <summary>
    /// Receives the finished physical plan of each query execution. Null when nobody asked for plans.
    /// </summary>
    public Action<ExecutedPlan>? PlanObserver { get; set; }

    /// <summary>
    /// The most working memory one statement may materialize, in bytes, or zero for no limit.
    /// </summary>
    public long MemoryLimit { get; set; }

    /// <summary>
    /// The high-water mark of the last statement's materialized memory.
    /// </summary>
    public long LastQueryMemory { get; private set; }

    /// <summary>
    /// Created once per thread and reused by every later statement on that thread.
    /// </summary>
    private static MemoryBudget ThreadBudget => _threadBudget ??= new MemoryBudget();

    /// <summary>
    /// The main plan and every subquery share one budget and one interruption source, so subquery
    /// memory counts against the same statement limit.
    /// </summary>
    private static void Arm(QueryOperator plan, ExpressionEvaluator? evaluator, ElvitiaTransaction transaction, MemoryBudget budget)
    {
        plan.UseExecution(budget, transaction.Interrupt);
        if (evaluator is not null && evaluator.Subqueries.Count > 0)
            foreach (var sub in evaluator.Subqueries.Values)
                sub.UseExecution(budget, transaction.Interrupt);
    }

    /// <summary>Runs one statement in its own read transaction and reports the memory it materialized.</summary>
    public long RunWithBudget(string sql)
    {
        ArgumentNullException.ThrowIfNull(sql);
        using ElvitiaTransaction tx = _transactions.BeginTransaction(ElvitiaIsolationLevel.Snapshot, readOnly: true);
        Execute(sql, tx);
        return LastQueryMemory;
    }

    /// <summary>Plan-cache hits since the engine was created.</summary>
    public long PlanCacheHits => Interlocked.Read(ref _planCacheHits);
    /// <summary>Plan-cache misses since the engine was created.</summary>
    public long PlanCacheMisses => Interlocked.Read(ref _planCacheMisses);
    /// <summary>Optimizer runs (plan-cache misses that bound).</summary>
    public long OptimizerRuns => Interlocked.Read(ref _optimizerRuns);
    /// <summary>Physical-plan reuses across transactions.</summary>
    public long PhysicalPlanRents => Interlocked.Read(ref _physicalPlanRents);
    /// <summary>Physical plans built.</summary>
    public long PhysicalPlanBuilds => Interlocked.Read(ref _physicalPlanBuilds);
    /// <summary>Cached plan shapes right now.</summary>
    public int PlanCacheCount { get { using var _ = _planGate.EnterScope(); return _plans.Count; } }

    /// <summary>
    /// Per-engine memo of parsed, bound, and optimized statements, keyed by a statement's shape key (or its
    /// text) plus its declared-type signature. Each entry remembers the catalog schema version it was bound
    /// at and is discarded once that version is no longer current. Guarded by <see cref="_planGate"/>.
    /// </summary>
    private readonly Lock _planGate = new();
    /// <summary>
    /// Ordinal keys make the cache case-sensitive: the same statement sent in different letter case
    /// occupies two entries.
    /// </summary>
    private readonly Dictionary<string, CachedPlan> _plans = new(StringComparer.Ordinal);

    /// <summary>The front door's plan lookup: the parsed tree, the bind, and whether the statement is an EXPLAIN.
    /// On a hit this is a single dictionary read, skipping the parser and everything downstream.</summary>
    private (Statement Statement, BoundStatement Unoptimized, BoundStatement Optimized, bool Explaining) Plan(string sql, StatementShape? shape)
    {
        // The key is the shape key when there is one, else the raw text, plus the declared-type
        // signature when any types are declared. Declaring the same names in a different order
        // gives the same suffix, so the same entry is hit; the same text with no declared types
        // keeps the bare key.
        string key = _declaredTypes is { Count: > 0 } ? (shape?.Key ?? sql) + SignatureOf(_declaredTypes) : shape?.Key ?? sql;
        lock (_planGate)
        {
            if (_plans.TryGetValue(key, out CachedPlan cached))
            {
                if (cached.SchemaVersion == _catalog.SchemaVersion)
                {
                    Interlocked.Increment(ref _planCacheHits);
                    return (cached.Statement, cached.Bound, cached.Optimized, cached.Explaining);
                }

                // An entry bound at an older schema version is dropped here, and the call falls
                // through to a fresh parse and bind under the current catalog.
                _plans.Remove(key);
            }
        }

        // The miss is counted and the parse, bind and optimize run outside the lock. Two threads
        // missing the same key both do the work, and the later write at the insert below replaces
        // the earlier one.
        Interlocked.Increment(ref _planCacheMisses);

        // With a shape, its text is what gets parsed and bound, not the raw sql; the shape's
        // values are typed separately by TypesOf.
        string text = shape?.Text ?? sql;
        Statement statement = SqlParser.ParseStatement(text);
        bool explaining = statement is ExplainStatement;
        // EXPLAIN is unwrapped so the inner statement is what gets bound and optimized. Only the
        // flag records that a plan description is wanted.
        if (statement is ExplainStatement explain)
            statement = explain.Statement;

        var bound = new Binder(_catalog, text, TypesOf(shape), _declaredTypes).Bind(statement);
        if (!bound.IsValid || bound.Command is null)
            throw new ElvitiaQueryException(new SqlSyntaxException(text, bound.Diagnostics).Message, bound.Diagnostics);

        Interlocked.Increment(ref _optimizerRuns);
        var optimized = _optimizer.Optimize(bound);
        lock (_planGate)
        {
            // The whole cache empties at the limit rather than dropping one entry. With 256 keys
            // cached, the 257th distinct key clears all of them and becomes the only entry.
            if (_plans.Count >= PlanCacheLimit)
                _plans.Clear();
            _plans[key] = new CachedPlan(statement, bound, optimized, explaining, _catalog.SchemaVersion);
        }
        return (statement, bound, optimized, explaining);
    }

    /// <summary>
    /// The declared-type signature that keys a cached plan: sorted name:kind pairs, so a signature is
    /// deterministic across sessions and across parameter-declaration order. The empty string for no
    /// parameters, which keeps that key exactly as it was.
    /// </summary>
    private static string SignatureOf(IReadOnlyDictionary<string, SqlType>? declared)
    {
        if (declared is null || declared.Count == 0)
            return string.Empty;

        var builder = new System.Text.StringBuilder("|");
        // Names sort case-insensitively, so the signature does not depend on declaration order.
        foreach (var (name, type) in declared.OrderBy(entry => entry.Key, StringComparer.OrdinalIgnoreCase))
            builder.Append(name).Append(':').Append(type.Kind).Append(';');
        return builder.ToString();
    }

    /// <summary>
    /// The SQL type of each shape value, index-aligned with it. Null without a shape, so such a statement is
    /// bound entirely by inference.
    /// </summary>
    private static IReadOnlyList<SqlType>? TypesOf(StatementShape? shape)
    {
        if (shape is null)
            return null;

        // One type per shape value, in the same order as the values.
        var types = new SqlType[shape.Values.Count];
        for (int i = 0; i < types.Length; i++)
            types[i] = SqlType.Of(shape.Values[i]);
        return types;
    }

    /// <summary>Runs one statement inside <paramref name="transaction"/> and materializes its result.</summary>
    public QueryResult Execute(string sql, ElvitiaTransaction transaction) =>
        Execute(sql, transaction, parameters: null);

    /// <summary>
    /// Runs a statement whose count is wanted without its rows: an INSERT, UPDATE, or DELETE.
    /// </summary>
    public long ExecuteDrain(string sql, ElvitiaTransaction transaction) =>
        ExecuteDrain(sql, transaction, parameters: null);

    /// <inheritdoc cref="ExecuteDrain(string,ElvitiaTransaction)"/>
    public long ExecuteDrain(string sql, ElvitiaTransaction transaction, IReadOnlyDictionary<string, ElvitiaValue>? parameters)
    {
        ArgumentNullException.ThrowIfNull(sql);
        ArgumentNullException.ThrowIfNull(transaction);
        // Thread-static, so only this thread's statement discards rows. The finally clears it even
        // when the statement throws.
        _drainRows = true;
        try
        {
            return Execute(sql, transaction, parameters).RowsAffected;
        }
        finally
        {
            _drainRows = false;
        }
    }

    /// <summary>
    /// Runs a statement wanting exactly one answer: the first column of its first row, or null when there is
    /// none.
    /// </summary>
    public ElvitiaValue? ExecuteScalar(string sql, ElvitiaTransaction transaction) =>
        ExecuteScalar(sql, transaction, parameters: null);

    /// <inheritdoc cref="ExecuteScalar(string,ElvitiaTransaction)"/>
    public ElvitiaValue? ExecuteScalar(string sql, ElvitiaTransaction transaction, IReadOnlyDictionary<string, ElvitiaValue>? parameters) =>
        ExecuteScalar(sql, transaction, parameters, null);

    /// <inheritdoc cref="ExecuteScalar(string,ElvitiaTransaction)"/>
    public ElvitiaValue? ExecuteScalar(string sql, ElvitiaTransaction transaction, IReadOnlyDictionary<string, ElvitiaValue>? parameters, IReadOnlyDictionary<string, SqlType>? declaredTypes, string? principal = null)
    {
        ArgumentNullException.ThrowIfNull(sql);
        ArgumentNullException.ThrowIfNull(transaction);
        _scalarMode = true;
        // Cleared before running so a value left by an earlier scalar call on this thread is never
        // returned.
        _scalarHandled = false;
        _scalarValue = null;
        try
        {
            var result = Execute(sql, transaction, parameters, declaredTypes, principal);
            // The streaming path filled the slot itself. Otherwise the answer falls back to the
            // first cell of the materialized result.
            if (_scalarHandled)
                return _scalarValue;
            // Zero rows or zero columns both answer null.
            return result.Count == 0 || result.Columns.Count == 0 ? null : result[0, 0];
        }
        finally
        {
            _scalarMode = false;
        }
    }

    /// <summary>
    /// Binds and optimizes <paramref name="sql"/> once against the current catalog, for reuse without
    /// re-parsing or re-binding. The returned plan stays valid for the catalog schema version it was
    /// prepared at.
    /// </summary>
    public PreparedStatement Prepare(string sql, IReadOnlyDictionary<string, SqlType>? declaredTypes = null)
    {
        ArgumentNullException.ThrowIfNull(sql);
        // Plan reads the thread-static declared types for both the cache key and the binder, so
        // they are set for the call and restored afterwards.
        var previous = _declaredTypes;
        _declaredTypes = declaredTypes;
        try
        {
            var (statement, bound, optimized, explaining) = Plan(sql, null);
            if (!bound.IsValid || bound.Command is null)
                throw new ElvitiaQueryException(new SqlSyntaxException(sql, bound.Diagnostics).Message, bound.Diagnostics);
            return new PreparedStatement(this, statement, bound, optimized, explaining, _catalog.SchemaVersion) { Text = sql };
        }
        finally
        {
            _declaredTypes = previous;
        }
    }

    /// <summary>Executes a prepared plan inside <paramref name="transaction"/>. Same validation and runtime as
    /// <see cref="Execute(string,ElvitiaTransaction)"/>, minus the parse/bind work.</summary>
    public QueryResult ExecutePrepared(PreparedStatement prepared, ElvitiaTransaction transaction, IReadOnlyDictionary<string, ElvitiaValue>? parameters = null)
    {
        ArgumentNullException.ThrowIfNull(prepared);
        ArgumentNullException.ThrowIfNull(transaction);
        // The version check comes before any thread state changes. A plan prepared against an
        // older catalog throws instead of running.
        EnsurePreparedCurrent(prepared);

        // Saved and restored so a nested call on the same thread hands the outer call's parameters
        // back.
        var previousParameters = _scopedParameters;
        _scopedParameters = parameters;
        var previousShape = _shapeValues;
        // The prepared plan was bound without a shape, so values of an enclosing shaped statement
        // on this thread must not feed it.
        _shapeValues = null;
        try
        {
            return RunPrepared(prepared, transaction);
        }
        finally
        {
            _scopedParameters = previousParameters;
            _shapeValues = previousShape;
        }
    }

    /// <summary>
    /// Executes a prepared plan wanting exactly one answer: the first column of its first row, or null when
    /// there is none. The prepared-statement path's use of <see cref="ExecuteScalar(string, ElvitiaTransaction)"/>.
    /// </summary>
    public ElvitiaValue? ExecutePreparedScalar(PreparedStatement prepared, ElvitiaTransaction transaction, IReadOnlyDictionary<string, ElvitiaValue>? parameters = null)
    {
        ArgumentNullException.ThrowIfNull(prepared);
        ArgumentNullException.ThrowIfNull(transaction);
        _scalarMode = true;
        _scalarHandled = false;
        _scalarValue = null;
        try
        {
            var result = ExecutePrepared(prepared, transaction, parameters);
            if (_scalarHandled)
                return _scalarValue;
            return result.Count == 0 || result.Columns.Count == 0 ? null : result[0, 0];
        }
        finally
        {
            _scalarMode = false;
        }
    }

    private void EnsurePreparedCurrent(PreparedStatement prepared)
    {
        if (prepared.SchemaVersion != _catalog.SchemaVersion)
            throw new ElvitiaQueryException("the catalog changed since this statement was prepared; call Prepare again");
    }

    private QueryResult RunPrepared(PreparedStatement prepared, ElvitiaTransaction transaction)
    {
        // A second statement in this transaction must see the first's writes.
        transaction.SnapshotForStatement();
        // The Optimize switch picks between the two plans stored at prepare time; nothing is
        // re-optimized here.
        var bound = Optimize ? prepared.Optimized : prepared.Unoptimized;
        var statement = prepared.Statement;
        bool explaining = prepared.Explaining;

        // Gated before the command runs: a denied statement must not get far enough to take a lock or book a
        // write. The same gate as Run, against the prepared plan's own required-privilege list.
        if (Authorizer is not null)
        {
            // Every denial is gathered and reported together, one message per line, before a token
            // is taken or the command runs.
            var principalDenies = Authorizer.Check(CurrentPrincipal, bound.RequiredPrivileges);
            if (principalDenies.Count > 0)
            {
                string message = string.Join(Environment.NewLine, principalDenies.Select(d => d.Message));
                var diagnostics = new List<SqlDiagnostic>();
                diagnostics.AddRange(principalDenies.Select(static d => d.Diagnostic));
                throw new ElvitiaQueryException(message, diagnostics);
            }
        }

        AccessToken token = TokenFor(bound);
        if (explaining)
            return ExplainCommand(bound, statement, transaction, token);

        // A statement that reads a past instant executes against a transaction reading that past.
        using ElvitiaTransaction? past = TimeTravel(bound.Command);
        if (past is not null)
            transaction = past;
        // Checked after the time-travel swap, so it judges the transaction that will actually run
        // the command.
        DemandWritable(bound.Command, transaction);
        return bound.Command switch
        {
            BoundQuery q => ExecuteQuery(q, bound, Unwrap(statement), transaction, token),
            BoundInsert i => ExecuteInsert(i, bound, transaction, token),
            BoundUpdate u => ExecuteUpdate(u, bound, transaction, token),
            BoundDelete d => ExecuteDelete(d, bound, transaction, token),
            _ => throw new ElvitiaQueryException($"{bound.Command?.GetType().Name} is bound but not executed yet"),
        };
    }

    /// <summary>Runs one statement, binding any parameter markers from <paramref name="parameters"/>.</summary>
    public QueryResult Execute(string sql, ElvitiaTransaction transaction, IReadOnlyDictionary<string, ElvitiaValue>? parameters) =>
        Execute(sql, transaction, parameters, null);

    /// <summary>Runs one statement, binding markers from <paramref name="parameters"/> and declaring
    /// <paramref name="declaredTypes"/> for the markers whose type the value alone does not give. The type
    /// tightens the bind, never the value.</summary>
    public QueryResult Execute(string sql, ElvitiaTransaction transaction, IReadOnlyDictionary<string, ElvitiaValue>? parameters, IReadOnlyDictionary<string, SqlType>? declaredTypes) =>
        Execute(sql, transaction, parameters, declaredTypes, null);

    /// <summary>Runs one statement on behalf of a named principal, for the whole dynamic extent of the call.</summary>
    public QueryResult Execute(string sql, ElvitiaTransaction transaction, IReadOnlyDictionary<string, ElvitiaValue>? parameters, IReadOnlyDictionary<string, SqlType>? declaredTypes, string? principal)
    {
        ArgumentNullException.ThrowIfNull(sql);
        ArgumentNullException.ThrowIfNull(transaction);
        // The previous per-thread values are kept so a nested call on the same thread restores the
        // outer call's parameters, types and principal, even when it throws.
        var previous = _scopedParameters;
        var previousTypes = _declaredTypes;
        var previousPrincipal = _scopedPrincipal;
        _scopedParameters = parameters;
        _declaredTypes = declaredTypes;
        // A nested call that names no principal runs as its caller, not as the engine default.
        _scopedPrincipal = principal ?? previousPrincipal;
        try
        {
            return Run(sql, transaction);
        }
        finally
        {
            _scopedParameters = previous;
            _declaredTypes = previousTypes;
            _scopedPrincipal = previousPrincipal;
        }
    }

    /// <summary>
    /// A principal named for the current call overrides the engine-wide default.
    /// </summary>
    internal string CurrentPrincipal => _scopedPrincipal ?? Principal;

    [ThreadStatic]
    private static string? _scopedPrincipal;
    /// <summary>
    /// Per-thread, so concurrent statements on other threads never see this call's declared types.
    /// </summary>
    [ThreadStatic]
    private static IReadOnlyDictionary<string, SqlType>? _declaredTypes;
}
