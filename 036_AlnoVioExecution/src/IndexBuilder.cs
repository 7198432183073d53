using AlnoVio.Buffers;
using AlnoVio.Heap;
using AlnoVio.Indexing;
using AlnoVio.Paging;
using AlnoVio.Primitives;
using AlnoVio.Records;
using AlnoVio.Recovery;
using AlnoVio.Security;
using AlnoVio.Sql.Ast;
using AlnoVio.Sql.Catalog;
using AlnoVio.Sql.Syntax;
using AlnoVio.Transactions;
using AlnoVio.Values;
using SortDirection = AlnoVio.Sql.Ast.SortDirection;

namespace AlnoVio.Execution;

/// <summary>
/// Creates a <c>CREATE [UNIQUE] INDEX</c> on an existing table. The index is
/// built and backfilled while it is still private to the builder, checked
/// for uniqueness where declared, then published and persisted inside the
/// transaction that built it.
/// </summary>
public static class IndexBuilder
{
    /// <summary>
    /// Parses <paramref name="ddl"/>, builds and backfills the index, publishes it
    /// on the table's entry in <paramref name="indexes"/>, adds the updated table
    /// to <paramref name="catalog"/> and hands the catalog entry to
    /// <paramref name="persist"/> before the building transaction commits.
    /// </summary>
    public static CatalogIndex Create(
        string ddl, SqlCatalog catalog, TransactionManager transactions,
        BufferPool pool, PageMutator mutator, PageAllocator allocator,
        IReadOnlyDictionary<uint, HeapFile> heaps, IDictionary<uint, TableIndexes> indexes,
        Action<ElvitiaTransaction, CatalogEntry>? persist = null)
    {
        ArgumentNullException.ThrowIfNull(ddl);
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(transactions);
        ArgumentNullException.ThrowIfNull(heaps);
        ArgumentNullException.ThrowIfNull(indexes);

        // Anything that is not a CREATE INDEX fails here, before the catalog, heaps or indexes are
        // touched.
        CreateIndexStatement statement = SqlParser.ParseStatement(ddl)
            as CreateIndexStatement ?? throw new ElvitiaQueryException("not a CREATE INDEX statement");

        CatalogTable table = Resolve(catalog, statement);
        CatalogIndex definition = Define(table, statement);
        IReadOnlyList<PathId> paths = table.PathsOf(definition)
            ?? throw new ElvitiaQueryException($"'{definition.Name}' names a column '{table.Name}' lacks");
        // Both lookups happen before the transaction begins, so a table with no heap or index
        // entry fails with nothing to undo.
        HeapFile heap = heaps[table.Id.Value];
        TableIndexes entry = indexes[table.Id.Value];

        using ElvitiaTransaction transaction = transactions.BeginTransaction(ElvitiaIsolationLevel.ReadCommitted, false);

        // Uniqueness first, over the rows the building transaction sees; rows
        // written while the build runs are checked again before publication.
        if (definition.IsUnique)
        {
            // This check runs before PathIndex.Create, so a duplicate among the visible rows fails
            // before any index pages are allocated.
            DemandDistinct(definition, table, paths, heap, transaction, transactions.CommitLog);
        }

        PathIndex index = PathIndex.Create(
            pool, mutator, allocator, table.Id, paths, IndexDirections.Of(definition), definition.IsUnique,
            transaction.Xid, table.CoveringPathsOf(definition, paths));
        TableIndex built = new(definition, index);

        // This flag decides the catch below: once the build is published it is never abandoned,
        // even if persisting or committing fails later.
        bool published = false;
        // The build is registered before the backfill. Writes that land during the scan are what
        // the second uniqueness check, under the write lock, has to cover.
        entry.BeginBuild(built);
        try
        {
            Backfill(index, table, heap);

            // The copy gets a fresh Indexes list, so the original table keeps its old list if
            // anything below throws.
            CatalogTable updated = table with { };
            updated = updated with { Indexes = [.. table.Indexes, definition] };

            // The write lock spans both the check and the publication, so no write can slip in
            // between them.
            using (entry.ForWriting())
            {
                // Rows written while the build ran are checked under the
                // write lock, just before publication.
                if (definition.IsUnique)
                {
                    DemandDistinctIn(definition, table, paths, built.Index, heap, transactions);
                }

                entry.Publish(built, updated);
                published = true;
            }

            // Attached to the heap only once published.
            entry.AttachTo(heap);

            // The catalog only ever sees the updated table after the index is published.
            catalog.Add(updated);
            indexes[table.Id.Value] = entry;

            // Persisted inside the open transaction, with the root page of
            // every seekable index of the table.
            persist?.Invoke(transaction,
                new CatalogEntry(updated, heap.FirstPage, entry.Seekable.ToDictionary(
                    entry => entry.Definition.Name, entry => entry.Index.RootPageId)));

            transaction.Commit();
            return definition;
        }
        catch
        {
            // A failure in persist or Commit arrives here with published set, so the published
            // index stays and only the transaction rolls back.
            if (!published)
            {
                // An unpublished build is abandoned; its writes roll back
                // with the transaction.
                entry.AbandonBuild(built);
            }
            throw;
        }
    }

