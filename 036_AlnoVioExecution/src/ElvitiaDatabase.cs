using System.Collections.Concurrent;
using AlnoVio.Buffers;
using AlnoVio.Execution.Diagnostics;
using AlnoVio.Execution.Optimization;
using AlnoVio.Heap;
using AlnoVio.Execution.Udf;
using AlnoVio.Indexing;
using AlnoVio.Paging;
using AlnoVio.Primitives;
using AlnoVio.Recovery;
using AlnoVio.Sql.Catalog;
using AlnoVio.Storage;
using AlnoVio.Transactions;
using AlnoVio.Values;
using AlnoVio.Wal;

namespace AlnoVio.Execution;

/// <summary>
/// The database and its embedded API: open, recover, create tables, write and commit, query — without the
/// application ever seeing a frame or a page.
/// </summary>
public sealed partial class ElvitiaDatabase : IAsyncDisposable
{
    private readonly IStorageEnvironment _environment;
    private readonly IStorageDevice _dataDevice;
    private readonly WalManager _log;
    private readonly BufferPool _pool;
    private readonly PageMutator _mutator;
    /// <summary>
    /// One map instance serves the mutator (set in the constructor) and every table's vacuum
    /// (passed in Reclaim), so all of them read and write the same all-visible bits.
    /// </summary>
    private readonly AlnoVio.Heap.VisibilityMap _visibility = new(); // the per-page all-visible bit
    private DroppedObjectReaper _reaper;
    private readonly List<DroppedObject> _pendingDrops = new(); // committed drops awaiting the reaper
    private readonly List<DroppedIndexPages> _pendingIndexDrops = new();
    private readonly ConcurrentDictionary<uint, System.Collections.Immutable.ImmutableList<DroppedIndex>> _indexDebts = new();

    private readonly PageAllocator _allocator;
    private readonly ConcurrentDictionary<uint, HeapFile> _heaps = new();
    private readonly ConcurrentDictionary<uint, TableIndexes> _indexes = new();
    private readonly ConcurrentBag<Vacuum> _vacuums = new(); // every table's reclaimer
    private readonly bool _inPagePruning;
    private readonly bool _automaticPathIndexing;
    private AlnoVio.Indexing.LsmPathIndex? _pathIndex;
    private PathIndexRebuilder? _rebuilder;
    private readonly Lock _pathIndexGate = new();
    private int _storedPathCount;
    private bool _ownsEnvironment;
    private DatabaseLock? _lock; // the file is ours from here until disposal
    private CatalogStore? _catalog;
    private readonly Lock _ddl = new();
    private uint _nextObjectId = 1;
    private BinaryUdfHost? _binaryUdfs;
    private const long StatisticsRefreshFloor = 64; // versions appended before any table re-samples
    private readonly ConcurrentDictionary<uint, (TableStatistics Built, long AtVersions)> _statistics = new();
    private long _statisticsSamples; // fresh samples taken
    private Checkpointer? _checkpointer;
    /// <summary>
    /// Thread-static, so each thread counts its own nesting from zero. Another thread never sees or
    /// adds to this depth.
    /// </summary>
    [ThreadStatic] private static int _dynamicSqlDepth;
    private const int MaxDynamicSqlDepth = 32;
    [ThreadStatic] private static ElvitiaTransaction? _ambient;
    private const string WalSegmentPrefix = "wal-";
    public SessionSettings Session { get; } = new();

    /// <summary>Pool, mutator, allocator, the transaction tables and their manager, as one piece.</summary>
    private sealed record Parts(BufferPool Pool, PageMutator Mutator, PageAllocator Allocator,
        TransactionMaps Maps, TransactionManager Transactions);

    /// <summary>Assembles the pool, mutator, allocator, the transaction tables and their manager over the data device and the log.</summary>
    private static Parts Assemble(
        IStorageDevice dataDevice, WalManager log, DatabaseGeometry geometry, ElvitiaDatabaseOptions options)
    {
        BufferPool pool = geometry.OpenBufferPool(dataDevice, options.BufferFrames);
        PageMutator mutator = new(log);
        PageAllocator allocator = new(pool, mutator, geometry.MapLayout.End, geometry.PageSize);
        // The order is forced by the constructors: the allocator needs the pool and the mutator,
        // and the transaction maps need all three.
        TransactionMaps maps = geometry.OpenTransactionMaps(pool, mutator, allocator);
        return new Parts(pool, mutator, allocator, maps, new TransactionManager(new CommitLog(maps), log, options.Durability));
    }

