using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using AlnoVio.Buffers;
using AlnoVio.Execution.Udf;
using AlnoVio.Heap;
using AlnoVio.Indexing;
using AlnoVio.Paging;
using AlnoVio.Primitives;
using AlnoVio.Recovery;
using AlnoVio.Sql.Ast;
using AlnoVio.Sql.Binding;
using AlnoVio.Sql.Catalog;
using AlnoVio.Sql.Syntax;
using AlnoVio.Sql.Types;
using AlnoVio.Storage;
using AlnoVio.Transactions;
using AlnoVio.Values;
using AlnoVio.Wal;

namespace AlnoVio.Execution;

/// <summary>
/// A database, running in this process.
/// </summary>
public sealed partial class ElvitiaDatabase : IAsyncDisposable
{
    /// <summary>
    /// Read the stored catalog, if this database has one, without opening
    /// it.
    /// </summary>
    private static CatalogContents Read(ElvitiaDatabase.Parts parts, PageId root)
    {
        // No stored root means no catalog has been saved yet, so the contents come back empty and
        // Restore applies nothing.
        if (root.IsNone)
        {
            return new(
                Array.Empty<string>(),
                Array.Empty<CatalogEntry>(),
                Array.Empty<AccessRule>(),
                Array.Empty<string>());
        }

        // The commit log goes in with the root so the load can tell which stored rows belong to
        // committed transactions.
        var store = CatalogStore.Open(
            parts.Pool,
            parts.Mutator,
            parts.Allocator,
            root,
            parts.Transactions.CommitLog);

        // A read-only transaction that is disposed as soon as Load returns; it lives only for this
        // one read.
        using var transaction = parts.Transactions.BeginTransaction(ElvitiaIsolationLevel.ReadUncommitted, true);

        return store.Load(transaction);
    }

    /// <summary>
    /// Apply what a stored catalog said before anything else needed it:
    /// the permissions and schemas first, then each object, and finally
    /// hand what was dropped to the reaper.
    /// </summary>
    private void Restore(CatalogContents stored)
    {
        // Everything read out of the store was added at that height, so
        // only what changes here is a minting to save
        _storedPathCount = Catalog.Paths.Count;

        // Only a non-empty set replaces the catalog's permissions; an empty stored set leaves the
        // ones the catalog already holds.
        if (stored.Permissions.Count > 0)
        {
            Catalog.SetPermissions(stored.Permissions);
        }

        foreach (var schema in stored.Schemas)
        {
            Catalog.DeclareSchema(schema);
        }

        foreach (var entry in stored.Entries)
        {
            if (entry.IsDropped)
            {
                // Dropped between here and the last open - it can never be
                // queried, so it is queued for the reaper to take its
                // storage away
                _pendingDrops.Add(new DroppedObject(entry.Object.Id, entry.DroppedBy, entry.Object.QualifiedName));
            }
            else
            {
                Catalog.Add(entry.Object);

                // A sequence's counter is runtime-only: without re-seeding it
                // a restart would hand out values the counter had already
                // used for rows that are still there on disk
                if (entry.Object is CatalogSequence sequence)
                {
                    Engine.Identities.RegisterSequence(
                        SequenceKey(sequence.Schema, sequence.Name),
                        sequence.StartWith,
                        sequence.IncrementBy,
                        sequence.NextValue);
                }
            }

            // The counter continues past every object that was ever given
            // an id, dropped or not - resurrecting an old id would let a
            // new table pick up roots that still belong to the old one
            _nextObjectId = Math.Max(_nextObjectId, entry.Object.Id.Value + 1);

            // A dropped table still gets its heap and index set registered under its id. Only live
            // tables are reclaimed, wired for catch-up, queued for rebuild and bound.
            if (entry.Object is CatalogTable table)
            {
                // Their debts ride the object whatever became of it: a
                // dropped table's index trees still hold their pages, so
                // each one is remembered and queued for the reaper
                foreach (var owed in entry.Debts)
                {
                    // The first debt for a table creates a one-item list and later ones append to
                    // it. ImmutableList.Add returns a new list, and that new list is what gets
                    // stored, so two debts on one table leave a list of two.
                    _indexDebts.AddOrUpdate(
                        table.Id.Value,
                        _ => ImmutableList.Create(owed),
                        (_, debts) => debts.Add(owed));

                    _pendingIndexDrops.Add(new DroppedIndexPages(
                        table.Id, owed.Name, owed.Root, owed.DroppedBy));
                }

                // Reopened at the stored first page rather than created, because its pages are
                // already on the device.
                var heap = new HeapFile(_pool, _mutator, _allocator, table.Id, entry.FirstPage);

                var indexes = new TableIndexes(
                    table,
                    [.. Reopen(table, entry.IndexRoots)],
                    Automatic(table, false),
                    Catalog.Paths);
                indexes.AttachTo(heap);

                _heaps[table.Id.Value] = heap;
                _indexes[table.Id.Value] = indexes;

                if (!entry.IsDropped)
                {
                    Reclaim(heap, table);

                    if (indexes.Automatic is not null)
                    {
                        if (table.Policy.Mode == IndexingMode.Lazy)
                        {
                            WireLazyCatchUp(table, heap, indexes);
                        }

                        // Every live table with automatic indexes is queued on restore, whatever
                        // its mode. Lazy tables are also wired so that later writes queue them
                        // again.
                        Rebuilder().Enqueue(table, heap);
                    }

                    BindChecks(table, table.QualifiedName);
                    BindDefaults(table, table.QualifiedName);
                }
            }
        }

        // Drops go to the reaper only after every entry has been applied. Both lists are then
        // cleared so that nothing still in them is handed over a second time.
        foreach (var dropped in _pendingDrops)
        {
            _reaper.Add(dropped);
        }

        _pendingDrops.Clear();

        foreach (var index in _pendingIndexDrops)
        {
            _reaper.Add(index);
        }

        _pendingIndexDrops.Clear();
    }