    /// <summary>
    /// The table the statement names; an unknown name, or a name that is
    /// not a table, is rejected.
    /// </summary>
    private static CatalogTable Resolve(SqlCatalog catalog, CreateIndexStatement statement)
    {
        if (!catalog.TryResolve(statement.Target, out CatalogObject? resolved))
        {
            throw new ElvitiaQueryException($"'{Render(statement.Target)}' does not exist");
        }
        return resolved as CatalogTable
            ?? throw new ElvitiaQueryException($"'{Render(statement.Target)}' is not a table");
    }

    /// <summary>
    /// Resolves the key columns against the table as it stands: the index
    /// name must be new, every column must exist and be named once, and at
    /// least one column must be given. Names compare ASCII-case-insensitively.
    /// </summary>
    private static CatalogIndex Define(CatalogTable table, CreateIndexStatement statement)
    {
        SqlKeywords.AsciiIgnoreCaseComparer comparer = SqlKeywords.AsciiIgnoreCaseComparer.Instance;
        // Any option at all is rejected, rather than ignored.
        if (statement.Options is { Count: > 0 })
        {
            throw new ElvitiaQueryException($"'{statement.Name.Value}': index options are not supported");
        }
        // Index names only have to be unique within this table.
        foreach (CatalogIndex existing in table.Indexes)
        {
            if (comparer.Equals(existing.Name, statement.Name.Value))
            {
                throw new ElvitiaQueryException($"'{table.QualifiedName}' already has an index '{statement.Name.Value}'");
            }
        }

        List<(string Column, SortDirection Direction)> columns = new(statement.Columns.Count);
        foreach (IndexColumn source in statement.Columns)
        {
            CatalogColumn? resolved = null;
            // The table's spelling of the column is kept. A statement naming "ID" for a column
            // stored as "id" records "id".
            if (!table.TryGetColumn(source.Name.Value, out resolved))
            {
                throw new ElvitiaQueryException($"'{table.QualifiedName}' has no column '{source.Name.Value}'");
            }
            // Duplicates compare by canonical name, so (a, A) is rejected.
            if (columns.Exists(existing => comparer.Equals(existing.Column, resolved.Name)))
            {
                throw new ElvitiaQueryException($"'{statement.Name.Value}' names column '{resolved.Name}' more than once");
            }
            columns.Add((resolved.Name, source.Direction));
        }
        // This is checked after the loop, so an empty column list reaches this point with nothing
        // resolved.
        if (columns.Count == 0)
        {
            throw new ElvitiaQueryException($"'{statement.Name.Value}' has no key columns");
        }

        return new CatalogIndex(statement.Name.Value, columns, statement.IsUnique, false);
    }