    private ElvitiaDatabase(
        IStorageEnvironment environment,
        IStorageDevice dataDevice,
        WalManager log,
        Parts parts,
        AlnoVio.Sql.Catalog.SqlCatalog catalog,
        DatabaseGeometry geometry,
        SuperblockRecorder superblock,
        ElvitiaDatabaseOptions options,
        bool ownsEnvironment,
        DatabaseLock? databaseLock)
    {
        _environment = environment;
        _dataDevice = dataDevice;
        _log = log;
        _pool = parts.Pool;
        _mutator = parts.Mutator;
        // Set before the reaper and the vacuums are built, so every page change the mutator makes
        // can reach the all-visible bits.
        _mutator.Visibility = _visibility;
        _allocator = parts.Allocator;
        _ownsEnvironment = ownsEnvironment;
        _lock = databaseLock;
        Geometry = geometry;
        Superblock = superblock;
        Options = options;
        Maps = parts.Maps;
        Transactions = parts.Transactions;
        Catalog = catalog;
        // A missing retention becomes zero, which by the Retention contract keeps every possible
        // snapshot.
        Retention = new RetentionHorizon(options.Retention ?? TimeSpan.Zero);
        _inPagePruning = options.InPagePruning;
        _automaticPathIndexing = options.AutomaticPathIndexing;
        // A transaction that interned a string persists the dictionary as its last act before commit.
        Transactions.BeforeCommit = PersistPathsBeforeCommit;
        // Demand-based reachability: refuse only a statement whose answer really would resolve
        // against a version the vacuum has already given back.
        Engine = new QueryEngine(Catalog, Transactions, table => _heaps[table.Id.Value])
        {
            Indexes = table => _indexes[table.Id.Value],
            Statistics = SampledStatistics,
            CatalogAsOf = transaction => HistoricalCatalog(transaction, includeLive: true),
            DemandReachable = DemandReachable,
            Authorizer = new CatalogAuthorizer(Catalog, Engine?.Principal ?? "dbo"),
            MemoryLimit = options.MemoryLimit,
        };
        _reaper = new DroppedObjectReaper(
            Transactions, Retention, _allocator,
            // An object id names the object whatever it is; the registry is what knows which it is.
            storage: id =>
            {
                // A null heap and an empty tree list both mean "nothing of that kind to give
                // back". They are not an error.
                HeapFile? heap = _heaps.TryGetValue(id.Value, out HeapFile? h) ? h : null;   // not every object has heap pages
                IReadOnlyList<BTree> trees = _indexes.TryGetValue(id.Value, out TableIndexes? tables)
                    ? new List<BTree>(tables.Seekable.Select(index => index.Index.Tree))
                    : (IReadOnlyList<BTree>)Array.Empty<BTree>();
                return (heap, trees);
            },
            // Forget the in-memory object so a resolve after this point refuses at once, whatever the earlier check saw.
            forget: id =>
            {
                _heaps.TryRemove(id.Value, out _);
                _indexes.TryRemove(id.Value, out _);

                // Forget durably too, in its own transaction: leaving the row would keep naming an
                // object whose pages have been given back.
                using ElvitiaTransaction system = Transactions.BeginTransaction();
                CatalogHeap(system).Forget(system, id);
                system.Commit();
                RecordCatalogRoot();
            },
            // The index's tree, over exactly the pages it drops.
            tree: (table, root) => new BTree(_pool, _mutator, _allocator, table, root),
            // The reaper's own settlements, which name a table and an index root.
            forgetIndex: (DroppedIndexPages settled) =>
            {
                ObjectId table = settled.Table;

                // The settled index is no longer a debt of its table.
                _indexDebts.AddOrUpdate(table.Value,
                    _ => System.Collections.Immutable.ImmutableList<DroppedIndex>.Empty,
                    (_, debts) => debts.RemoveAll(debt => debt.Root == settled.Root));

                // A settlement after its table left the catalog has nothing to record.
                if (!_indexes.TryGetValue(table.Value, out TableIndexes? indexes) ||
                    !_heaps.TryGetValue(table.Value, out AlnoVio.Heap.HeapFile? heap) ||
                    Catalog.Objects.OfType<CatalogTable>().FirstOrDefault(t => t.Id == table) is not { } durable)
                {
                    // The debt was already cleared above, so returning early here leaves no stale
                    // debt behind.
                    return;
                }

                using ElvitiaTransaction system = Transactions.BeginTransaction();
                // Rewrites the table's row with the roots it has now, so the settled root is no
                // longer named durably.
                Persist(system, new CatalogEntry(durable, heap.FirstPage, RootsOf(indexes)));
                system.Commit();
                RecordCatalogRoot();
            });
        Maintenance.Add(_reaper);
        // The constraint service: reads go through the registries, not the caller's heap.
        Engine.References = new ForeignKeys(Catalog,
            table => _heaps[table.Id.Value], table => _indexes[table.Id.Value], Transactions.CommitLog,
            Engine.Checks, Engine.Defaults);

        // The per-page LSN map, starting at the log's filled boundary.
        PageLsns = new PageLsnMap(log.FilledThrough);
        _mutator.PageLsns = PageLsns;
        Maintenance.Add(new WalSpareBuilder(log));

        // The checkpointer's cadence bounds the redo work a crash costs without anyone asking.
        TimeSpan cadence = options.CheckpointInterval ?? TimeSpan.FromSeconds(30);
        // A zero or negative cadence turns off the checkpointer, and with it the archiver and the
        // recycler, which depend on it. Archive then stays null.
        if (cadence > TimeSpan.Zero)
        {
            Checkpointer checkpointer = new(_pool, log, Transactions, cadence)
            {
                Recorder = Superblock,  // the redo floor is recorded to the file only by a checkpoint
            };
            _checkpointer = checkpointer;
            Maintenance.Add(checkpointer);
            WalArchive? walArchive = null;
            if (options.WalArchive is { } walArchiveStorage)
            {
                walArchive = new WalArchive(walArchiveStorage);
                // A constructor cannot await, so this blocks. The archive is loaded before the
                // archiver that uses it is registered.
                walArchive.LoadAsync().AsTask().GetAwaiter().GetResult();
                Maintenance.Add(new WalArchiver(_environment, options.WalSegmentSize, checkpointer, walArchive));
            }
            Archive = walArchive;
            Maintenance.Add(new WalRecycler(log, checkpointer, options.WalRetention ?? WalRetention.Default, walArchive));
        }
        // Dirty pages are written back between checkpoints, so a long load never runs the pool out of clean frames.
        Maintenance.Add(new BackgroundWriter(_pool, log));
        // The log barrier runs whether or not checkpoints are enabled.
        Maintenance.Add(new LogBarrier(log, options.Durability, options.FlushDelay ?? TimeSpan.FromMilliseconds(20)));
        // Every loop is registered before this point. Without BackgroundMaintenance, none of them
        // runs until the caller starts Maintenance.
        if (options.BackgroundMaintenance) Maintenance.Start();
    }