    /// <summary>
    /// The shared rebuilder, created on first use and registered with the
    /// maintenance loop.
    /// </summary>
    private PathIndexRebuilder Rebuilder()
    {
        // Maintenance.Add runs only on the call that creates the rebuilder, so the loop never
        // holds two of them from this path.
        if (_rebuilder is not null)
        {
            return _rebuilder;
        }

        _rebuilder = new PathIndexRebuilder(SharedPathIndex(), Catalog.Paths);
        Maintenance.Add(_rebuilder);
        return _rebuilder;
    }

    /// <summary>Present once the rebuilder has first been needed.</summary>
    public PathIndexRebuilder? PathIndexRebuild => _rebuilder;

    /// <remarks>
    /// The tree already exists on the device and its root page ids are in
    /// the catalog, so turning those back into a handle is a constructor call.
    /// </remarks>
    private IEnumerable<TableIndex> Reopen(CatalogTable table, IReadOnlyDictionary<string, PageId> roots)
    {
        foreach (var index in table.Indexes)
        {
            var paths = table.PathsOf(index);

            // No root means the builder never finished: the index simply has
            // no tree to reopen, and attaching a null one would fail a lookup
            // with a NullReferenceException rather than not finding anything.
            if (paths is not null && roots.TryGetValue(index.Name, out var root) && !root.IsNone)
            {
                yield return new TableIndex(
                    index,
                    new PathIndex(
                        new BTree(_pool, _mutator, _allocator, table.Id, root),
                        paths,
                        IndexDirections.Of(index),
                        index.IsUnique,
                        table.CoveringPathsOf(index, paths)));
            }
        }
    }

    /// <summary>
    /// Only an all-default options value is replaced with the full default set. Any options the
    /// caller built are taken as they are, with no field-by-field filling.
    /// </summary>
    private static ElvitiaDatabaseOptions Normalise(ElvitiaDatabaseOptions options)
        => options == default
            ? new ElvitiaDatabaseOptions(
                8192,
                16777216L,
                1024,
                DurabilityLevel.Full,
                "dbo",
                null,
                null,
                true,
                true,
                true,
                true,
                null,
                null,
                null,
                false,
                0L,
                "./udf",
                "ext",
                true,
                null,
                null,
                null,
                null,
                null,
                null,
                null)
            : options;

    /// <summary>
    /// Install the binary UDFs the options name &#x2014; every assembly in
    /// <see cref="ElvitiaDatabaseOptions.UdfDirectory"/>.
    /// </summary>
    [RequiresDynamicCode("Binary UDFs load managed assemblies when UdfDirectory is set.")]
    [RequiresUnreferencedCode("Binary UDFs reflect over plugin types when UdfDirectory is set.")]
    private void InstallBinaryUdfs()
    {
#pragma warning disable IL2026, IL3050 // the marker above records the contract
        // The host draws ids from the same counter as tables, by ref, so an id taken by a UDF is
        // never handed to a later object.
        _binaryUdfs = BinaryUdfHost.Install(Options, Catalog, ref _nextObjectId);
#pragma warning restore IL2026, IL3050
    }

