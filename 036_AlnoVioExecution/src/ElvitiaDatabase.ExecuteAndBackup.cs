/*
 * Routes SQL text to the right handler, runs backups and restores, shuts the database down, and
 * builds per-table indexes and the shared path index. Execute tests the text in a fixed order
 * (transaction control, session SET, conditional batch, schema DDL, EXECUTE, MERGE, plain
 * statement), and the first match wins. Most of DDL and every EXECUTE hold the _ddl lock. Results
 * pass through WithSessionReporting, which persists advanced sequences and applies NOCOUNT. Each
 * backup flushes the log and then all dirty pages before copying. A restore either opens into a
 * scratch environment or closes the live instance and reopens it over its own device, handing over
 * its lock and ownership.
 */
using AlnoVio.Buffers;
using AlnoVio.Heap;
using AlnoVio.Indexing;
using AlnoVio.Paging;
using AlnoVio.Primitives;
using AlnoVio.Recovery;
using AlnoVio.Sql.Ast;
using AlnoVio.Sql.Catalog;
using AlnoVio.Sql.Syntax;
using AlnoVio.Storage;
using AlnoVio.Transactions;
using AlnoVio.Execution.Udf;
using AlnoVio.Wal;

namespace AlnoVio.Execution;

public sealed partial class ElvitiaDatabase : IAsyncDisposable
{
    /// <summary>
    /// Parses once and dispatches on the node type. CREATE TABLE and CREATE INDEX receive the raw
    /// SQL and are not wrapped in _ddl at this level. Every other DDL branch runs its UnderGate
    /// method inside lock(_ddl).
    /// </summary>
    QueryResult ExecuteSchema(string sql)
    {
        var statement = SqlParser.ParseStatement(sql);
        switch (statement)
        {
            case CreateTableStatement:
                CreateTable(sql);
                break;
            case CreateIndexStatement:
                CreateIndex(sql);
                break;
            case CreateViewStatement view:
                lock (_ddl)
                {
                    CreateViewUnderGate(view);
                }
                break;
            case CreateFunctionStatement function:
                lock (_ddl)
                {
                    CreateFunctionUnderGate(function);
                }
                break;
            case CreateProcedureStatement procedure:
                lock (_ddl)
                {
                    CreateProcedureUnderGate(procedure);
                }
                break;
            case CreateSchemaStatement schema:
                lock (_ddl)
                {
                    CreateSchemaUnderGate(schema);
                }
                break;
            case CreateSequenceStatement sequence:
                lock (_ddl)
                {
                    CreateSequenceUnderGate(sequence);
                }
                break;
            case DropStatement drop:
                lock (_ddl)
                {
                    DropUnderGate(drop);
                }
                break;
            case AlterTableStatement alter:
                lock (_ddl)
                {
                    AlterUnderGate(alter);
                }
                break;
            case PermissionStatement permission:
                lock (_ddl)
                {
                    PermissionUnderGate(permission);
                }
                break;
            case TruncateStatement truncate:
                lock (_ddl)
                {
                    TruncateUnderGate(truncate);
                }
                break;
            // RESTORE TABLE is the only branch that reports a count: the value
            // RestoreTableUnderGate returns becomes RowsAffected. Every other branch falls through
            // to a zero-count result.
            case RestoreTableStatement restore:
                lock (_ddl)
                {
                    return new QueryResult(Array.Empty<string>(), Array.Empty<Row>(), RestoreTableUnderGate(restore), null);
                }
            default:
                // Any other parsed statement type ends up here and throws, naming the type.
                throw new InvalidOperationException(statement.GetType().Name + " is parsed and has no implementation behind it yet");
        }
        return new QueryResult(Array.Empty<string>(), Array.Empty<Row>(), 0, null);
    }