    /// <summary>Where the database's pages live in its file.</summary>
    public DatabaseGeometry Geometry { get; }

    public SuperblockRecorder Superblock { get; }
    public ElvitiaDatabaseOptions Options { get; }

    /// <summary>The transaction tables — the one thing recovery has to restore before anything else runs.</summary>
    public TransactionMaps Maps { get; }

    /// <summary>Begins, commits, rolls back.</summary>
    public TransactionManager Transactions { get; }

    /// <summary>The catalogue whose parse runs the statements — created from opts.DefaultSchema.</summary>
    public SqlCatalog Catalog { get; }

    /// <summary>Parse-analyse-plan-compile-execute, against this database.</summary>
    public QueryEngine Engine { get; }

    /// <summary>Where the write-ahead log has been filled to.</summary>
    public Lsn LogPosition => _log.FilledThrough;

    /// <summary>How many group flushes the log has made.</summary>
    public long LogFlushes => _log.FlushCount;

    /// <summary>How many log barriers have completed.</summary>
    public long LogBarriers => _log.BarrierCount;

    /// <summary>The page allocator — exposed for callers that reap pages this process allocated but whose transaction never committed.</summary>
    public PageAllocator Allocator => _allocator;

    /// <summary>What the redo pass did, if the file held a log page.</summary>
    public RecoveryResult? Recovered { get; private init; }