    /// <summary>Parse a CREATE TABLE statement, register it, and build its storage.</summary>
    /// <remarks>
    /// The storage is built after the table is declared: a heap file cannot
    /// be created until there is a name and a column layout to back it.
    /// </remarks>
    public CatalogTable CreateTable(string ddl)
    {
        ArgumentNullException.ThrowIfNull(ddl);
        // The DDL gate stays held through the parse, binding, storage build and catalog write, and
        // is released when the scope is disposed.
        using var ddlScope = _ddl.EnterScope();
        return CreateTableUnderGate(ddl);
    }

    private CatalogTable CreateTableUnderGate(string ddl)
    {
        // The parse yields the common AST base; anything that isn't a
        // CREATE TABLE statement is the wrong entry point to feed in here.
        var statement = (CreateTableStatement)SqlParser.ParseStatement(ddl);

        var schema = statement.Name.Schema?.Value ?? Catalog.DefaultSchema;

        // The permission is demanded before the name is looked up, so a caller who may not create
        // learns nothing about which names are taken.
        DemandCreate(schema, statement.Name.Name.Value, PrivilegeFlags.Alter);
        var declared = statement.Name.Name.Value;

        // The match is case-insensitive and on the bare name, across every object whatever its
        // schema.
        if (Catalog.Objects.Any(existing => string.Equals(existing.Name, declared, StringComparison.OrdinalIgnoreCase)))
        {
            // Silently replacing it would leave everything already
            // stored unreachable, and with no way of knowing which part
            // of which table had been lost
            throw new InvalidOperationException(
                $"'{declared}' already exists. A schema comes back with the database, so there is nothing to redeclare -- and redeclaring it would leave every row it already holds unreachable.");
        }

        // The counter advances before DefineTable runs, so an id is spent even if the definition
        // throws, and it is never reused.
        var table = Catalog.DefineTable(new ObjectId(_nextObjectId++), statement);

        // The table is added before its checks and defaults are bound, because the binder resolves
        // the table through this catalog.
        Catalog.Add(table);

        // The table's CHECK constraints and defaults are bound against the
        // statement that declared them
        BindChecks(table, ddl);
        BindDefaults(table, ddl);

        BuildStorageFor(table);
        return table;
    }

    /// <summary>
    /// The table's heap and indexes, built and recorded in the stored
    /// catalog in one transaction.
    /// </summary>
    private void BuildStorageFor(CatalogTable table)
    {
        // The object's storage and its catalog row are made by the same
        // transaction: a row reaches the stored catalog only once the pages
        // exist and their commit has reached the log.
        using var transaction = Transactions.BeginTransaction(ElvitiaIsolationLevel.ReadUncommitted, false);

        var heap = HeapFile.Create(_pool, _mutator, _allocator, table.Id, transaction);

        var indexes = BuildIndexes(table);
        indexes.AttachTo(heap);

        _heaps[table.Id.Value] = heap;
        _indexes[table.Id.Value] = indexes;

        Reclaim(heap, table);

        // A freshly declared Lazy table is usable straight away: with
        // nothing to rebuild, "all indexes consistent" is trivially
        // true.
        if (indexes.Automatic is not null && table.Policy.Mode == IndexingMode.Lazy)
        {
            WireLazyCatchUp(table, heap, indexes);
            Rebuilder().Enqueue(table, heap);
        }

        // The entry is staged on the same transaction that created the heap, before that
        // transaction commits.
        Persist(transaction, new CatalogEntry(table, heap.FirstPage, RootsOf(indexes)));
        transaction.Commit();

        // Only once the batch has committed, as in CreateIndex: a superblock
        // never records a root a rollback could be about to forget.
        RecordCatalogRoot();
    }

    /// <summary>
    /// Re-queue a lazy table for catch-up whenever a write lands on it.
    /// </summary>
    private void WireLazyCatchUp(CatalogTable table, HeapFile heap, TableIndexes indexes) =>
        indexes.OnLazyWrite(() =>
        {
            Rebuilder().Enqueue(table, heap);
        });