    /// <summary>
    /// Inserts the key of every row version with a fully defined key in one
    /// sorted bulk insert. Backfill runs while the index is still private to
    /// the builder.
    /// </summary>
    private static void Backfill(PathIndex index, CatalogTable table, HeapFile heap)
    {
        // The token grants access to this table only.
        AccessToken token = AccessToken.Grant([table.Id], [table.Id]);

        List<ElvitiaValue[]> keys = new(1024);
        List<Rid> rids = new(1024);
        // A covering index also stores the values of its covered paths.
        var covering = index.CoveringPaths is { Count: > 0 } ? new List<ElvitiaValue[]>(1024) : null;
        // Every stored version is scanned, not a snapshot. Versions that are dead or not yet
        // visible also get entries, which is why DemandDistinctIn probes each rid.
        heap.ScanEveryVersion(ref token, (rid, record) =>
        {
            // An overflowed payload is resolved before the key is projected.
            byte[] payload = RecordAccessor.IsPayloadOverflowed(record)
                ? heap.ResolvePayload(record, heap.Schema)
                : [];
            ElvitiaValue[] key = index.KeyOfRecord(record, heap.Schema, payload);
            // A key with any undefined component is not indexed. DemandDistinct and Binds skip the
            // same keys.
            if (Array.Exists(key, value => value.IsUndefined))
            {
                return true;
            }
            keys.Add(key);
            rids.Add(rid);
            covering?.Add(index.CoveringOfRecord(record, heap.Schema, payload));
            return true;
        });

        // With no indexable rows the index stays empty and InsertSorted is not called.
        if (keys.Count == 0)
        {
            return;
        }

        index.InsertSorted(keys, rids, default(Xid), covering);
    }

    /// <summary>
    /// Rejects <paramref name="definition"/> when the rows visible to the
    /// building transaction already hold one key more than once. A row with
    /// an undefined key is skipped, as the index skips it.
    /// </summary>
    private static void DemandDistinct(CatalogIndex definition, CatalogTable table,
        IReadOnlyList<PathId> paths, HeapFile heap,
        ElvitiaTransaction transaction, CommitLog commitLog)
    {
        // Keys compare by their encoded bytes.
        HashSet<byte[]> seen = new(KeyBytes.Instance);
        // This scan is snapshot-bound, unlike the backfill, so only rows visible to the building
        // transaction are compared.
        AccessToken token = AccessToken.Grant([table.Id], [table.Id]);
        heap.Scan(ref token, transaction.Snapshot, commitLog, (_, record) =>
        {
            ElvitiaValue[] key = KeyOf(record, paths, heap.Schema);
            if (Array.Exists(key, value => value.IsUndefined))
            {
                return true;
            }
            // Encoding makes a composite key one byte string, so (1, 2) and (1, 2) collide as a
            // single set entry.
            if (!seen.Add(KeyEncoder.EncodeComposite(key)))
            {
                throw new ElvitiaQueryException(
                    $"'{definition.Name}' on '{table.QualifiedName}' cannot be unique: the rows "
                    + $"already hold {Describe(key)} more than once");
            }
            return true;
        });
    }