    /// <summary>Runs one statement, inside the thread's open transaction when there is one
    /// and as its own committed transaction otherwise.</summary>
    public QueryResult Execute(string sql)
    {
        ArgumentNullException.ThrowIfNull(sql);
        // The checks below run in order and the first match returns. So transaction-control text
        // never reaches the engine, and a SET that names a variable skips the session path and
        // falls through to later checks.
        if (TransactionControl.Of(sql) is { } control)
        {
            return WithSessionReporting(ExecuteTransactionControl(control));
        }
        if (IsSessionSetStatement(sql))
        {
            // A session SET returns directly, so this path neither flushes sequences nor applies
            // NOCOUNT.
            var set = (SessionSetStatement)ParseStatement(sql);
            Session.Apply(set.Name, set.IsOn);
            return new QueryResult(Array.Empty<string>(), Array.Empty<Row>(), 0, null);
        }
        if (IsConditionalBatch(sql))
        {
            return WithSessionReporting(ExecuteConditionalBatch(sql));
        }
        if (IsSchemaStatement(sql))
        {
            return WithSessionReporting(ExecuteSchema(sql));
        }
        if (IsExecuteStatement(sql))
        {
            // The parse and the whole procedure or dynamic run hold _ddl, so none of
            // ExecuteSchema's locked DDL branches can run at the same time.
            lock (_ddl)
            {
                var statement = ParseStatement(sql);
                var result = statement switch
                {
                    ExecuteStatement execute => ExecuteProcedureUnderGate(execute),
                    ExecuteDynamicStatement executeDynamic => ExecuteDynamicUnderGate(executeDynamic),
                    _ => throw new InvalidOperationException("EXECUTE parsed as " + statement.GetType().Name + ", which is not runnable here"),
                };
                return WithSessionReporting(result);
            }
        }
        // MERGE is found by a case-insensitive prefix test on the text after leading whitespace.
        if (sql.AsSpan().TrimStart().StartsWith("MERGE", StringComparison.OrdinalIgnoreCase))
        {
            return WithSessionReporting(ExecuteMerge(sql));
        }
        // _ambient is read once, so the check and the use below see the same transaction.
        var ambient = _ambient;
        if (ambient is not null)
        {
            return WithSessionReporting(Engine.Execute(sql, ambient));
        }
        // With no open transaction, the statement gets its own writable read-committed
        // transaction. Commit runs only if Engine.Execute returns; if it throws, the using
        // disposes the transaction without committing.
        using var transaction = Transactions.BeginTransaction(ElvitiaIsolationLevel.ReadCommitted, false);
        var executed = Engine.Execute(sql, transaction);
        transaction.Commit();
        return WithSessionReporting(executed);
    }

    static bool IsSessionSetStatement(string sql)
    {
        var text = sql.AsSpan().TrimStart();
        if (!text.StartsWith("SET", StringComparison.OrdinalIgnoreCase) || text.Length < 4 || !char.IsWhiteSpace(text[3]))
        {
            return false;
        }
        var rest = text.Slice(3).TrimStart();
        return rest.Length > 0 && rest[0] != '@';
    }

    /// <summary>
    /// Sequences are flushed before the NOCOUNT check, so they are persisted whatever the count.
    /// When NoCount is on, a result reporting 5 rows comes back as a copy with RowsAffected 0. A
    /// zero count is returned unchanged.
    /// </summary>
    QueryResult WithSessionReporting(QueryResult result)
    {
        FlushDirtySequences();
        if (!Session.NoCount || result.RowsAffected == 0)
        {
            return result;
        }
        return result with { RowsAffected = 0 };
    }