    /// <summary>
    /// Returns the number of rows copied, which is 0 when the source held none at the instant.
    /// </summary>
    private long RestoreTableUnderGate(RestoreTableStatement statement)
    {
        var target = statement.Target.Name.Value;

        if (Catalog.Objects.Any(existing => string.Equals(existing.Name, target, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException(
                $"'{target}' already exists. A restore writes the past beside the present rather than over it, so its target has to be a name nothing answers to.");
        }

        if (statement.AsOf is not LiteralExpression asOf)
        {
            throw new InvalidOperationException(
                "RESTORE TABLE takes a written instant, for the same reason FOR SYSTEM_TIME does: it decides which schema the statement is about, before there is a row to compute one from");
        }

        // The copy is a SELECT of the source: read permission at the
        // temporal entry gate - first, since resolving the source against a
        // historical catalog would let a reader confirm what was denied here
        var asOfSettled = QueryEngine.InstantOf(asOf);
        DemandReachable(asOfSettled);

        var targetSchema = statement.Target.Schema?.Value ?? Catalog.DefaultSchema;
        DemandCreate(targetSchema, target, PrivilegeFlags.Alter | PrivilegeFlags.Insert);

        // The live SELECT right is demanded only when the source still resolves now. A source
        // dropped since then has no live object to check against.
        if (Catalog.TryResolve(statement.Source, out var liveSource))
        {
            DemandSelect(liveSource);
        }

        CatalogTable source;

        using (var transaction = Transactions.BeginTimeTravel(asOfSettled))
        {
            if (!HistoricalCatalog(transaction, false).TryResolve(statement.Source, out var historical) ||
                historical is not CatalogTable historicalTable)
            {
                throw new InvalidOperationException(
                    $"there was no table called '{statement.Source}' at {asOfSettled:O} to restore from");
            }

            // The empty with makes a copy, so changing Id, Name and Schema below leaves the
            // historical catalog's object untouched.
            source = historicalTable with { };
        }

        // A fresh id means the restored table never shares storage roots with the table it was
        // copied from.
        source = source with { Id = new ObjectId(_nextObjectId++) };
        source = source with { Name = target };

        // Under the target name's own schema, not the source's
        source = source with { Schema = statement.Target.Schema?.Value ?? Catalog.DefaultSchema };

        Catalog.Add(source);
        BindChecks(source, source.QualifiedName);
        BindDefaults(source, source.QualifiedName);
        BuildStorageFor(source);

        // Each ']' is doubled inside the brackets, so a column named a]b becomes [a]]b].
        var columns = string.Join(", ", source.Columns.Select(c => $"[{c.Name.Replace("]", "]]")}]"));

        // A parameter per row rather than a literal per row, so a
        // string is never spliced into the DDL and never needs quoting
        var rows = Query($"SELECT {columns} FROM {statement.Source} FOR SYSTEM_TIME AS OF '{asOfSettled:O}'").Rows;

        // With no rows, the table stays created and empty and no copy transaction is opened.
        if (rows.Count == 0)
        {
            return 0;
        }

