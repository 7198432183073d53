using AlnoVio.Buffers;
using AlnoVio.Heap;
using AlnoVio.Indexing;
using AlnoVio.Json;
using AlnoVio.Paging;
using AlnoVio.Primitives;
using AlnoVio.Records;
using AlnoVio.Recovery;
using AlnoVio.Security;
using AlnoVio.Storage;
using AlnoVio.Transactions;
using AlnoVio.Values;
using AlnoVio.Wal;

namespace AlnoVio.Tests.Storage;

/// <summary>
/// The storage engine joined the way 036's ElvitiaDatabase joins it: pool, mutator, allocator,
/// transaction maps, transaction manager over a data file and its log.
/// </summary>
public sealed class StorageEngineTests : IDisposable
{
    private const long SegmentSize = 16L * 1024 * 1024;
    private static readonly ObjectId Table = new(7);
    private static readonly AccessToken Token = AccessToken.Grant([Table], [Table]);
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "alnovio-engine-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, recursive: true);
    }

    private sealed class Engine : IAsyncDisposable
    {
        public required FileStorageEnvironment Environment;
        public required IStorageDevice Data;
        public required WalManager Log;
        public required OpenedDatabase Opened;
        public required BufferPool Pool;
        public required PageMutator Mutator;
        public required PageAllocator Allocator;
        public required TransactionMaps Maps;
        public required TransactionManager Transactions;

        public int PageSize => Opened.Geometry.PageSize;

        public static async Task<Engine> CreateAsync(string dir, int pageSize = 8192)
        {
            var environment = new FileStorageEnvironment(dir);
            var data = await environment.OpenAsync("data.ddb", StorageOpenMode.CreateNew);
            var id = Guid.NewGuid();
            var opened = await DatabaseFile.CreateAsync(data,
                new DatabaseOptions(id, pageSize, TransactionMaps.Layout.AtHead(new PageId(1u))));
            var log = await WalManager.CreateAsync(environment, SegmentSize, id, DurabilityLevel.Full, 2);
            return Assemble(environment, data, log, opened);
        }

        public static async Task<Engine> OpenAsync(string dir)
        {
            var environment = new FileStorageEnvironment(dir);
            var data = await environment.OpenAsync("data.ddb", StorageOpenMode.OpenExisting);
            var opened = await DatabaseFile.OpenAsync(data);
            var log = await WalManager.OpenAsync(environment, SegmentSize, opened.Geometry.DatabaseId, DurabilityLevel.Full, 2);
            var engine = Assemble(environment, data, log, opened);
            await new RecoveryManager(data, opened.Geometry.PageSize).RecoverAsync(
                environment, SegmentSize, opened.Geometry.DatabaseId, engine.Transactions, RecoveryTarget.Latest);
            engine.Maps.Load();
            return engine;
        }

        private static Engine Assemble(FileStorageEnvironment environment, IStorageDevice data, WalManager log, OpenedDatabase opened)
        {
            var geometry = opened.Geometry;
            var pool = geometry.OpenBufferPool(data, 1024);
            var mutator = new PageMutator(log) { Visibility = new VisibilityMap() };
            var allocator = new PageAllocator(pool, mutator, geometry.MapLayout.End, geometry.PageSize);
            var maps = geometry.OpenTransactionMaps(pool, mutator, allocator);
            return new Engine
            {
                Environment = environment, Data = data, Log = log, Opened = opened, Pool = pool, Mutator = mutator,
                Allocator = allocator, Maps = maps,
                Transactions = new TransactionManager(new CommitLog(maps), log, DurabilityLevel.Full),
            };
        }

        public async Task FlushAsync()
        {
            await Log.FlushThroughAsync(Log.FilledThrough);
            await Pool.FlushAllAsync();
        }

        /// <summary>Closes without writing a page back: what a crash leaves behind.</summary>
        public async ValueTask DisposeAsync()
        {
            await Pool.DisposeAsync();
            await Log.DisposeAsync();
            await Data.DisposeAsync();
            await Environment.DisposeAsync();
        }
    }

    private static byte[] Row(ElvitiaTransaction tx, HeapFile heap, ElvitiaValue value) =>
        new RecordBuilder(RecordSchema.Documentary)
            .SetPayload(ElvitiaValue.FromObject([new(new PathId(1), value)]))
            .Build(tx.WriteXid, heap.PayloadOverflowFor(tx.Xid));

    private static long CountRows(Engine engine, HeapFile heap)
    {
        using var reader = engine.Transactions.BeginTransaction();
        long rows = heap.Scan(in Token, reader.Snapshot, reader.CommitLog, (_, _) => true);
        reader.Commit();
        return rows;
    }

    private static HeapFile InsertCommitted(Engine engine, int rows)
    {
        using var tx = engine.Transactions.BeginTransaction();
        var heap = HeapFile.Create(engine.Pool, engine.Mutator, engine.Allocator, Table, tx);
        heap.InsertMany(in Token, tx, Enumerable.Range(0, rows).Select(i => Row(tx, heap, ElvitiaValue.FromInt64(i))).ToList());
        tx.Commit();
        return heap;
    }

    [Fact]
    public async Task HeapRowsCommitScanAndOverflowThenFileChecksClean()
    {
        await using var engine = await Engine.CreateAsync(_dir);
        var heap = InsertCommitted(engine, 1000);
        Assert.Equal(1000, CountRows(engine, heap));

        var big = new string('x', 100 * 1024);
        Rid rid;
        using (var tx = engine.Transactions.BeginTransaction())
        {
            rid = heap.Insert(in Token, tx, Row(tx, heap, ElvitiaValue.FromString(big)));
            tx.Commit();
        }
        using (var reader = engine.Transactions.BeginTransaction())
        {
            Assert.True(heap.TryReadVisible(in Token, rid, reader.Snapshot, reader.CommitLog, out var record));
            Assert.True(RecordAccessor.IsPayloadOverflowed(record));
            var payload = DjsonReader.Decode(heap.ResolvePayload(record, RecordSchema.Documentary));
            Assert.Equal(big, payload.AsObject[0].Value.AsString);
        }
        Assert.NotEmpty(heap.OverflowPages(in Token));

        await engine.FlushAsync();
        Assert.Equal(0, engine.Pool.DirtyCount);
        var report = await new IntegrityChecker(engine.Data, engine.PageSize).CheckAsync();
        Assert.True(report.IsClean, report.ToString());
    }

    [Fact]
    public async Task BTreeTakesHundredThousandAscendingKeysOverSeveralLevels()
    {
        await using var engine = await Engine.CreateAsync(_dir, pageSize: 4096);
        var tree = BTree.Create(engine.Pool, engine.Mutator, engine.Allocator, Table);
        static byte[] Key(int i) => BitConverter.GetBytes(System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(i));
        const int Keys = 100_000;
        for (int i = 0; i < Keys; i++) Assert.True(tree.Insert(Key(i), Key(i)));

        Assert.True(tree.Height >= 3, $"height {tree.Height}");
        Assert.True(tree.Validate(out var reason), reason);
        int expected = 0;
        foreach (var (key, _) in tree.Scan()) Assert.Equal(Key(expected++), key);
        Assert.Equal(Keys, expected);
        for (int i = 0; i < Keys; i += 7)
        {
            Assert.True(tree.TryGet(Key(i), out var value));
            Assert.Equal(Key(i), value);
        }
    }

    [Fact]
    public async Task BTreeReplacesAValueWithALongerOneOnAFullLeaf()
    {
        await using var engine = await Engine.CreateAsync(_dir, pageSize: 4096);
        var tree = BTree.Create(engine.Pool, engine.Mutator, engine.Allocator, Table);
        static byte[] Key(int i) => BitConverter.GetBytes(System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(i));
        const int Keys = 6;
        static byte[] Value(int size) => Enumerable.Repeat((byte)(size % 251), size).ToArray();
        for (int i = 0; i < Keys; i++) Assert.True(tree.Insert(Key(i), Value(1200)));

        // Each round grows every value, so a full leaf has to make room for the longer one.
        const int Last = 1299;
        for (int size = 1201; size <= Last; size += 7)
            for (int i = 0; i < Keys; i++) tree.Insert(Key(i), Value(size));

        Assert.True(tree.Validate(out var reason), reason);
        for (int i = 0; i < Keys; i++)
        {
            Assert.True(tree.TryGet(Key(i), out var value), $"key {i}");
            Assert.Equal(Value(Last), value);
        }
    }

    [Fact]
    public async Task RecoveryKeepsTheCommittedTransactionAndDropsTheOpenOne()
    {
        PageId first;
        await using (var engine = await Engine.CreateAsync(_dir))
        {
            var heap = InsertCommitted(engine, 10);
            first = heap.FirstPage;
            var open = engine.Transactions.BeginTransaction();
            heap.InsertMany(in Token, open, Enumerable.Range(0, 7).Select(i => Row(open, heap, ElvitiaValue.FromInt64(i))).ToList());
            // B's records reach the log; no page reaches the data file.
            await engine.Log.FlushThroughAsync(engine.Log.FilledThrough);
            Assert.True(engine.Pool.DirtyCount > 0);
        }

        await using var reopened = await Engine.OpenAsync(_dir);
        var recovered = new HeapFile(reopened.Pool, reopened.Mutator, reopened.Allocator, Table, first);
        Assert.Equal(10, CountRows(reopened, recovered));
    }

    [Fact]
    public async Task BackupRestoresToItsLastCommitInstant()
    {
        var restoredDir = Path.Combine(_dir, "restored");
        Directory.CreateDirectory(restoredDir);
        PageId first;
        long lastCommit;
        await using (var engine = await Engine.CreateAsync(_dir))
        {
            var heap = InsertCommitted(engine, 10);
            first = heap.FirstPage;
            using (var tx = engine.Transactions.BeginTransaction())
            {
                heap.InsertMany(in Token, tx, Enumerable.Range(0, 5).Select(i => Row(tx, heap, ElvitiaValue.FromInt64(i))).ToList());
                tx.Commit();
                lastCommit = tx.CommitTicks;
            }
            await engine.FlushAsync();

            await using var backup = new FileStorageEnvironment(Path.Combine(_dir, "backup"));
            var manifest = await BackupManager.BackupToAsync(engine.Data, engine.Environment, backup, SegmentSize,
                engine.Opened.Geometry.DatabaseId, (int)engine.Opened.Recorder.Current.Timeline, engine.PageSize);
            Assert.True(manifest.Covers(lastCommit));

            await using var scratch = new FileStorageEnvironment(restoredDir);
            await using var target = await scratch.OpenAsync("data.ddb", StorageOpenMode.CreateNew);
            // An instant before the image was consistent cannot be reached from it.
            await Assert.ThrowsAsync<ArgumentOutOfRangeException>(async () => await BackupManager.RestoreFromAsync(
                backup, RecoveryTarget.AtTime(new DateTimeOffset(manifest.ConsistentAtTicks - 1, TimeSpan.Zero)),
                target, scratch, SegmentSize));
            var restored = await BackupManager.RestoreFromAsync(backup,
                RecoveryTarget.AtTime(new DateTimeOffset(lastCommit, TimeSpan.Zero)), target, scratch, SegmentSize);
            Assert.Equal(2, restored.Recovery.CommittedTransactions);
        }

        await using var reopened = await Engine.OpenAsync(restoredDir);
        var heapCopy = new HeapFile(reopened.Pool, reopened.Mutator, reopened.Allocator, Table, first);
        Assert.Equal(15, CountRows(reopened, heapCopy));
    }

    [Fact]
    public void DjsonDecodesEveryTagItEncodes()
    {
        var value = ElvitiaValue.FromObject([
            new(new PathId(1), ElvitiaValue.FromArray([ElvitiaValue.Null, ElvitiaValue.True, ElvitiaValue.FromDouble(2.5)])),
            new(new PathId(2), ElvitiaValue.FromDecimal(-12.345m)),
            new(new PathId(3), ElvitiaValue.FromGuid(Guid.NewGuid())),
            new(new PathId(4), ElvitiaValue.FromDateTimeOffset(new DateTimeOffset(2024, 5, 6, 7, 8, 9, TimeSpan.FromHours(2)))),
            new(new PathId(5), ElvitiaValue.FromBinary([1, 2, 3])),
            new(new PathId(6), ElvitiaValue.FromObject([new(new PathId(9), ElvitiaValue.FromString("é"))])),
        ]);
        var bytes = DjsonWriter.Encode(value);
        Assert.Equal(value, DjsonReader.Read(bytes.Concat(new byte[3]).ToArray(), out int consumed));
        Assert.Equal(bytes.Length, consumed);
    }

    [Fact]
    public void SlottedPageTakesTheLargestSizeItsHeaderAddressesAndRefusesALargerOne()
    {
        var page = SlottedPage.Initialise(new byte[SlottedPage.MaxPageSize], new PageId(1u), Table, PageType.Heap);
        Assert.True(page.TryDelete(page.TryInsert("row"u8)));
        page.Compact();
        Assert.True(page.Validate(out var reason), reason);
        Assert.Equal(0, page.TryInsert("row"u8));

        Assert.Throws<ArgumentException>(() => { SlottedPage.Initialise(new byte[65536], new PageId(1u), Table, PageType.Heap); });
    }

    [Fact]
    public async Task PoolEvictsADirtyPageOnlyOnceTheLogIsDurablePastIt()
    {
        await using var environment = new FileStorageEnvironment(_dir);
        await using var device = await environment.OpenAsync("pool.ddb", StorageOpenMode.CreateNew);
        var pool = new BufferPool(device, 4096, frameCount: 1);
        using (var page = pool.FixNew(new PageId(3), Table, PageType.Heap))
        {
            var header = page.Header;
            header.PageLsn = new Lsn(100);
            header.UpdateChecksum();
            page.MarkDirty(new Lsn(100));
        }
        Assert.Throws<InvalidOperationException>(() => pool.Fix(new PageId(4), PageLatchMode.Read).Dispose());
        Assert.False(pool.TryWriteBackOldest(new Lsn(100)));

        Assert.True(pool.TryWriteBackOldest(new Lsn(101)));
        using (var other = pool.Fix(new PageId(4), PageLatchMode.Read)) Assert.Equal(PageType.Unknown, other.Header.PageType);
        using (var back = pool.Fix(new PageId(3), PageLatchMode.Read)) Assert.Equal(new Lsn(100), back.Header.PageLsn);
    }
}