    /// <summary>Gathers the database's counters into one snapshot and publishes it.</summary>
    public DatabaseStatistics Statistics()
    {
        long versionsAppended = 0, pagesFreedByVacuum = 0, pagesPendingFree = 0, versionsPrunedInPlace = 0;
        // The heaps are enumerated while they keep changing, so these totals are not one atomic
        // moment.
        foreach (HeapFile heap in _heaps.Values)        // the file's tables are a few, not many thousand
        {
            versionsAppended += heap.VersionsAppended;
            pagesFreedByVacuum += heap.PagesFreed;
            pagesPendingFree += heap.PendingFreeCount;
            versionsPrunedInPlace += heap.VersionsPrunedInPlace;
        }
        // These stay at zero when checkpoints are turned off.
        long checkpoints = _checkpointer?.Completed ?? 0;
        TimeSpan checkpointLast = _checkpointer?.LastDuration ?? TimeSpan.Zero;
        int checkpointPages = _checkpointer?.LastPagesWritten ?? 0;
        var snapshot = new DatabaseStatistics(
            Transactions.Commits, Transactions.RollBacks, Transactions.ActiveCount,
            Transactions.OldestVisibleXid.Value, versionsAppended, _log.FilledThrough.Value,
            _log.FlushCount, _pool.Hits, _pool.Misses, _pool.Evictions, _allocator.AllocatedCount,
            Transactions.NextXid.Value, Maps.PagesUsed, _pool.MisstampedWriteBacks, _pool.UnchecksummedWriteBacks,
            checkpoints, checkpointLast, checkpointPages,
            pagesFreedByVacuum, pagesPendingFree, versionsPrunedInPlace);
        AlnoVioEventSource.Log.Publish(snapshot);
        return snapshot;
    }

    /// <summary>Every table's reclaimer.</summary>
    public IReadOnlyList<Vacuum> Vacuums => _vacuums.ToArray();

    /// <summary>The instant the vacuum has reclaimed through, as UTC ticks; 0 until anything has run.</summary>
    public long ReclaimedThroughTicks =>
        _vacuums.Count == 0 ? 0 : _vacuums.Max(vacuum => vacuum.ReclaimedThroughTicks);

    /// <summary>
    /// Refuses a time-travel read whose instant the vacuum has already reclaimed through. On a database that
    /// never vacuumed, this is a no-op.
    /// </summary>
    public void DemandReachable(DateTimeOffset asOf)
    {
        // Read once, so the check and the error message report the same instant.
        long reclaimedThrough = ReclaimedThroughTicks;
        // Zero means nothing has been reclaimed yet. Only an instant strictly after the
        // reclaimed-through instant is answerable. An instant equal to it is refused, which is why
        // the earliest answerable instant is one tick later.
        if (reclaimedThrough == 0 || asOf.UtcTicks > reclaimedThrough) return;

        DateTimeOffset earliest = new DateTimeOffset(reclaimedThrough, TimeSpan.Zero).AddTicks(1);
        throw new InvalidOperationException(
            $"AS OF '{asOf.UtcDateTime:O}' is no longer reachable: the vacuum has reclaimed the " +
            $"versions that instant needed. The earliest instant this database can still answer for " +
            $"is '{earliest.UtcDateTime:O}'. Set {nameof(ElvitiaDatabaseOptions.Retention)} to keep a " +
            $"window open.");
    }

    /// <summary>How many heap versions have had their dead storage returned in place (in-page pruning).</summary>
    public long VersionsPrunedInPlace => _heaps.Values.Sum(heap => heap.VersionsPrunedInPlace);

    /// <summary>
    /// How far back a past instant stays readable.
    /// Zero (the default) keeps every possible snapshot; the log archive is the way to keep them past this.
    /// </summary>
    public RetentionHorizon Retention { get; }

    /// <summary>A table's heap gets its reclaimer when it comes into being: created, reopened, or recovered.</summary>
    private void Reclaim(HeapFile heap, CatalogTable table)
    {
        // The schema is set before pruning is enabled and before the vacuum is registered. This
        // way neither can see the heap without it.
        heap.Schema = TableRecordSchema.For(table);  // in-page pruning needs the schema to form tombstones
        if (_inPagePruning)
            heap.Pruning = _ => new PruningContext(PruningHorizon(), Transactions.CommitLog);
        Vacuum vacuum = new(heap, Transactions, "vacuum(" + table.QualifiedName + ")",
            retention: Retention, visibility: _visibility);
        _vacuums.Add(vacuum);
        Maintenance.Add(vacuum);
    }