        // For three columns this gives "@c0, @c1, @c2".
        var parameters = string.Join(", ", source.Columns.Select((_, i) => $"@c{i}"));
        var insert = $"INSERT INTO [{target.Replace("]", "]]")}] ({columns}) VALUES ({parameters})";

        // Every insert runs under this one transaction, which commits only after the last row.
        using var copy = Transactions.BeginTransaction(ElvitiaIsolationLevel.ReadUncommitted, false);

        foreach (var row in rows)
        {
            var values = new Dictionary<string, ElvitiaValue>(source.Columns.Count);

            for (var i = 0; i < source.Columns.Count; i++)
            {
                // Position i in a row matches @c{i}, because the SELECT listed the columns in
                // source.Columns order.
                values[$"@c{i}"] = row[i];
            }

            Engine.Execute(insert, copy, values);
        }

        copy.Commit();

        return rows.Count;
    }

    /// <summary>
    /// Bind a table's column defaults and register them with the engine.
    /// </summary>
    private void BindDefaults(CatalogTable table, string source)
    {
        var bound = new Dictionary<PathId, AlnoVio.Sql.Binding.BoundExpression>();

        foreach (var column in table.Columns)
        {
            // Columns with no default are skipped, and so are computed ones.
            if (column.Default is null || column.IsComputed)
            {
                continue;
            }

            var bind = new Binder(Catalog, source, null, null);
            var statement = bind.BindDefault(table, column);

            // Bound exactly as written. One that fails to bind was caught
            // by the CREATE TABLE that declared it; here there is nothing
            // left to do but say so.
            if (!statement.IsValid || statement.Command is not BoundSelect { Outputs: [var output] } || output.Value is null)
            {
                throw new ElvitiaQueryException(
                    $"the default on '{column.Name}' of '{table.QualifiedName}' does not bind: {string.Join("; ", statement.Diagnostics.Select(d => d.Message))}");
            }

            bound[column.Path] = output.Value;
        }

        // The engine is handed defaults only when at least one column has one.
        if (bound.Count > 0)
        {
            Engine.Defaults.Add(table, bound);
        }
    }

    /// <summary>
    /// Bind a table's stored CHECK constraints against its current version
    /// and register them with the engine, so the INSERT/UPDATE filter
    /// enforces them from this point on.
    /// </summary>
    private void BindChecks(CatalogTable table, string source)
    {
        // A table with no checks registers nothing with the engine.
        if (table.Checks.Count == 0)
        {
            return;
        }

        var bound = new List<BoundCheck>(table.Checks.Count);

        foreach (var stored in table.Checks)
        {
            var bind = new Binder(Catalog, source, null, null);
            var statement = bind.BindCheck(table, stored.Condition);

            // A CHECK that does not bind was already a legal predicate at
            // CREATE TABLE, so failing to re-bind it here means the table
            // was opened against a database whose objects no longer line
            // up - a defect, not a user error, hence the exception
            if (!statement.IsValid || statement.Command is not BoundSelect select || select.Where is null)
            {
                throw new ElvitiaQueryException(
                    $"check constraint '{stored.Name}' on '{table.QualifiedName}' does not bind: {string.Join("; ", statement.Diagnostics.Select(d => d.Message))}");
            }

            bound.Add(new BoundCheck(stored.Name, CheckConstraints.ToSlots(select.Where, table)));
        }

        Engine.Checks.Add(table, bound);
    }

    /// <summary>
    /// Stage a catalog entry on the transaction that created or dropped it.
    /// </summary>
    private void Persist(ElvitiaTransaction transaction, CatalogEntry entry)
    {
        var store = CatalogHeap(transaction);
        SavePathsIfGrown(transaction, store);

        if (_indexDebts.TryGetValue(entry.Object.Id.Value, out var debts) && debts.Count > 0)
        {
            // The object's accumulated, never-returned index pages ride every
            // row it produces from here
            entry = entry with { DroppedIndexes = debts };
        }

        store.Save(transaction, entry);
    }

    /// <summary>
    /// Write the grown path dictionary ahead of the entry that holds
    /// their ids.
    /// </summary>
    private void SavePathsIfGrown(ElvitiaTransaction transaction, CatalogStore store)
    {
        // _storedPathCount holds the count from the last save or from restore, so an equal count
        // means there is nothing new to write.
        if (Catalog.Paths.Count == _storedPathCount)
        {
            return;
        }
        // The count is taken from the snapshot itself, so paths minted after it still count as
        // unsaved next time.
        var snapshot = Catalog.Paths.Snapshot();
        try
        {
            store.SavePaths(transaction, snapshot);
        }
        catch (AlnoVio.Transactions.WriteConflictException)
        {
            // Another writer (a maintenance transaction, say) committed its own snapshot of the
            // record after this one began; the paths stay unsaved and the next commit writes them.
            return;
        }
        _storedPathCount = snapshot.Count;
    }

    private void PersistPathsBeforeCommit(ElvitiaTransaction transaction)
    {
        // With no stored catalog yet, the paths are left for the first Persist, which founds the
        // store and saves them ahead of its entry.
        if (Catalog.Paths.Count == _storedPathCount || Superblock.Current.CatalogRoot.IsNone)
        {
            return;
        }

        SavePathsIfGrown(transaction, CatalogHeap(transaction));
    }

    /// <summary>
    /// The catalog as it stands inside the transaction, for a temporal reader.
    /// </summary>
    /// <remarks>
    /// <paramref name="includeLive"/> adds every live object whose name the
    /// stored catalog does not already answer to.
    /// </remarks>
    /// <returns>
    /// The stored catalog's dictionary, or the live one when the store holds
    /// no paths.
    /// </returns>
    private SqlCatalog HistoricalCatalog(ElvitiaTransaction transaction, bool includeLive = true)
    {
        var contents = CatalogHeap(transaction).Load(transaction);

        var historical = new SqlCatalog(
            contents.Paths.Count > 0 ? PathDictionary.FromSnapshot(contents.Paths) : Catalog.Paths,
            Catalog.DefaultSchema,
            0);

        foreach (var entry in contents.Entries)
        {
            historical.Add(entry.Object);
        }

        if (!includeLive)
        {
            return historical;
        }

        // Keys are schema-qualified and case-insensitive. A stored object wins over a live one
        // with the same qualified name.
        var settled = historical.Objects
            .Select(o => o.Schema + "." + o.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var live in Catalog.Objects)
        {
            if (settled.Add(live.Schema + "." + live.Name))
            {
                historical.Add(live);
            }
        }

        return historical;
    }

    /// <summary>
    /// The catalog store for this database, opening the existing chain or
    /// founding it, remembering it for every later change.
    /// </summary>
    private CatalogStore CatalogHeap(ElvitiaTransaction transaction)
    {
        if (_catalog is not null)
        {
            return _catalog;
        }

        var root = Superblock.Current.CatalogRoot;
        if (!root.IsNone)
        {
            return _catalog = OpenStoredCatalog(Superblock.Current.CatalogRoot);
        }
        // The store is founded inside the caller's transaction. Its root reaches the superblock
        // only through RecordCatalogRoot, after the commit.
        var store = CatalogStore.Create(_pool, _mutator, _allocator, transaction, Transactions.CommitLog);
        return _catalog = store;
    }

    private void RecordCatalogRoot()
    {
        var store = _catalog;
        // The superblock is rewritten only when the root has actually changed.
        if (store is not null && Superblock.Current.CatalogRoot != store.FirstPage)
        {
            Superblock.RecordCatalogRoot(store.FirstPage);
        }
    }

    /// <summary>
    /// Open the store a previous commit pointed at &#x2014; for tooling
    /// that has found a root page through the superblock and wants to
    /// read the catalog's own history back rather than the live view.
    /// </summary>
    public CatalogStore OpenStoredCatalog(PageId root)
        => CatalogStore.Open(_pool, _mutator, _allocator, root, Transactions.CommitLog);

    /// <summary>
    /// Only seekable indexes have their roots recorded in the entry.
    /// </summary>
    private static IReadOnlyDictionary<string, PageId> RootsOf(TableIndexes indexes)
        => indexes.Seekable.ToDictionary(index => index.Definition.Name, index => index.Index.RootPageId);

    /// <summary>Parse a CREATE INDEX statement, backfill the index, and register it.</summary>
    public CatalogIndex CreateIndex(string ddl)
    {
        using var ddlScope = _ddl.EnterScope();
        return CreateIndexUnderGate(ddl);
    }

    private CatalogIndex CreateIndexUnderGate(string ddl)
    {
        // The right to alter the table is demanded before the index is built.
        if (SqlParser.ParseStatement(ddl) is CreateIndexStatement target &&
            target.Target is { } targetName &&
            Catalog.TryResolve(targetName, out var targetObject))
        {
            DemandAlter(targetObject);
        }

        // The builder backfills the index, installs it on the live heap, and
        // stages its catalog entry through Persist.
        var index = IndexBuilder.Create(
            ddl,
            Catalog,
            Transactions,
            _pool,
            _mutator,
            _allocator,
            _heaps,
            _indexes,
            Persist);
        // The builder has committed by now, so the root recorded here cannot be undone by a
        // rollback.
        RecordCatalogRoot();
        return index;
    }

    public ElvitiaTransaction BeginTransaction(bool readOnly = false) =>
        Transactions.BeginTransaction(ElvitiaIsolationLevel.ReadUncommitted, readOnly);

    /// <summary>
    /// Parse and execute a DROP TABLE or DROP INDEX.
    /// </summary>
    /// <returns>False if there was nothing to drop (and IF EXISTS was used).</returns>
    public bool Drop(string ddl)
    {
        ArgumentNullException.ThrowIfNull(ddl);
        using var ddlScope = _ddl.EnterScope();
        // Any statement other than a DROP fails this cast.
        return DropUnderGate((DropStatement)SqlParser.ParseStatement(ddl));
    }
}