    /// <summary>Persists the next value of every sequence advanced since the last flush.</summary>
    public void FlushDirtySequences()
    {
        // Returns early when no key comes back, so no sequence lookup happens.
        var dirty = Engine.Identities.DrainDirtySequences();
        if (dirty.Count == 0)
        {
            return;
        }
        foreach (var key in dirty)
        {
            // Keys without the "seq:" prefix are skipped.
            if (!key.StartsWith("seq:", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            var qualified = key.Substring("seq:".Length);
            var dot = qualified.IndexOf('.');
            // The first dot splits the remainder into schema and name, and it must be neither
            // first nor last. "seq:dbo.orders" gives dbo and orders, and "seq:a.b.c" gives a and
            // b.c. "seq:orders" and "seq:dbo." persist nothing.
            if (dot > 0 && dot < qualified.Length - 1)
            {
                var schema = qualified.Substring(0, dot);
                var name = qualified.Substring(dot + 1);
                // The lookup uses the full prefixed key. Only the third out value, the next value,
                // is persisted.
                if (Engine.Identities.TryGetSequence(key, out _, out _, out var next))
                {
                    PersistSequenceNext(schema, name, next);
                }
            }
        }
    }

    /// <summary>Runs a read, inside the thread's open transaction when there is one and
    /// in a read-only transaction otherwise.</summary>
    public QueryResult Query(string sql)
    {
        // The text goes straight to the engine with no statement dispatch. When no transaction is
        // open, the read-only transaction is disposed without a Commit. Sequences are flushed, but
        // NOCOUNT is never applied here, unlike Execute.
        ArgumentNullException.ThrowIfNull(sql);
        QueryResult result;
        var ambient = _ambient;
        if (ambient is not null)
        {
            result = Engine.Execute(sql, ambient);
        }
        else
        {
            using var transaction = Transactions.BeginTransaction(ElvitiaIsolationLevel.ReadCommitted, true);
            result = Engine.Execute(sql, transaction);
        }
        FlushDirtySequences();
        return result;
    }

    /// <summary>Whether this thread has a transaction open.</summary>
    public static bool InTransaction => _ambient is not null;

    QueryResult ExecuteTransactionControl(TransactionControl control)
    {
        switch (control.Kind)
        {
            case TransactionControlKind.Begin:
                // BEGIN is refused while a transaction is open, so nesting is rejected instead of
                // being counted.
                if (_ambient is not null)
                {
                    throw new InvalidOperationException(
                        "this thread already has a transaction open. Transactions do not nest -- a nested BEGIN whose COMMIT does nothing is how a script comes to believe it committed. SAVEPOINT is the operation for a scope inside one.");
                }
                _ambient = Transactions.BeginTransaction(ElvitiaIsolationLevel.ReadCommitted, false);
                break;
            case TransactionControlKind.Commit:
                // Forget runs only after Commit returns. If Commit throws, _ambient stays set, and
                // a later ROLLBACK can still reach it.
                Ambient("COMMIT").Commit();
                Forget();
                break;
            case TransactionControlKind.Rollback:
                // A ROLLBACK that names no savepoint ends the transaction and clears _ambient.
                // ROLLBACK TO a savepoint keeps the transaction open.
                if (control.Savepoint is null)
                {
                    Ambient("ROLLBACK").Rollback();
                    Forget();
                }
                else
                {
                    Ambient("ROLLBACK TO").RollbackTo(control.Savepoint);
                }
                break;
            case TransactionControlKind.Release:
                // Releasing a savepoint leaves the transaction open.
                Ambient("RELEASE SAVEPOINT").ReleaseSavepoint(control.Savepoint);
                break;
            default:
                // Any kind not matched above is handled as creating a savepoint.
                Ambient("SAVEPOINT").Savepoint(control.Savepoint);
                break;
        }
        // Every transaction-control statement reports zero rows affected.
        return new QueryResult(Array.Empty<string>(), Array.Empty<Row>(), 0, null);
    }

    /// <summary>
    /// Returns the open transaction, or throws with the statement's name in the message when none
    /// is open.
    /// </summary>
    static ElvitiaTransaction Ambient(string statement)
        => _ambient ?? throw new InvalidOperationException(
            statement + " needs a transaction, and this thread has none open. A statement outside BEGIN is its own transaction and has already committed.");

    /// <summary>
    /// The field is cleared before Dispose, so it is already null even if Dispose throws.
    /// </summary>
    static void Forget()
    {
        var transaction = _ambient;
        _ambient = null;
        transaction?.Dispose();
    }

    /// <summary>Pending free slots summed over every heap.</summary>
    public int PagesAwaitingRelease => _heaps.Values.Sum(heap => heap.PendingFreeCount);

    /// <summary>The log manager's count of rotations that had to wait for a spare segment.</summary>
    public long LogRotationsThatWaited => _log.SpareWaits;

    /// <summary>The table's indexes.</summary>
    public TableIndexes IndexesOf(CatalogTable table)
    {
        ArgumentNullException.ThrowIfNull(table);
        // Looks up the entry by the table's catalog id value. The cast to CatalogObject is what
        // exposes Id.
        return _indexes[((CatalogObject)table).Id.Value];
    }

    /// <summary>The table's heap.</summary>
    public HeapFile HeapOf(CatalogTable table)
    {
        ArgumentNullException.ThrowIfNull(table);
        return _heaps[((CatalogObject)table).Id.Value];
    }

    // Flushes the log through everything appended so far.
    public ValueTask FlushAsync(CancellationToken cancellationToken = default)
        => _log.FlushThroughAsync(_log.FilledThrough, cancellationToken);

    /// <summary>Flushes the log and every dirty page, then takes a backup.</summary>
    public async ValueTask<BackupSet> BackupAsync(CancellationToken cancellationToken = default)
    {
        // The log is flushed through everything filled before the pages are written. This keeps
        // write-ahead order: no page reaches the device before the log records that describe it
        // are durable.
        await FlushAsync(cancellationToken).ConfigureAwait(false);
        await _pool.FlushAllAsync(cancellationToken).ConfigureAwait(false);
        // The current timeline from the superblock is passed as an int along with the database id
        // and page size.
        return await BackupManager.BackupAsync(_dataDevice, _environment, Options.WalSegmentSize,
            Geometry.DatabaseId, (int)Superblock.Current.Timeline, Geometry.PageSize, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>As <see cref="BackupAsync"/>, but into <paramref name="destination"/>,
    /// returning the manifest a later restore starts from.</summary>
    public async ValueTask<BackupManifest> BackupToAsync(IStorageEnvironment destination,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(destination);
        // Same flush order as BackupAsync. The copy goes into the caller's destination environment
        // instead of the database's own.
        await FlushAsync(cancellationToken).ConfigureAwait(false);
        await _pool.FlushAllAsync(cancellationToken).ConfigureAwait(false);
        return await BackupManager.BackupToAsync(_dataDevice, _environment, destination,
            Options.WalSegmentSize, Geometry.DatabaseId,
            (int)Superblock.Current.Timeline, Geometry.PageSize, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>As <see cref="BackupAsync"/>, but taken into a backup archive.</summary>
    public async ValueTask<BackupEntry> BackupToArchiveAsync(BackupCatalog archive,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(archive);
        await FlushAsync(cancellationToken).ConfigureAwait(false);
        await _pool.FlushAllAsync(cancellationToken).ConfigureAwait(false);
        // Same flush order. The archive takes the backup and returns its entry.
        return await archive.TakeAsync(_dataDevice, _environment, Options.WalSegmentSize,
            Geometry.DatabaseId, (int)Superblock.Current.Timeline, Geometry.PageSize, cancellationToken).ConfigureAwait(false);
    }

    // ---------------------------------------------------------- restore

    /// <summary>
    /// Restores a backup into an empty scratch environment and opens it. The original
    /// remains the writer.
    /// </summary>
    public static async ValueTask<ElvitiaDatabase> OpenBackupAsync(BackupCatalog archive,
        BackupEntry backup, RecoveryTarget target, IStorageEnvironment scratchEnvironment,
        IStorageDevice scratchData, ElvitiaDatabaseOptions options = default,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(archive);
        ArgumentNullException.ThrowIfNull(scratchEnvironment);
        ArgumentNullException.ThrowIfNull(scratchData);
        // The options are normalised before the restore, so the restore and the open use the same
        // WAL segment size.
        var normalised = Normalise(options);
        // The caller's target is passed only to the restore. The open then recovers to Latest over
        // what was restored.
        await archive.RestoreAsync(backup, target, scratchData, scratchEnvironment,
            normalised.WalSegmentSize, cancellationToken).ConfigureAwait(false);
        // Opens with ownership false and no lock, so disposing the opened instance leaves the
        // scratch environment and device to the caller.
        return await OpenAsync(scratchEnvironment, scratchData, normalised, false, null,
            cancellationToken, RecoveryTarget.Latest).ConfigureAwait(false);
    }

    /// <summary>
    /// Replaces a quiescent live database with a target-restored generation in its own
    /// environment.
    /// </summary>
    public static async ValueTask<ElvitiaDatabase> RestoreInPlaceAsync(ElvitiaDatabase live,
        BackupCatalog archive, BackupEntry backup, RecoveryTarget target,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(live);
        ArgumentNullException.ThrowIfNull(archive);
        // Refuses to run while any transaction is active, and reports how many are open.
        if (live.Transactions.ActiveCount > 0)
        {
            throw new InvalidOperationException(
                $"{live.Transactions.ActiveCount} transaction(s) are still open: a restore replaces the " +
                "timeline they are reading, so they must be finished before it can run");
        }
        // Device, environment, options, ownership and lock are captured before closing. Clearing
        // them on the live instance means its later disposal releases neither the lock nor the
        // environment.
        var environment = live._environment;
        var data = live._dataDevice;
        var options = live.Options;
        var ownsEnvironment = live._ownsEnvironment;
        var oldLock = live._lock;
        live._lock = null;
        live._ownsEnvironment = false;
        try
        {
            // Stops maintenance, the pool and the log, but leaves the device and environment open
            // for the restore and reopen. No final checkpoint is taken.
            await live.CloseForReplacementAsync().ConfigureAwait(false);
            // Every existing WAL segment is deleted before the restore writes its own.
            foreach (var entry in await environment.ListAsync(WalSegmentPrefix, cancellationToken).ConfigureAwait(false))
            {
                await environment.DeleteAsync(entry.Name, cancellationToken).ConfigureAwait(false);
            }
            await archive.RestoreAsync(backup, target, data, environment, options.WalSegmentSize,
                cancellationToken).ConfigureAwait(false);
            // The reopened instance receives the original ownership flag and lock, so it takes
            // over their disposal.
            return await OpenAsync(environment, data, options, ownsEnvironment, oldLock,
                cancellationToken, RecoveryTarget.Latest).ConfigureAwait(false);
        }
        catch
        {
            // On failure the live instance no longer owns anything. So the lock is released here,
            // an owned device and environment are disposed, and the exception is rethrown.
            oldLock?.Dispose();
            if (ownsEnvironment)
            {
                await data.DisposeAsync().ConfigureAwait(false);
                await environment.DisposeAsync().ConfigureAwait(false);
            }
            throw;
        }
    }

    /// <summary>
    /// Order is maintenance, then the buffer pool, then the log.
    /// </summary>
    async ValueTask CloseForReplacementAsync()
    {
        await Maintenance.DisposeAsync().ConfigureAwait(false);
        await _pool.DisposeAsync().ConfigureAwait(false);
        await _log.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>The per-page log map that incremental backups read.</summary>
    public PageLsnMap? PageLsns { get; private set; }

    /// <summary>The log archive, when one was configured.</summary>
    public WalArchive? Archive { get; private set; }

    // An incremental backup against a prior backup, driven by the per-page log map.
    public async ValueTask<BackupEntry> BackupChangesToArchiveAsync(BackupCatalog archive,
        BackupEntry baseBackup, CancellationToken cancellationToken = default)
    {
        // Flushes the log, then the pages, the same way as a full backup. The archive compares
        // PageLsns against baseBackup to pick the pages it copies.
        ArgumentNullException.ThrowIfNull(archive);
        await FlushAsync(cancellationToken).ConfigureAwait(false);
        await _pool.FlushAllAsync(cancellationToken).ConfigureAwait(false);
        return await archive.TakeChangesAsync(_dataDevice, _environment, PageLsns!, baseBackup,
            Options.WalSegmentSize, Geometry.DatabaseId, (int)Superblock.Current.Timeline,
            Geometry.PageSize, cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        // The UDF host is uninstalled from the catalog before anything below shuts down.
        var binaryUdfs = _binaryUdfs;
        if (binaryUdfs is not null)
        {
            binaryUdfs.Uninstall(Catalog);
            binaryUdfs.Dispose();
            _binaryUdfs = null;
        }
        // Maintenance is stopped before the final flushes and checkpoint, so it does not run
        // during them.
        await Maintenance.DisposeAsync().ConfigureAwait(false);
        Transactions.DrainPendingMaps();
        // The log is made durable through everything filled before the dirty pages are written.
        await _log.FlushThroughAsync(_log.FilledThrough, true).ConfigureAwait(false);
        await _pool.FlushAllAsync().ConfigureAwait(false);

        // The checkpoint runs after both flushes and cannot be cancelled.
        await FinalCheckpointAsync(CancellationToken.None).ConfigureAwait(false);

        // The pool and log close only after the checkpoint has used them.
        await _pool.DisposeAsync().ConfigureAwait(false);
        await _log.DisposeAsync().ConfigureAwait(false);
        // The device and environment are disposed only when this instance owns them.
        if (_ownsEnvironment)
        {
            await _dataDevice.DisposeAsync().ConfigureAwait(false);
            await _environment.DisposeAsync().ConfigureAwait(false);
        }
        // The lock is released last, after every other resource has closed.
        _lock?.Dispose();
    }

    /// <summary>
    /// Builds one TableIndex for each declared index that has paths. An index whose PathsOf is null
    /// is skipped. Each tree is created under Xid.Bootstrap with the index's directions, uniqueness
    /// and covering paths.
    /// </summary>
    TableIndexes BuildIndexes(CatalogTable table)
    {
        var indexes = new List<TableIndex>(table.Indexes.Count);
        foreach (var index in table.Indexes)
        {
            var paths = table.PathsOf(index);
            if (paths is null)
            {
                continue;
            }
            indexes.Add(new TableIndex(index, PathIndex.Create(
                _pool,
                _mutator,
                _allocator,
                ((CatalogObject)table).Id,
                paths,
                IndexDirections.Of(index),
                index.IsUnique,
                global::AlnoVio.Primitives.Xid.Bootstrap,
                table.CoveringPathsOf(index, paths))));
        }
        // The shared path index is attached through Automatic with declaredNow set. When Automatic
        // returns null, the table has no shared path index.
        return new TableIndexes(
            table, indexes, Automatic(table, declaredNow: true), Catalog.Paths);
    }

    /// <summary>Registers a collection table with the shared path index when automatic
    /// path indexing is on.</summary>
    LsmPathIndex? Automatic(CatalogTable table, bool declaredNow)
    {
        // Returns null for a non-collection table or when automatic path indexing is off.
        if (!table.IsCollection || !_automaticPathIndexing)
        {
            return null;
        }
        var index = SharedPathIndex();
        index.Register(((CatalogObject)table).Id, table.Policy);
        // A table declared now whose policy mode is not Automatic is marked covered on the shared
        // index.
        if (declaredNow && table.Policy.Mode != IndexingMode.Automatic)
        {
            index.MarkCovered(((CatalogObject)table).Id);
        }
        return index;
    }

    /// <summary>The one path index every table shares, created or opened on first use.</summary>
    LsmPathIndex SharedPathIndex()
    {
        // A lock-free fast path, then a recheck under _pathIndexGate, so only one thread creates
        // the index.
        if (_pathIndex is { } existing)
        {
            return existing;
        }
        lock (_pathIndexGate)
        {
            if (_pathIndex is not null)
            {
                return _pathIndex;
            }
            var options = Options;
            if (!options.PersistentPathIndex)
            {
                // Without persistence, the index is built with null storage and is never recorded
                // in the superblock.
                return _pathIndex = new LsmPathIndex(IndexingPolicy.Declared, 4096, null);
            }
            var store = new LsmRunStore(_pool, _mutator, _allocator, Geometry.PageSize);
            var root = Superblock.Current.PathIndexManifest;
            // When the superblock has no manifest root, a new manifest is created and its root is
            // recorded, so the next open takes the Open path below.
            if (root.IsNone)
            {
                var manifest = LsmManifest.Create(
                    _pool, _mutator, _allocator, Geometry.PageSize, global::AlnoVio.Primitives.Xid.Bootstrap);
                _pathIndex = new LsmPathIndex(IndexingPolicy.Declared, 4096,
                    new LsmStorage(store, manifest, _log, global::AlnoVio.Primitives.Xid.Bootstrap));
                Superblock.RecordPathIndexManifest(manifest.Root);
                return _pathIndex;
            }
            // An existing root is opened, and the index is loaded from its manifest.
            var opened = LsmManifest.Open(_pool, _mutator, _allocator, Geometry.PageSize, root);
            return _pathIndex = LsmPathIndex.Open(
                new LsmStorage(store, opened, _log, global::AlnoVio.Primitives.Xid.Bootstrap), IndexingPolicy.Declared, 4096);
        }
    }

    /// <summary>Re-applies path-index events from the log to a persistent path index.</summary>
    async ValueTask ReplayPathIndexAsync(CancellationToken cancellationToken)
    {
        var index = _pathIndex;
        // Does nothing when the shared index was never created or is not persistent.
        if (index is null || !index.IsPersistent)
        {
            return;
        }
        await LsmMemtableLog.ReplayAsync(_environment, _log.SegmentSize, _log.DatabaseId,
            index, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Same lookups as HeapOf and IndexesOf, without the null checks.
    /// </summary>
    HeapFile HeapFor(CatalogTable table) => _heaps[((CatalogObject)table).Id.Value];
    TableIndexes IndexesFor(CatalogTable table) => _indexes[((CatalogObject)table).Id.Value];

    /// <summary>
    /// Passes true to HistoricalCatalog for every read-time lookup.
    /// </summary>
    SqlCatalog ReadTimeCatalog(ElvitiaTransaction transaction) => HistoricalCatalog(transaction, true);

    (HeapFile heap, IReadOnlyList<BTree> indexes) ResolveBuffers(ObjectId id)
    {
        // The heap is null for an unknown id. The index list holds only the trees of seekable
        // indexes, and is empty when the table has no entry.
        var heap = _heaps.TryGetValue(id.Value, out var h) ? h : null;
        IReadOnlyList<BTree> indexes = _indexes.TryGetValue(id.Value, out var table)
            ? table.Seekable.Select(i => i.Index.Tree).ToList()
            : Array.Empty<BTree>();
        return (heap, indexes);
    }

    void RetireResolvedBuffers(ObjectId id)
    {
        // The id's entries are removed from both maps before the catalog change.
        _heaps.TryRemove(id.Value, out _);
        _indexes.TryRemove(id.Value, out _);

        // The catalog heap forgets the id in its own committed transaction. If Commit throws, the
        // catalog root is not recorded.
        using var handover = Transactions.BeginTransaction(ElvitiaIsolationLevel.ReadCommitted, false);
        CatalogHeap(handover).Forget(handover, id);
        handover.Commit();
        RecordCatalogRoot();
    }

    /// <summary>
    /// The table id is passed to the tree together with its root page.
    /// </summary>
    BTree NewTaggedBTree(ObjectId table, PageId root)
        => new BTree(_pool, _mutator, _allocator, table, root);
}