    /// <summary>
    /// The optimizer's distributions: a sample the first time a statement plans against the table, the same
    /// sample after that until the heap has appended far more versions than the sample covered.
    /// </summary>
    private TableStatistics SampledStatistics(CatalogTable table)
    {
        HeapFile heap = _heaps[table.Id.Value];
        long versions = heap.VersionsAppended;      // monotone: rolled-back appends count too
        // Reuse the sample while growth stays within a quarter of the sampled count plus the
        // floor. For example, a sample taken at 1000 versions lasts until 1000 + 1000/4 + 64 =
        // 1314, and one taken at 0 lasts until 64.
        if (_statistics.TryGetValue(table.Id.Value, out (TableStatistics Built, long AtVersions) cached) &&
            versions - cached.AtVersions <= cached.AtVersions / 4 + StatisticsRefreshFloor)
            return cached.Built;

        TableStatistics built = TableStatistics.Sample(heap);
        // Two planners may sample the same table at once. The last write wins, and both samples
        // are counted.
        _statistics[table.Id.Value] = (built, versions);
        Interlocked.Increment(ref _statisticsSamples);
        return built;
    }

    /// <summary>How many fresh statistics samples have been taken.</summary>
    public long StatisticsSamples => Interlocked.Read(ref _statisticsSamples);

    /// <summary>The oldest xid a pruning decider must still treat as alive: the oldest visible xid, clamped by the
    /// retention horizon against the next xid.</summary>
    private Xid PruningHorizon() => Retention.Clamp(Transactions.OldestVisibleXid, Transactions.NextXid);

    /// <summary>The background loops: WAL spares, checkpoints, the log archiver, the reclaimers. Started at open only
    /// when <see cref="ElvitiaDatabaseOptions.BackgroundMaintenance"/> asks.</summary>
    public MaintenanceLoop Maintenance { get; } = new();

    /// <summary>
    /// Begins a fresh database in an environment the program owns (typically <c>DiskEmulatedEnvironment</c>).
    /// </summary>
    public static ValueTask<ElvitiaDatabase> CreateInMemoryAsync(
        IStorageEnvironment environment, IStorageDevice dataDevice, ElvitiaDatabaseOptions options = default, CancellationToken cancellationToken = default) =>
        CreateCoreAsync(environment, dataDevice, Normalise(options), cancellationToken, ownsEnvironment: false, databaseLock: null);

    /// <summary>
    /// Begins a fresh database in <paramref name="directoryPath"/>.
    /// </summary>
    public static async ValueTask<ElvitiaDatabase> CreateAsync(
        string directoryPath, ElvitiaDatabaseOptions options = default, CancellationToken cancellationToken = default)
    {
        DatabaseLock held = DatabaseLock.Acquire(directoryPath);        // no database begins beside a running one
        try
        {
            FileStorageEnvironment environment = new(directoryPath, sectorSize: 4096);
            IStorageDevice dataDevice = await environment.OpenAsync("data.ddb", StorageOpenMode.CreateNew, cancellationToken)
                .ConfigureAwait(false);
            return await CreateCoreAsync(environment, dataDevice, Normalise(options), cancellationToken, ownsEnvironment: true, held).ConfigureAwait(false);
        }
        catch { held.Dispose(); throw; }
    }

    /// <summary>
    /// Opens the database in <paramref name="directoryPath"/> if its <c>data.ddb</c> exists, and creates one
    /// there otherwise.
    /// </summary>
    public static ValueTask<ElvitiaDatabase> OpenOrCreateAsync(
        string directoryPath, ElvitiaDatabaseOptions options = default, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directoryPath);