    /// <summary>
    /// Checks the built index's own entries: within each run of equal keys,
    /// at most one version that is neither absent nor dead may bind.
    /// </summary>
    private static void DemandDistinctIn(CatalogIndex definition, CatalogTable table,
        IReadOnlyList<PathId> paths, PathIndex index, HeapFile heap, TransactionManager transactions)
    {
        using ElvitiaTransaction transaction = transactions.BeginTransaction(ElvitiaIsolationLevel.ReadCommitted, true);
        AccessToken token = AccessToken.Grant([table.Id], [table.Id]);
        CommitLog commitLog = transactions.CommitLog;
        byte[]? current = null;
        Rid firstSeen = Rid.None;
        foreach ((byte[] key, Rid rid) in index.Entries())
        {
            // Equal keys form a run. A new key starts a fresh run with no live version recorded
            // yet.
            if (current is null || !((ReadOnlySpan<byte>)key).SequenceEqual(current))
            {
                current = key;
                firstSeen = Rid.None;
            }
            // The probe uses a snapshot taken under the write lock, so it also sees rows committed
            // during the backfill.
            if (heap.Probe(in token, rid, transaction.Snapshot, commitLog) is VersionPresence.Missing or VersionPresence.Dead)
            {
                continue;
            }
            // The first live version of a run is only remembered; a conflict needs a second one.
            if (firstSeen == Rid.None)
            {
                firstSeen = rid;
            }
            else if (Binds(heap, in token, transaction, commitLog, paths, firstSeen)
                && Binds(heap, in token, transaction, commitLog, paths, rid))
            {
                // Both versions of the run bind, so the key is held twice.
                throw new ElvitiaQueryException(
                    $"'{definition.Name}' on '{table.QualifiedName}' was not built: it cannot be unique, "
                    + "because two live rows hold the same value. A row written while the index was being "
                    + "built is the likely one -- a build maintains the index from the moment it starts, "
                    + "but an index that has not finished cannot refuse anything, so the check happens "
                    + "here. Nothing was published.");
            }
        }
    }

    /// <summary>Whether the version at <paramref name="rid"/> binds the
    /// uniqueness check: a version <paramref name="reader"/> cannot read
    /// counts as binding; a readable one binds when its key is fully
    /// defined.</summary>
    private static bool Binds(HeapFile heap, in AccessToken token, ElvitiaTransaction reader,
        CommitLog commitLog, IReadOnlyList<PathId> paths, Rid rid)
    {
        // A version the reader cannot see may still commit, so it counts against uniqueness.
        if (!heap.TryReadVisible(in token, rid, reader.Snapshot, commitLog, out byte[] record))
        {
            return true;
        }
        // A readable version with an undefined component never binds, matching the rows Backfill
        // skips.
        return !Array.Exists(KeyOf(record, paths, heap.Schema), value => value.IsUndefined);
    }

    /// <summary>The key of <paramref name="record"/> on <paramref name="paths"/>;
    /// a missing value is undefined.</summary>
    private static ElvitiaValue[] KeyOf(ReadOnlySpan<byte> record, IReadOnlyList<PathId> paths, RecordSchema schema)
    {
        ElvitiaValue[] key = new ElvitiaValue[paths.Count];
        for (int position = 0; position < paths.Count; position++)
        {
            // A path missing from the record yields Undefined rather than failing.
            key[position] = RecordAccessor.TryGetValue(record, schema, paths[position], out ElvitiaValue value)
                ? value : ElvitiaValue.Undefined;
        }
        return key;
    }

    /// <summary>
    /// Byte-for-byte equality of encoded keys.
    /// </summary>
    private sealed class KeyBytes : IEqualityComparer<byte[]>
    {
        public static readonly KeyBytes Instance = new();

        /// <summary>
        /// Arrays compare by reference by default, and every encoding is a new array, so contents
        /// must be compared.
        /// </summary>
        public bool Equals(byte[]? x, byte[]? y) => x is null ? y is null : y is not null && ((ReadOnlySpan<byte>)x).SequenceEqual(y);

        public int GetHashCode(byte[] obj)
        {
            // Equals accepts null, but hashing a null key is refused.
            ArgumentNullException.ThrowIfNull(obj);
            HashCode hash = default;
            hash.AddBytes(obj);
            return hash.ToHashCode();
        }
    }

    private static string Describe(IReadOnlyList<ElvitiaValue> key) => string.Join(", ", key.Select(value => value.ToString()));

    private static string Render(ObjectName name) => string.Join('.', name.Parts.Select(part => part.Value));
}