        return Directory.Exists(directoryPath) && File.Exists(Path.Combine(directoryPath, "data.ddb"))
            ? OpenAsync(directoryPath, options, cancellationToken)
            : CreateAsync(directoryPath, options, cancellationToken);
    }

    /// <summary>
    /// Opens the database in <paramref name="directoryPath"/>: redo-recovers from its WAL, then reads the durable catalog.
    /// </summary>
    public static ValueTask<ElvitiaDatabase> OpenAsync(
        string directoryPath, ElvitiaDatabaseOptions options = default, CancellationToken cancellationToken = default) =>
        OpenAsync(directoryPath, RecoveryTarget.Latest, options, cancellationToken);

    /// <summary>Opens the database in <paramref name="directoryPath"/>, recovering to <paramref name="target"/>.</summary>
    public static async ValueTask<ElvitiaDatabase> OpenAsync(
        string directoryPath, RecoveryTarget target, ElvitiaDatabaseOptions options = default, CancellationToken cancellationToken = default)
    {
        DatabaseLock held = DatabaseLock.Acquire(directoryPath);        // replay owns the file; a second process cannot join it
        // On success the lock passes to the database. The catch below releases it only if the open
        // fails.
        try
        {
            FileStorageEnvironment environment = new(directoryPath, sectorSize: 4096);
            IStorageDevice dataDevice = await environment.OpenAsync(
                "data.ddb", StorageOpenMode.OpenExisting, cancellationToken).ConfigureAwait(false);
            return await OpenAsync(environment, dataDevice, Normalise(options), ownsEnvironment: true, held, cancellationToken, target).ConfigureAwait(false);
        }
        catch { held.Dispose(); throw; }
    }

    /// <summary>Opens a database in an environment the program owns; the redo pass reads both devices.</summary>
    public static ValueTask<ElvitiaDatabase> OpenInMemoryAsync(
        IStorageEnvironment environment, IStorageDevice dataDevice, ElvitiaDatabaseOptions options = default, CancellationToken cancellationToken = default) =>
        OpenAsync(environment, dataDevice, Normalise(options), ownsEnvironment: false, databaseLock: null, cancellationToken, RecoveryTarget.Latest);

    private static async ValueTask<ElvitiaDatabase> OpenAsync(
        IStorageEnvironment environment, IStorageDevice dataDevice, ElvitiaDatabaseOptions options, bool ownsEnvironment, DatabaseLock? databaseLock, CancellationToken cancellationToken, RecoveryTarget target)
    {
        ArgumentNullException.ThrowIfNull(environment);
        ArgumentNullException.ThrowIfNull(dataDevice);
        // The geometry comes from the file before the log opens, because the log is keyed by the
        // database id it carries.
        OpenedDatabase opened = await DatabaseFile.OpenAsync(dataDevice, cancellationToken).ConfigureAwait(false);
        DatabaseGeometry geometry = opened.Geometry;
        WalManager log = await WalManager.OpenAsync(
            environment, options.WalSegmentSize, geometry.DatabaseId, options.Durability, 2,
            cancellationToken).ConfigureAwait(false);

        // Redo first: the logged batches replay onto the data device, then the maps load what is in the map pages.
        Parts parts = Assemble(dataDevice, log, geometry, options);
        RecoveryResult recovery = await new RecoveryManager(dataDevice, geometry.PageSize).RecoverAsync(
            environment, options.WalSegmentSize, geometry.DatabaseId, parts.Transactions, target, cancellationToken).ConfigureAwait(false);
        // Loaded only after redo, so the maps read map pages that replay has already brought up to
        // date.
        parts.Maps.Load();

        // The catalog is read through parts whose maps are loaded, at the root the recorder holds
        // after recovery.
        CatalogContents stored = Read(parts, opened.Recorder.Current.CatalogRoot);
        // An empty stored snapshot starts a fresh dictionary.
        PathDictionary paths = stored.Paths.Count > 0 ? PathDictionary.FromSnapshot(stored.Paths) : new PathDictionary();
        ElvitiaDatabase database = new(environment, dataDevice, log, parts,
            new AlnoVio.Sql.Catalog.SqlCatalog(paths, options.DefaultSchema, 0), geometry, opened.Recorder, options, ownsEnvironment, databaseLock) { Recovered = recovery };

        // Replay the persistent path index from its manifest before restoring the rest.
        if (database.Options.PersistentPathIndex && !database.Superblock.Current.PathIndexManifest.IsNone)
        {
            // The shared index must exist before its manifest can be replayed into it.
            database.SharedPathIndex();
            await database.ReplayPathIndexAsync(cancellationToken).ConfigureAwait(false);
        }

        // Restoring registers every durable table's heap and indexes. Reaping below depends on
        // this having happened.
        database.Restore(stored);
        // Lost-boot reconciliation happens after every durable object has been restored and
        // before any new page is allocated.
        if (database.Options.ReapLeakedPagesOnOpen)
            database.PagesReaped = database._allocator.ReapUnwritten(cancellationToken);
        // Installed last, once the catalog and every object are in place.
        database.InstallBinaryUdfs();
        return database;
    }

    /// <summary>How many pages <see cref="OpenAsync(System.String,ElvitiaDatabaseOptions,System.Threading.CancellationToken)"/> took back from the
    /// boot that lost them — present only when <see cref="ElvitiaDatabaseOptions.ReapLeakedPagesOnOpen"/> asked.</summary>
    public int PagesReaped { get; private set; }

    /// <summary>Takes back pages allocated but never written, for when a crash window did leak something.</summary>
    public int ReapLeakedPages(CancellationToken cancellationToken = default)
    {
        int reaped = _allocator.ReapUnwritten(cancellationToken);
        // This adds to any count taken at open, so PagesReaped is a running total.
        PagesReaped += reaped;
        return reaped;
    }
}
