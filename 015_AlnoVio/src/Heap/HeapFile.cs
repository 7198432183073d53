using AlnoVio.Buffers;
using AlnoVio.Indexing;
using AlnoVio.Paging;
using AlnoVio.Primitives;
using AlnoVio.Recovery;
using AlnoVio.Records;
using AlnoVio.Security;
using AlnoVio.Transactions;
using AlnoVio.Wal;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace AlnoVio.Heap;

/// <summary>
/// A heap file: an unordered, append-only collection of row versions linked
/// at pages.
///
/// <para>
/// MVCC is in the picture from the first release: <see cref="Update"/> does
/// not overwrite. It stamps the old version's xmax and inserts a new one,
/// leaving the old version readable to every snapshot that predates the
/// deleter's commit. Permanently invisible versions are pruned in place when
/// an insert needs room on a page.
/// </para>
/// </summary>
public sealed partial class HeapFile
{
    /// <summary>The schema used to interpret stored records.</summary>
    public RecordSchema Schema { get; set; } = RecordSchema.Documentary;
    private readonly BufferPool _pool;
    private readonly PageMutator _mutator;
    private readonly IPageAllocator _allocator;
    private readonly Lock _extend = new();
    private long _versionsAppended;      // bumped by every Insert — the optimizer's estimate of visible rows
    private long _mutationGeneration;    // bumped only where the chain visibly changes (insert,
                                         // delete, prune) so the visible-row count can be cached
    private long _visibleCountCache = -1;
    /// <summary>
    /// -1 never equals a generation, which starts at 0 and only grows, so nothing is reused before
    /// the first count.
    /// </summary>
    private long _visibleCountGeneration = -1;
    // The snapshot features the cached count was computed against, so a cached
    // count is only reused for the same snapshot bounds.
    private ulong _visibleCountXmin;
    private ulong _visibleCountXmax;
    private long _visibleCountAsOfTicks;
    private readonly Lock _visibleCountLock = new();
    /// <summary>The page the heap chain starts at; fixed for the life of the object.</summary>
    public Primitives.PageId FirstPage { get; }

    /// <summary>Current tail (append position). Starts at <see cref="FirstPage"/>
    /// when the heap is opened/created.</summary>
    private Primitives.PageId _tail;

    /// <summary>
    /// True when the recorded tail is known to be the chain's real tail, so an
    /// insert may extend straight from it instead of re-walking the chain.
    /// Set by a full walk of the chain; cleared when the recorded tail no
    /// longer belongs to this heap.
    /// </summary>
    private volatile bool _chainKnown;

    /// <summary>
    /// Also the starting row capacity of CollectIdUtf8's buffers.
    /// </summary>
    private const int PageSizeHint = 8192; // typical; SlottedPage.MaxRecordBytes is page-derived

    /// <summary>Where the next reclaim attempt looks for dead space.</summary>
    private Primitives.PageId _pruneCursor;

    /// <summary>Free-space estimates per page, used to steer inserts.</summary>
    public FreeSpaceMap FreeSpace { get; } = new FreeSpaceMap(PageSizeHint);

    public HeapFile(
        BufferPool pool,
        PageMutator mutator,
        IPageAllocator allocator,
        ObjectId objectId,
        Primitives.PageId firstPage)
    {
        ArgumentNullException.ThrowIfNull(pool);
        ArgumentNullException.ThrowIfNull(mutator);
        ArgumentNullException.ThrowIfNull(allocator);
        _pool = pool;
        _mutator = mutator;
        _allocator = allocator;
        ObjectId = objectId;
        FirstPage = firstPage;
        // _tail starts at the head and _chainKnown starts false, so the first insert that misses
        // the free-space map walks the whole chain.
        _tail = firstPage;
        // The overflow store uses the pool's real page size, not PageSizeHint.
        Overflow = new OverflowStore(pool, mutator, allocator, pool.PageSize);
    }

    /// <summary>The large-object side store backing this table's BLOB/CLOB columns.</summary>
    public OverflowStore Overflow { get; }

    /// <summary>
    /// Spill context for a DML write: oversized payloads are written to the
    /// overflow store on behalf of <paramref name="writer"/>.
    /// </summary>
    public IPayloadOverflow PayloadOverflowFor(Primitives.Xid writer) =>
        new OverflowPayloadWriter(Overflow, writer, _pool.PageSize);

    /// <summary>Resolve a record, rejoining its overflow payload, if any.</summary>
    public byte[] ResolvePayload(ReadOnlySpan<byte> record, RecordSchema schema) =>
        RecordPayload.Resolve(record, schema, Overflow);

    /// <summary>
    /// Resolve a record's overflow payload on a READ path. Returns null when
    /// the record has no overflow payload, or when the overflow chain is
    /// reported corrupt, so one dangling pointer cannot fail an unrelated
    /// query. Every other storage fault propagates.
    /// </summary>
    public byte[]? TryResolvePayload(ReadOnlySpan<byte> record, RecordSchema schema)
    {
        // A record with no overflow payload returns null without touching the overflow store.
        if (!RecordAccessor.IsPayloadOverflowed(record)) return null;
        try { return ResolvePayload(record, schema); }
        catch (Storage.StorageDeviceException e) when (e.Kind == Storage.StorageFaultKind.Corrupt) { return null; }
    }

    public ObjectId ObjectId { get; }

    /// <summary>Row versions appended since opening.</summary>
    public long VersionsAppended => Interlocked.Read(ref _versionsAppended);

    /// <summary>Bumped whenever the visible contents of the chain change.</summary>
    public long MutationGeneration => Interlocked.Read(ref _mutationGeneration);

    public BufferPool Pool => _pool;

    /// <summary>
    /// Pages visited by the most recent <see cref="Insert"/> or
    /// <see cref="InsertMany(in AccessToken, ElvitiaTransaction, IReadOnlyList{byte[]}, bool)"/> call.
    /// </summary>
    public long PagesVisitedByLastInsert { get; private set; }

    /// <summary>
    /// Stamp a new, empty heap file. Used by <c>pg_file.create_object</c>; the
    /// caller owns the transaction and writes the catalog row that points here.
    /// </summary>
    public static HeapFile Create(
        BufferPool pool,
        PageMutator mutator,
        IPageAllocator allocator,
        ObjectId objectId,
        ElvitiaTransaction transaction)
    {
        ArgumentNullException.ThrowIfNull(pool);
        ArgumentNullException.ThrowIfNull(mutator);
        ArgumentNullException.ThrowIfNull(allocator);
        ArgumentNullException.ThrowIfNull(transaction);

        // The first page is allocated and initialised under the caller's transaction; the caller
        // writes the catalog row.
        var firstPage = allocator.Allocate();
        var heap = new HeapFile(pool, mutator, allocator, objectId, firstPage);
        heap.InitialisePage(firstPage, transaction);
        return heap;
    }

    /// <summary>
    /// Reject a record that could never fit on an empty heap page — the fixed,
    /// page-derived <see cref="SlottedPage.MaxRecordBytes(int)"/> limit — before
    /// any page work has started.
    /// </summary>
    private void ThrowIfRecordExceedsPage(ReadOnlySpan<byte> record, string paramName)
    {
        int max = SlottedPage.MaxRecordBytes(_pool.PageSize);
        if (record.Length > max)
            throw new ArgumentException(
                $"the record is {record.Length} bytes and does not fit on an empty {_pool.PageSize}-byte page " +
                $"(at most {max} bytes); oversized values must spill to overflow pages before insert",
                paramName);
    }

    /// <summary>
    /// Append a row version and return its physical address.
    ///
    /// <para>
    /// The caller must already have stamped xmin/xmax in <paramref name="record"/>
    /// (<see cref="RecordHeader.WriteVersionHeader"/>) — that is the version the
    /// transaction created, and <see cref="ElvitiaTransaction.Xid"/> is its writer.
    /// </para>
    /// </summary>
    public Primitives.Rid Insert(in AccessToken token, ElvitiaTransaction transaction, ReadOnlySpan<byte> record)
    {
        ArgumentNullException.ThrowIfNull(transaction);
        token.Demand(ObjectId, AccessIntent.Write);

        // Every reader and pruner skips slots shorter than 16 bytes, so a shorter record would be
        // stored but never seen.
        if (record.Length < 16)
            throw new ArgumentException($"a record must be at least 16 bytes, got {record.Length}", nameof(record));

        // Both checks run before the counters move, so a rejected record leaves them unchanged.
        ThrowIfRecordExceedsPage(record, nameof(record));

        PagesVisitedByLastInsert = 0;
        Interlocked.Increment(ref _versionsAppended);
        // The generation moves before the write, so a count begun earlier cannot be cached under
        // the new generation.
        Interlocked.Increment(ref _mutationGeneration);
        InvalidateVisibleCountCache();
        return InsertOneUnlocked(transaction, record);
    }

    /// <summary>
    /// Append a run of independent row versions, packing them page by page, and
    /// return where each landed, in the run's order.
    /// </summary>
    public Primitives.Rid[] InsertMany(
        in AccessToken token,
        ElvitiaTransaction transaction,
        IReadOnlyList<byte[]> records,
        bool pageImageBulk = false)
    {
        ArgumentNullException.ThrowIfNull(transaction);
        ArgumentNullException.ThrowIfNull(records);
        token.Demand(ObjectId, AccessIntent.Write);

        // Empty input touches nothing. A single record goes through Insert, which does its own
        // checks and counter updates.
        if (records.Count == 0) return Array.Empty<Primitives.Rid>();
        if (records.Count == 1) return new[] { Insert(in token, transaction, records[0]) };

        var rids = new Primitives.Rid[records.Count];
        InsertMany(in token, transaction, records, rids, pageImageBulk);
        return rids;
    }

    /// <summary>
    /// The span-out form of <see cref="InsertMany(in AccessToken, ElvitiaTransaction, IReadOnlyList{byte[]}, bool)"/>:
    /// writes the rids into the caller's table so a load can reuse one table
    /// across runs. Only the first <paramref name="records"/>.Count entries are filled.
    /// </summary>
    public void InsertMany(
        in AccessToken token,
        ElvitiaTransaction transaction,
        IReadOnlyList<byte[]> records,
        Primitives.Rid[] rids,
        bool pageImageBulk = false)
    {
        ArgumentNullException.ThrowIfNull(transaction);
        ArgumentNullException.ThrowIfNull(records);
        ArgumentNullException.ThrowIfNull(rids);
        token.Demand(ObjectId, AccessIntent.Write);

        if (records.Count == 0) return;
        // The rid table may be longer than the run; entries past records.Count are left as they
        // were.
        if (rids.Length < records.Count)
            throw new ArgumentException(
                $"rid table length {rids.Length} is shorter than {records.Count} record(s)", nameof(rids));

        if (records.Count == 1)
        {
            rids[0] = Insert(in token, transaction, records[0]);
            return;
        }

        // Whole run checked before any page is taken, so a bad record fails the
        // run rather than leaving half its records installed behind it.
        for (int i = 0; i < records.Count; i++)
        {
            if (records[i].Length < 16)
                throw new ArgumentException(
                    $"record {i} is {records[i].Length} bytes; need at least 16", nameof(records));
            ThrowIfRecordExceedsPage(records[i], nameof(records));
        }

        PagesVisitedByLastInsert = 0;
        // One generation bump covers the whole run, and VersionsAppended grows by the run length.
        Interlocked.Add(ref _versionsAppended, records.Count);
        Interlocked.Increment(ref _mutationGeneration);
        InvalidateVisibleCountCache();

        // Each pass consumes at least one record. For example, 10 records packed 4, 4 and 2 start
        // passes at 0, 4 and 8 and end at 10.
        for (int start = 0; start < records.Count; start += InsertPack(transaction, records, start, rids, pageImageBulk))
        {
        }
    }

    /// <summary>
    /// Fill one page starting at <paramref name="start"/>, and report how many
    /// records that consumed - at least one, so <see cref="InsertMany(in AccessToken, ElvitiaTransaction, IReadOnlyList{byte[]}, Primitives.Rid[], bool)"/>
    /// always makes progress.
    /// </summary>
    private int InsertPack(
        ElvitiaTransaction transaction,
        IReadOnlyList<byte[]> records,
        int start,
        Primitives.Rid[] rids,
        bool pageImageBulk)
    {
        byte[] first = records[start];
        // Only the run's first record is sized to pick a page. The page-filling call reports how
        // many records it placed.
        int firstBytes = InsertCharge(first);

        while (true)
        {
            // The free-space map first: it steers the run to a page with headroom.
            if (!FreeSpace.TryTake(firstBytes, out var target)) break;

            PagesVisitedByLastInsert++;
            using PageRef frame = _pool.Fix(target, PageLatchMode.Write);

            if (!MakeRoom(frame, firstBytes, transaction))
            {
                // Re-record the page's real free space so the map does not
                // offer the page that just refused the record again.
                FreeSpace.Record(target, FreeBytesForInsert(new SlottedPage(frame.Bytes)));
                continue;
            }

            int packed = PackOntoPage(frame, transaction, records, start, rids, pageImageBulk);
            FreeSpace.Record(target, FreeBytesForInsert(new SlottedPage(frame.Bytes)));
            return packed;
        }

        // Without a known tail, walk the chain from its head.
        if (!_chainKnown)
        {
            // The fallback paths place only the first record, and the next pass goes back to the
            // free-space map for the rest.
            rids[start] = InsertByWalking(transaction, first);
            return 1;
        }

        // Otherwise try to reclaim dead space before extending the chain.
        if (TryReclaim(transaction, first, out var reclaimed)) rids[start] = reclaimed;
        else rids[start] = InsertOnNewPage(transaction, _tail, first);
        return 1;
    }

    /// <summary>
    /// Place one record: a page from the free-space map first, then a walk of
    /// the chain when the tail is unknown, then one reclaim attempt, and
    /// finally the tail or a new page.
    /// </summary>
    private Primitives.Rid InsertOneUnlocked(ElvitiaTransaction transaction, ReadOnlySpan<byte> record)
    {
        int bytes = InsertCharge(record);

        while (true)
        {
            if (!FreeSpace.TryTake(bytes, out var target)) break;

            PagesVisitedByLastInsert++;
            using PageRef frame = _pool.Fix(target, PageLatchMode.Write);

            if (!MakeRoom(frame, bytes, transaction))
            {
                // Re-record the page's real free space so the map does not
                // offer the page that just refused the record again.
                FreeSpace.Record(target, FreeBytesForInsert(new SlottedPage(frame.Bytes)));
                continue;
            }

            int landed = _mutator.MutateReturningSlot(frame, WalRecordType.HeapInsert, transaction.Xid, record);
            FreeSpace.Record(target, FreeBytesForInsert(new SlottedPage(frame.Bytes)));
            return new Primitives.Rid(target, (ushort)landed);
        }

        // Without a known tail, walk the chain from its head.
        if (!_chainKnown) return InsertByWalking(transaction, record);

        // Otherwise try to reclaim dead space before extending the chain.
        if (TryReclaim(transaction, record, out var reclaimed)) return reclaimed;
        // _tail may be stale; InsertOnNewPage checks it and follows successors under the extension
        // lock.
        return InsertOnNewPage(transaction, _tail, record);
    }

    /// <summary>
    /// Try one page at the prune cursor: prune it if needed and insert there.
    /// The cursor advances along the chain and wraps to the head.
    /// </summary>
    private bool TryReclaim(ElvitiaTransaction transaction, ReadOnlySpan<byte> record, out Primitives.Rid rid)
    {
        rid = Primitives.Rid.None;
        // With no pruning hook nothing is reclaimed, and the insert goes straight to extension.
        if (Pruning is null) return false;

        // A cursor of None starts at the head of the chain.
        var pageId = _pruneCursor.IsNone ? FirstPage : _pruneCursor;
        // The cursor's page may have been freed. The cursor restarts from the head and this insert
        // extends instead.
        if (!_pool.PageExists(pageId))
        {
            _pruneCursor = FirstPage;
            return false;
        }

        PagesVisitedByLastInsert++;
        using PageRef frame = _pool.Fix(pageId, PageLatchMode.Write);
        var header = new SlottedPage(frame.Bytes).Header;
        // A page now owned by another object, no longer a heap page, or queued for release takes
        // no row, and the cursor restarts at the head.
        if (header.ObjectId != ObjectId || header.PageType != PageType.Heap || IsPendingFree(pageId))
        {
            _pruneCursor = FirstPage;
            return false;
        }

        var next = header.NextPage;
        // The cursor moves on before the attempt, so a page that refuses the row is not tried
        // first next time. At the end of the chain it wraps to the head.
        _pruneCursor = next.IsNone ? FirstPage : next;
        int slot = MakeRoom(frame, InsertCharge(record), transaction)
            ? _mutator.MutateReturningSlot(frame, WalRecordType.HeapInsert, transaction.Xid, record)
            : -1;
        // Free space is recorded whether or not the row went in, since pruning may have changed
        // it.
        FreeSpace.Record(pageId, FreeBytesForInsert(new SlottedPage(frame.Bytes)));
        if (slot < 0) return false;

        rid = new Primitives.Rid(pageId, (ushort)slot);
        return true;
    }

    /// <summary>
    /// Walk the chain from its head, inserting on the first page that has room,
    /// recording each page's free space on the way. When no page has room the
    /// walk's last page becomes the known tail and the chain is extended.
    /// </summary>
    private Primitives.Rid InsertByWalking(ElvitiaTransaction transaction, ReadOnlySpan<byte> record)
    {
        var pageId = FirstPage;
        var last = pageId;
        while (!pageId.IsNone)
        {
            PagesVisitedByLastInsert++;
            using PageRef frame = _pool.Fix(pageId, PageLatchMode.Write);
            if (MakeRoom(frame, InsertCharge(record), transaction))
            {
                int slot = _mutator.MutateReturningSlot(frame, WalRecordType.HeapInsert, transaction.Xid, record);
                FreeSpace.Record(pageId, FreeBytesForInsert(new SlottedPage(frame.Bytes)));
                return new Primitives.Rid(pageId, (ushort)slot);
            }

            var sp = new SlottedPage(frame.Bytes);
            FreeSpace.Record(pageId, FreeBytesForInsert(sp));
            last = pageId;
            // The successor is read while the page is still latched.
            pageId = sp.Header.NextPage;
        }

        // The last page becomes the known tail. InsertOnNewPage still follows its successors,
        // since another inserter may have extended the chain.
        _tail = last;
        _chainKnown = true;
        return InsertOnNewPage(transaction, last, record);
    }

    /// <summary>
    /// True when the page can take <paramref name="bytes"/>, pruning its
    /// permanently invisible versions first if the pruning hook allows it.
    /// </summary>
    private bool MakeRoom(PageRef page, int bytes, ElvitiaTransaction transaction)
    {
        if (FreeBytesForInsert(new SlottedPage(page.Bytes)) >= bytes) return true;
        // A null hook or a null context leaves the page unpruned.
        if (Pruning?.Invoke(page.PageId) is not { } context) return false;

        int pruned = Prune(page, context.Horizon, context.CommitLog, transaction);
        VersionsPrunedInPlace += pruned;
        // Pruning counts as success only if it removed something and the page now has the room.
        return pruned > 0 && FreeBytesForInsert(new SlottedPage(page.Bytes)) >= bytes;
    }

    /// <summary>Versions pruned by inserts making room on a page.</summary>
    public long VersionsPrunedInPlace { get; private set; }

    /// <summary>
    /// Supplies the horizon and commit log an insert may prune a page with;
    /// null (or a null result) disables pruning on the insert path.
    /// </summary>
    public Func<Primitives.PageId, PruningContext?>? Pruning { get; set; }

    /// <summary>
    /// Under <see cref="_extend"/>: follow links from <paramref name="tail"/>
    /// to the real tail, inserting on the first successor with room, and extend
    /// the chain by one page when none has.
    /// </summary>
    private Primitives.Rid InsertOnNewPage(ElvitiaTransaction transaction, Primitives.PageId tail, ReadOnlySpan<byte> record)
    {
        // Only one inserter at a time follows and extends the chain through this object, so two
        // cannot both link a new page after the same tail.
        lock (_extend)
        {
            // A tail that was freed or taken by another object is abandoned. The follow restarts
            // at the head, and the next insert walks the chain again.
            if (!Owns(tail))
            {
                tail = FirstPage;
                _chainKnown = false;
            }

            while (Follow(tail) is { } next)
            {
                using (PageRef frame = _pool.Fix(next, PageLatchMode.Write))
                {
                    if (MakeRoom(frame, InsertCharge(record), transaction))
                    {
                        int slot = _mutator.MutateReturningSlot(frame, WalRecordType.HeapInsert, transaction.Xid, record);
                        FreeSpace.Record(next, FreeBytesForInsert(new SlottedPage(frame.Bytes)));
                        PagesVisitedByLastInsert++;
                        return new Primitives.Rid(next, (ushort)slot);
                    }
                }
                // Each full page passed becomes the recorded tail, so later extensions start
                // further along.
                tail = next;
                _tail = next;
                PagesVisitedByLastInsert++;
            }

            // Here tail has no successor.
            return Extend(transaction, tail, record);
        }
    }

    private bool IsPendingFree(Primitives.PageId page)
    {
        lock (_pending)
        {
            foreach (var entry in _pending)
            {
                if (entry.Page == page) return true;
            }
        }
        return false;
    }

    /// <summary>True when the page exists and is a heap page of this object.</summary>
    private bool Owns(Primitives.PageId page)
    {
        if (page.IsNone || !_pool.PageExists(page)) return false;
        using PageRef frame = _pool.Fix(page, PageLatchMode.Read);
        var header = new SlottedPage(frame.Bytes).Header;
        return header.ObjectId == ObjectId && header.PageType == PageType.Heap;
    }

    /// <summary>The page's successor, or null at the end of the chain.</summary>
    private Primitives.PageId? Follow(Primitives.PageId page)
    {
        using PageRef frame = _pool.Fix(page, PageLatchMode.Read);
        var next = new SlottedPage(frame.Bytes).Header.NextPage;
        return next.IsNone ? null : next;
    }

    /// <summary>Allocate a page, link it after <paramref name="tail"/> and insert the record there.</summary>
    private Primitives.Rid Extend(ElvitiaTransaction transaction, Primitives.PageId tail, ReadOnlySpan<byte> record)
    {
        var fresh = _allocator.Allocate();
        // The new page is initialised before the tail links to it, so the chain never points at an
        // unstamped page.
        InitialisePage(fresh, transaction);

        Span<byte> link = stackalloc byte[8];
        using (PageRef tailFrame = _pool.Fix(tail, PageLatchMode.Write))
        {
            HeapLinkPayload.Write(link, tail, fresh);
            // The link is logged on the tail page under its write latch, before the row goes in.
            _mutator.Mutate(tailFrame, WalRecordType.HeapLink, transaction.Xid, link);
        }

        using PageRef frame = _pool.Fix(fresh, PageLatchMode.Write);
        int slot = _mutator.MutateReturningSlot(frame, WalRecordType.HeapInsert, transaction.Xid, record);
        if (slot < 0)
            throw new ArgumentException(
                $"the record is {record.Length} bytes and does not fit on an empty {_pool.PageSize}-byte page",
                nameof(record));
        FreeSpace.Record(fresh, FreeBytesForInsert(new SlottedPage(frame.Bytes)));
        // The new page becomes the append position.
        _tail = fresh;
        PagesVisitedByLastInsert++;
        return new Primitives.Rid(fresh, (ushort)slot);
    }

    /// <summary>
    /// Prune the permanently invisible versions on a write-latched page (at
    /// most 512 slots), together with same-page relocation targets of pruned
    /// forwarders. Overflow pages of pruned versions are queued for deferred
    /// release, relocation targets on other pages are pruned afterwards.
    /// Returns the number of slots pruned.
    /// </summary>
    public int Prune(PageRef page, Xid horizon, CommitLog commitLog, ElvitiaTransaction transaction)
    {
        ArgumentNullException.ThrowIfNull(commitLog);
        ArgumentNullException.ThrowIfNull(transaction);

        var sp = new SlottedPage(page.Bytes);
        // Only the first 512 slots are examined, and slots past that are never pruned by this
        // method.
        int limit = Math.Min(sp.SlotCount, 512);
        var dead = new List<int>();
        var remoteTargets = new List<Primitives.Rid>();

        for (int i = 0; i < limit; i++)
        {
            // Relocation records are never judged by their own stamp here. They are removed only
            // together with their forwarder.
            if (sp.TryRead(i, out var rec) && rec.Length >= 16 && !RecordHeader.IsRelocation(rec))
            {
                var stamp = VersionStamp.From(rec);
                if (IsPermanentlyInvisible(in stamp, horizon, commitLog)) dead.Add(i);
            }
        }
        // With no dead slot there is no log record and no counter change.
        if (dead.Count == 0) return 0;

        var localTargets = new List<int>();
        foreach (int slot in dead.ToArray())
        {
            if (!sp.TryRead(slot, out var rec)) continue;

            var onPruned = OnVersionPruned;
            // The hook sees the body before the slot is pruned; for a forwarder that is the
            // relocated body.
            if (onPruned is not null && TryResolveBody(page.PageId, sp, rec, out var body))
                onPruned(new Primitives.Rid(page.PageId, (ushort)slot), body);

            if (RecordHeader.IsForwarded(rec)
                && RecordHeader.TryReadForwardTarget(rec, out Primitives.PageId targetPage, out ushort targetSlot))
            {
                // A target on this page joins this page's prune record. A target on another page
                // is pruned only after this page's record is logged.
                if (targetPage == page.PageId) localTargets.Add(targetSlot);
                else remoteTargets.Add(new Primitives.Rid(targetPage, targetSlot));
            }
        }

        foreach (int slot in localTargets)
        {
            if (!dead.Contains(slot)) dead.Add(slot);
        }
        // The first pass finds at most 512 dead slots, so only the same-page relocation targets
        // added just above can be cut here. For example, 500 dead slots plus 20 local targets
        // gives 520, and the last 8 targets stay on the page for a later prune.
        if (dead.Count > 512) dead.RemoveRange(512, dead.Count - 512);

        foreach (int slot in dead)
        {
            if (!sp.TryRead(slot, out var rec)
                || RecordHeader.IsRelocation(rec)
                || !TryResolveBody(page.PageId, sp, rec, out var body)
                || !RecordAccessor.IsPayloadOverflowed(body))
                continue;

            // Overflow pages are not freed here. They are queued with the pruning transaction's
            // xid, and ReleaseUnlinked returns them to the allocator once a horizon passes that
            // xid.
            var chain = Overflow.Pages(BlobRef.Read(RecordAccessor.GetPayloadReference(body, Schema)));
            if (chain.Count == 0) continue;
            lock (_pending)
            {
                foreach (var overflowPage in chain)
                    _pending.Add((overflowPage, transaction.Xid));
            }
        }

        // All dead slots go out in one HeapPrune record.
        var payload = new byte[HeapPrunePayload.SizeFor(dead.Count)];
        HeapPrunePayload.Write(payload, dead.ToArray());
        _mutator.Mutate(page, WalRecordType.HeapPrune, transaction.Xid, payload);
        PagesPrunedSinceOpen++;
        Interlocked.Increment(ref _mutationGeneration);
        InvalidateVisibleCountCache();

        // The caller still holds this page's write latch while the other pages are fixed.
        foreach (var orphan in remoteTargets)
            TryPruneOrphanRelocation(orphan, transaction);
        return dead.Count;
    }

    /// <summary>Prune a pruned forwarder's relocation target on another page, if it is still there.</summary>
    private void TryPruneOrphanRelocation(Primitives.Rid orphan, ElvitiaTransaction transaction)
    {
        if (orphan.IsNone || !_pool.PageExists(orphan.Page)) return;
        // If the page cannot be fixed, the relocation is left in place.
        if (!_pool.TryFix(orphan.Page, PageLatchMode.Write, out PageRef frame)) return;

        using (frame)
        {
            var sp = new SlottedPage(frame.Bytes);
            // The slot is pruned only while it still holds a relocation record; anything else
            // there is left alone.
            if (orphan.Slot >= sp.SlotCount || !sp.TryRead(orphan.Slot, out var rec) || !RecordHeader.IsRelocation(rec))
                return;

            Span<int> slots = stackalloc int[1];
            slots[0] = orphan.Slot;
            var payload = new byte[HeapPrunePayload.SizeFor(1)];
            HeapPrunePayload.Write(payload, slots);
            _mutator.Mutate(frame, WalRecordType.HeapPrune, transaction.Xid, payload);
            // The remote page's free space is recorded here. The pruned page's own free space is
            // recorded by the caller.
            FreeSpace.Record(orphan.Page, FreeBytesForInsert(new SlottedPage(frame.Bytes)));
        }
    }

    /// <summary>Prune one page of the chain and report its successor.</summary>
    public int PruneAt(
        Primitives.PageId pageId,
        Xid horizon,
        CommitLog commitLog,
        ElvitiaTransaction transaction,
        out Primitives.PageId next)
    {
        next = Primitives.PageId.None;
        if (pageId.IsNone || !_pool.PageExists(pageId)) return 0;

        using PageRef frame = _pool.Fix(pageId, PageLatchMode.Write);
        // The successor is read before pruning.
        next = new SlottedPage(frame.Bytes).Header.NextPage;
        int pruned = Prune(frame, horizon, commitLog, transaction);
        // Free space is re-recorded only when something was pruned.
        if (pruned > 0)
            FreeSpace.Record(pageId, FreeBytesForInsert(new SlottedPage(frame.Bytes)));
        return pruned;
    }

    public bool NeedsPruning(Primitives.PageId pageId, Xid horizon, CommitLog commitLog, out Primitives.PageId next)
        => NeedsPruning(pageId, horizon, commitLog, out next, out _);

    /// <summary>
    /// True when the page holds a permanently invisible version. Otherwise
    /// <paramref name="allVisible"/> reports whether every record on the page
    /// was inserted by a committed transaction before
    /// <paramref name="allVisibleHorizon"/> (default <paramref name="horizon"/>)
    /// and never deleted.
    /// </summary>
    public bool NeedsPruning(
        Primitives.PageId pageId,
        Xid horizon,
        CommitLog commitLog,
        out Primitives.PageId next,
        out bool allVisible,
        Xid? allVisibleHorizon = null)
    {
        ArgumentNullException.ThrowIfNull(commitLog);
        next = Primitives.PageId.None;
        allVisible = false;
        if (pageId.IsNone || !_pool.PageExists(pageId)) return false;

        using PageRef frame = _pool.Fix(pageId, PageLatchMode.Read);
        var sp = new SlottedPage(frame.Bytes);
        next = sp.Header.NextPage;
        int limit = Math.Min(sp.SlotCount, 512);
        // A page with more than 512 slots has unchecked slots past the limit, so it is never
        // reported all-visible.
        bool everyVisible = sp.SlotCount == limit;
        int records = 0;
        Xid visibleHorizon = allVisibleHorizon ?? horizon;

        for (int i = 0; i < limit; i++)
        {
            if (!sp.TryRead(i, out var rec) || rec.Length < 16) continue;
            records++;
            var stamp = VersionStamp.From(rec);
            // An early return leaves allVisible false, even if the records before it were all
            // visible.
            if (IsPermanentlyInvisible(in stamp, horizon, commitLog)) return true;
            everyVisible = everyVisible
                && (stamp.Xmax == Xid.Invalid || stamp.Xmax.Value == 0)
                && stamp.Xmin.Value < visibleHorizon.Value
                && commitLog.GetStatus(stamp.Xmin) == XactStatus.Committed;
        }

        // A page with no readable record is not reported all-visible.
        allVisible = everyVisible && records > 0;
        return false;
    }

    /// <summary>The chain's pages, in order.</summary>
    public IEnumerable<Primitives.PageId> Pages()
    {
        var current = FirstPage;
        // The walk ends at a page that no longer exists as well as at the end of the chain.
        while (!current.IsNone && _pool.PageExists(current))
        {
            // The page is yielded before it is fixed, and the latch covers only reading its
            // successor, so no latch is held while the caller runs.
            yield return current;
            using (PageRef frame = _pool.Fix(current, PageLatchMode.Read))
                current = new SlottedPage(frame.Bytes).Header.NextPage;
        }
    }

    /// <summary>Every overflow page referenced by a record on the heap.</summary>
    public List<Primitives.PageId> OverflowPages(in AccessToken token)
    {
        token.Demand(ObjectId, AccessIntent.Read);

        var pages = new List<Primitives.PageId>();
        var pageId = FirstPage;
        while (!pageId.IsNone && _pool.PageExists(pageId))
        {
            using PageRef frame = _pool.Fix(pageId, PageLatchMode.Read);
            var sp = new SlottedPage(frame.Bytes);
            // Every slot is read, dead versions included, with no 512-slot limit.
            for (int i = 0; i < sp.SlotCount; i++)
            {
                if (sp.TryRead(i, out var rec) && rec.Length >= 16 && RecordAccessor.IsPayloadOverflowed(rec))
                    pages.AddRange(Overflow.Pages(BlobRef.Read(RecordAccessor.GetPayloadReference(rec, Schema))));
            }
            pageId = sp.Header.NextPage;
        }
        return pages;
    }

    /// <summary>Overflow size check used by inserts: the record's length in bytes.</summary>
    public static int InsertCharge(ReadOnlySpan<byte> record) => record.Length;

    /// <summary>The page's free space after compaction.</summary>
    private static int FreeBytesForInsert(SlottedPage slotted) => slotted.FreeBytesAfterCompaction;

    /// <summary>
    /// Whether a live row can grow its header by its xmax in place: compaction
    /// must leave at least 4 bytes; otherwise the row must relocate.
    /// </summary>
    private static bool CanExpandXmaxInPlace(SlottedPage slotted)
        => FreeBytesForInsert(slotted) + 4 >= 8;

    /// <summary>
    /// Relocation records are reached through their forwarders, so visiting them directly would
    /// deliver a row twice. Slots under 16 bytes hold no version header.
    /// </summary>
    private static bool ShouldSkipScanSlot(ReadOnlySpan<byte> record)
        => record.Length < 16 || RecordHeader.IsRelocation(record);

    private bool TryReadRecordBytes(Primitives.PageId pageId, ushort slot, out byte[] bytes)
    {
        if (pageId.IsNone || !_pool.PageExists(pageId))
        {
            bytes = Array.Empty<byte>();
            return false;
        }
        using PageRef page = _pool.Fix(pageId, PageLatchMode.Read);
        var sp = new SlottedPage(page.Bytes);
        if (slot >= sp.SlotCount || !sp.TryRead(slot, out var rec) || rec.Length < 16)
        {
            bytes = Array.Empty<byte>();
            return false;
        }
        // The bytes are copied because the span points into the page and is invalid once the latch
        // is released.
        bytes = rec.ToArray();
        return true;
    }

    private bool TryResolveBody(
        Primitives.PageId holdingPageId,
        SlottedPage holding,
        ReadOnlySpan<byte> record,
        out byte[] body)
    {
        if (!RecordHeader.IsForwarded(record))
        {
            body = record.ToArray();
            return true;
        }
        if (!RecordHeader.TryReadForwardTarget(record, out Primitives.PageId fwdPageId, out ushort fwdSlot))
        {
            body = Array.Empty<byte>();
            return false;
        }
        // The caller already latches the holding page, so a target on it is read from the given
        // view instead of being fixed again.
        if (fwdPageId == holdingPageId)
        {
            // The target is on the holding page: read it in place.
            if (fwdSlot < holding.SlotCount && holding.TryRead(fwdSlot, out var local))
            {
                if (local.Length >= 16)
                {
                    body = local.ToArray();
                    return true;
                }
            }
            body = Array.Empty<byte>();
            return false;
        }
        // A target on another page is fixed while the holding page stays latched.
        return TryReadRecordBytes(fwdPageId, fwdSlot, out body);
    }

    private bool TryVisitResolvedBody(
        Primitives.PageId holdingPageId,
        SlottedPage holding,
        ReadOnlySpan<byte> record,
        HeapVisibleVisitor visit)
    {
        // This returns false without calling the visitor when the slot is skipped or the forwarder
        // cannot be resolved.
        if (ShouldSkipScanSlot(record)) return false;
        if (!RecordHeader.IsForwarded(record))
        {
            visit(record);
            return true;
        }
        if (!RecordHeader.TryReadForwardTarget(record, out Primitives.PageId fwdPageId, out ushort fwdSlot))
            return false;

        if (fwdPageId == holdingPageId)
        {
            if (fwdSlot < holding.SlotCount && holding.TryRead(fwdSlot, out var local)
                && local.Length >= 16)
            {
                visit(local);
                return true;
            }
            return false;
        }

        if (fwdPageId.IsNone || !_pool.PageExists(fwdPageId)) return false;
        using PageRef page = _pool.Fix(fwdPageId, PageLatchMode.Read);
        var sp = new SlottedPage(page.Bytes);
        if (fwdSlot >= sp.SlotCount || !sp.TryRead(fwdSlot, out var target) || target.Length < 16)
            return false;
        // The visitor runs while both the holding page and the target page are latched.
        visit(target);
        return true;
    }

    public long PagesUnlinked { get; private set; }
    public long PagesFreed { get; private set; }      // maintained by ReleaseUnlinked

    /// <summary>
    /// Overflow pages of pruned versions awaiting release, each with the xid
    /// of the transaction that pruned them.
    /// </summary>
    private readonly List<(Primitives.PageId Page, Xid Horizon)> _pending = new();

    /// <summary>Free every pending page whose recorded xid is earlier than
    /// <paramref name="horizon"/>. Returns the number returned to the page allocator.</summary>
    public int ReleaseUnlinked(Xid horizon)
    {
        List<Primitives.PageId>? freed = null;
        lock (_pending)
        {
            // Walking backwards keeps RemoveAt from shifting entries not yet visited.
            for (int i = _pending.Count - 1; i >= 0; i--)
            {
                // Strictly earlier: an entry recorded with the horizon's own xid stays pending.
                if (_pending[i].Horizon.Value < horizon.Value)
                {
                    (freed ??= new()).Add(_pending[i].Page);
                    _pending.RemoveAt(i);
                }
            }
        }
        if (freed is null) return 0;
        // Pages are returned to the allocator outside the lock.
        foreach (var p in freed) { _allocator.Free(p); PagesFreed++; }
        return freed.Count;
    }

    public int PendingFreeCount { get { lock (_pending) return _pending.Count; } }

    /// <summary>
    /// Cumulative count of pages on which this heap has pruned dead versions
    /// in place since opening it.
    /// </summary>
    public long PagesPrunedSinceOpen { get; private set; }

    /// <summary>Invoked with the resolved body of every version about to be pruned.</summary>
    public PrunedVersion? OnVersionPruned { get; set; }

    /// <summary>
    /// The version can never be visible again: its inserter aborted, or its
    /// deleter committed below <paramref name="horizon"/>.
    /// </summary>
    private static bool IsPermanentlyInvisible(in VersionStamp stamp, Xid horizon, CommitLog commitLog)
    {
        // An aborted inserter makes the version dead whatever its xmax says.
        if (commitLog.GetStatus(stamp.Xmin) == XactStatus.Aborted) return true;
        // An xmax of zero is treated like Invalid: the version is not deleted.
        if (stamp.Xmax == Xid.Invalid || stamp.Xmax.Value == 0) return false;
        // Strictly below the horizon. With horizon 100, a version deleted by committed xid 99 is
        // dead, but one deleted by committed xid 100 is not yet.
        return commitLog.GetStatus(stamp.Xmax) == XactStatus.Committed && stamp.Xmax.Value < horizon.Value;
    }

    /// <summary>
    /// Stamp a version deleted by the given transaction (sets <c>xmax</c>). A row
    /// that already carries an xmax, or whose page has room for the header to
    /// grow, is stamped in place. Otherwise the expanded row is inserted
    /// elsewhere as a relocation and the original slot becomes a forwarder to it.
    /// </summary>
    public bool Delete(in AccessToken token, ElvitiaTransaction transaction, Primitives.Rid rid)
    {
        ArgumentNullException.ThrowIfNull(transaction);
        token.Demand(ObjectId, AccessIntent.Write);

        byte[]? relocatedBytes = null;
        Xid relocateOldXmin = default;
        uint relocateSchemaId = 0;

        // Prepare under the original page's write latch, but do not hold that
        // latch while the replacement insert latches destination pages.
        using (PageRef pageRef = _pool.Fix(rid.Page, PageLatchMode.Write))
        {
            var sp = new SlottedPage(pageRef.Bytes);
            if (!sp.TryRead(rid.Slot, out var old) || old.Length < 16) return false;
            // A relocation record is reached only through its forwarder, so its own rid cannot be
            // deleted.
            if (RecordHeader.IsRelocation(old)) return false;

            var oldStamp = VersionStamp.From(old);
            // The conflict check runs before any change, so a conflicting delete leaves the page
            // untouched.
            if (Visibility.IsWriteConflict(in oldStamp, transaction.Xid, transaction.CommitLog))
                throw new WriteConflictException(
                    "this row was changed by a concurrent transaction, so writing over it would lose that change; " +
                    "the statement was not applied and can be retried");

            bool hasXmax = (RecordHeader.FlagsOf(old) & RecordFlags.HasXmax) != 0;
            // A row that already has an xmax field is restamped in its existing header bytes.
            // Otherwise the header grows in place only when compaction can make the room.
            if (hasXmax || CanExpandXmaxInPlace(sp))
            {
                Span<byte> deletePayload = stackalloc byte[10];
                HeapDeletePayload.Write(deletePayload, rid.Slot, transaction.WriteXid);
                _mutator.Mutate(
                    pageRef,
                    WalRecordType.HeapDelete,
                    transaction.Xid,
                    deletePayload);
                Interlocked.Increment(ref _mutationGeneration);
                InvalidateVisibleCountCache();
                return true;
            }

            // No room to grow the header in place: the expanded row moves to a
            // new rid and the original slot becomes a forwarder below.
            relocatedBytes = RecordHeader.ExpandWithXmax(old, transaction.WriteXid);
            // The relocated copy is marked as a relocation so that scans, probes and the first
            // pass of pruning skip it and reach it only through the forwarder.
            RecordHeader.MarkRelocation(relocatedBytes);
            relocateOldXmin = RecordHeader.XminOf(old);
            relocateSchemaId = RecordHeader.SchemaIdOf(old);
        }

        // The original page is not latched here, and the insert may choose that same page. This
        // call also bumps the appended-version and generation counters.
        Primitives.Rid relocated = Insert(in token, transaction, relocatedBytes!);

        // The page was unlatched during the insert, so the slot is read and checked again.
        using (PageRef pageRef = _pool.Fix(rid.Page, PageLatchMode.Write))
        {
            var sp = new SlottedPage(pageRef.Bytes);
            if (!sp.TryRead(rid.Slot, out var current) || current.Length < 16)
                throw new InvalidOperationException(
                    $"heap delete relocate lost the original slot {rid.Slot} on page {rid.Page.Value} " +
                    $"after inserting the relocated body");

            var currentStamp = VersionStamp.From(current);
            // A conflict is raised only if the row now also carries an xmax.
            if (Visibility.IsWriteConflict(in currentStamp, transaction.Xid, transaction.CommitLog)
                && (RecordHeader.FlagsOf(current) & RecordFlags.HasXmax) != 0)
                throw new WriteConflictException(
                    "this row was changed by a concurrent transaction while relocating for xmax; " +
                    "the statement was not applied and can be retried");

            // Another path stamped or forwarded the row while it was unlatched, and the delete
            // counts as done.
            if (RecordHeader.IsForwarded(current) || (RecordHeader.FlagsOf(current) & RecordFlags.HasXmax) != 0)
            {
                Interlocked.Increment(ref _mutationGeneration);
                InvalidateVisibleCountCache();
                return true;
            }

            // The forwarder keeps the old version's xmin and schema id, so its stamp still answers
            // visibility under the original rid while its target holds the body.
            byte[] stub = RecordHeader.BuildForwarder(
                relocateOldXmin,
                transaction.WriteXid,
                relocateSchemaId,
                relocated.Page,
                relocated.Slot);
            if (!sp.TryReplace(rid.Slot, stub))
                throw new InvalidOperationException(
                    $"heap delete could not install a 30-byte forwarder in " +
                    $"slot {rid.Slot} on page {rid.Page.Value} (original was {current.Length} bytes); " +
                    $"the relocated body was inserted but the original rid has no pointer");
            // TryReplace edited the page bytes directly rather than through the mutator, so a full
            // page image is logged to put the forwarder into the log.
            if (_mutator.LogFullPageImage(pageRef, transaction.Xid).IsInvalid)
                throw new InvalidOperationException(
                    "the log refused a heap page image after installing a delete forwarder");
            // Free space is re-recorded because the forwarder can differ in size from the row it
            // replaced.
            FreeSpace.Record(rid.Page, FreeBytesForInsert(sp));
        }

        Interlocked.Increment(ref _mutationGeneration);
        InvalidateVisibleCountCache();
        return true;
    }

    /// <summary>
    /// Update a row the MVCC way: stamp the old version dead, insert the new one.
    /// Returns the new version's <see cref="Primitives.Rid"/>.
    /// </summary>
    public Primitives.Rid Update(in AccessToken token, ElvitiaTransaction transaction, Primitives.Rid rid, ReadOnlySpan<byte> record)
    {
        // A row that cannot be deleted yields Rid.None and no new version. When the delete
        // relocates, this is a second Insert call, so VersionsAppended grows by two.
        if (!Delete(in token, transaction, rid)) return Primitives.Rid.None;
        return Insert(in token, transaction, record);
    }

    /// <summary>
    /// Fold the INT64 at <paramref name="columnSlot"/> of every visible row into
    /// the callback. Rows without a readable value invoke the callback with
    /// hasValue false. Forwarded rows are folded through their relocated body.
    /// The scan stops when the callback returns false. Returns the rows visited.
    /// </summary>
    public long ScanInt64Column(in AccessToken token,
                                in Snapshot snapshot,
                                CommitLog commitLog,
                                int columnSlot,
                                Int64ColumnVisitor onKey,
                                StatementInterrupt? interrupt = null)
    {
        ArgumentNullException.ThrowIfNull(commitLog);
        ArgumentNullException.ThrowIfNull(onKey);
        token.Demand(ObjectId, AccessIntent.Read);

        long visited = 0;
        var pageId = FirstPage;
        // The all-visible bit stands only for a current snapshot with no xid of its own. AS-OF
        // snapshots and a transaction's own snapshot test every row.
        VisibilityMap? map = snapshot.Kind == SnapshotKind.AsOfTime || !snapshot.MyXid.IsInvalid
            ? null
            : _mutator.Visibility;
        var schema = Schema;

        while (!pageId.IsNone)
        {
            interrupt?.ThrowIfRequested();
            using PageRef page = _pool.Fix(pageId, PageLatchMode.Read);
            var sp = new SlottedPage(page.Bytes);
            var hdr = sp.Header;
            Primitives.PageId next = hdr.NextPage;

            // A successful TryGetSuccessor is read as the page's all-visible bit; the successor it
            // reports is not needed here.
            bool allVisible = map is not null && map.TryGetSuccessor(pageId, out _);
            for (int i = 0; i < sp.SlotCount; i++)
            {
                if (!sp.TryRead(i, out var rec) || ShouldSkipScanSlot(rec)) continue;
                if (!allVisible)
                {
                    // A forwarder's visibility comes from the forwarder's own stamp. Its body is
                    // fetched afterwards from the relocation target.
                    var stamp = VersionStamp.From(rec);
                    if (!Visibility.IsVisible(in stamp, in snapshot, commitLog)) continue;
                }

                if (RecordHeader.IsForwarded(rec))
                {
                    bool stop = false;
                    if (!TryVisitResolvedBody(pageId, sp, rec, body =>
                    {
                        visited++;
                        if (RecordAccessor.TryGetInt64AtSlot(body, schema, columnSlot, out long bodyKey))
                        {
                            // The lambda cannot return from this method, so a stop request travels
                            // out through the flag.
                            if (!onKey(true, bodyKey)) { stop = true; return; }
                        }
                        else if (!onKey(false, 0)) stop = true;
                    })) continue;
                    if (stop) return visited;
                    continue;
                }

                visited++;
                if (RecordAccessor.TryGetInt64AtSlot(rec, schema, columnSlot, out long key))
                {
                    if (!onKey(true, key)) return visited;
                    continue;
                }

                // One folded value per row: a row without a value contributes
                // hasValue false; the callback may still stop the scan.
                if (!onKey(false, 0)) return visited;
            }

            pageId = next;
        }
        return visited;
    }

    /// <summary>
    /// Count the INT64 values at <paramref name="columnSlot"/> of every visible
    /// row into the caller's buckets: values in [0, dense.Length) go to the
    /// dense buckets, others to the sparse dictionary, rows without a value to
    /// <paramref name="nullCount"/>. First-seen order is kept in the order
    /// lists. Forwarded rows are counted through their relocated body.
    /// Returns the rows visited.
    /// </summary>
    public long CountInt64ColumnDense(in AccessToken token,
                                      in Snapshot snapshot,
                                      CommitLog commitLog,
                                      int columnSlot,
                                      Span<long> dense,
                                      Span<bool> denseSeen,
                                      List<long> denseOrder,
                                      Dictionary<long, long> sparse,
                                      List<long> sparseOrder,
                                      out long nullCount,
                                      StatementInterrupt? interrupt = null)
    {
        ArgumentNullException.ThrowIfNull(commitLog);
        ArgumentNullException.ThrowIfNull(denseOrder);
        ArgumentNullException.ThrowIfNull(sparse);
        ArgumentNullException.ThrowIfNull(sparseOrder);
        if (dense.Length != denseSeen.Length)
            throw new ArgumentException("dense and denseSeen lengths must match");
        token.Demand(ObjectId, AccessIntent.Read);

        nullCount = 0;
        long visited = 0;
        var pageId = FirstPage;
        VisibilityMap? map = snapshot.Kind == SnapshotKind.AsOfTime || !snapshot.MyXid.IsInvalid
            ? null
            : _mutator.Visibility;
        var schema = Schema;
        int denseLimit = dense.Length;

        while (!pageId.IsNone)
        {
            interrupt?.ThrowIfRequested();
            using PageRef page = _pool.Fix(pageId, PageLatchMode.Read);
            var sp = new SlottedPage(page.Bytes);
            Primitives.PageId next = sp.Header.NextPage;

            bool allVisible = map is not null && map.TryGetSuccessor(pageId, out _);
            for (int i = 0; i < sp.SlotCount; i++)
            {
                if (!sp.TryRead(i, out var rec) || ShouldSkipScanSlot(rec)) continue;
                if (!allVisible)
                {
                    var stamp = VersionStamp.From(rec);
                    if (!Visibility.IsVisible(in stamp, in snapshot, commitLog)) continue;
                }

                if (RecordHeader.IsForwarded(rec))
                {
                    // A malformed forwarder or an unreadable target is skipped.
                    if (!TryResolveBody(pageId, sp, rec, out var body)) continue;
                    CountInt64IntoBuckets(body, schema, columnSlot, dense, denseSeen, denseOrder,
                                          sparse, sparseOrder, denseLimit, ref nullCount, ref visited);
                    continue;
                }

                CountInt64IntoBuckets(rec, schema, columnSlot, dense, denseSeen, denseOrder,
                                      sparse, sparseOrder, denseLimit, ref nullCount, ref visited);
            }

            pageId = next;
        }
        return visited;
    }

    /// <summary>Fold one live row's column-<paramref name="columnSlot"/> INT64 value into
    /// the caller's buckets; a non-null value the dense range does not cover (a
    /// negative, or one past <paramref name="denseLimit"/>) is counted sparse, and a
    /// row without a readable INT64 counts as null.</summary>
    private static void CountInt64IntoBuckets(
        ReadOnlySpan<byte> body,
        RecordSchema schema,
        int columnSlot,
        Span<long> dense,
        Span<bool> denseSeen,
        List<long> denseOrder,
        Dictionary<long, long> sparse,
        List<long> sparseOrder,
        int denseLimit,
        ref long nullCount,
        ref long visited)
    {
        visited++;
        // A row without a readable INT64 counts as visited and as null.
        if (!RecordAccessor.TryGetInt64AtSlot(body, schema, columnSlot, out long value))
        {
            nullCount++;
            return;
        }

        // The unsigned compare sends negatives to the sparse side in one test. With 100 dense
        // buckets, 42 lands in dense[42], while -1 (huge as a ulong) and 100 both go to the sparse
        // dictionary.
        if ((ulong)value < (ulong)denseLimit)
        {
            int index = (int)value;
            // denseSeen marks a value's first sighting, so denseOrder lists each value once, in
            // first-seen order.
            if (!denseSeen[index])
            {
                denseSeen[index] = true;
                denseOrder.Add(value);
            }
            dense[index]++;
            return;
        }

        // The dictionary slot is added as zero on first sight, so one lookup both records
        // first-seen order and counts.
        ref long count = ref CollectionsMarshal.GetValueRefOrAddDefault(sparse, value, out bool existed);
        if (!existed) sparseOrder.Add(value);
        count++;
    }

    /// <summary>
    /// Collect the INT64 at <paramref name="idSlot"/> and the UTF-8 value at
    /// <paramref name="utf8Slot"/> of every visible row into parallel arrays
    /// and one byte arena (offset -1 where the row has no UTF-8 value).
    /// Returns the number of rows collected; the arrays may be longer.
    /// </summary>
    public int CollectIdUtf8(
        in AccessToken token,
        in Snapshot snapshot,
        CommitLog commitLog,
        int idSlot,
        int utf8Slot,
        out long[] ids,
        out byte[] arena,
        out int[] offsets,
        out int[] lengths,
        StatementInterrupt? interrupt = null)
    {
        ArgumentNullException.ThrowIfNull(commitLog);
        token.Demand(ObjectId, AccessIntent.Read);

        // Room for 8192 rows to start; the arrays double as needed.
        var collectedIds = new long[PageSizeHint];
        var collectedOffsets = new int[PageSizeHint];
        var collectedLengths = new int[PageSizeHint];
        // The byte arena starts at 128 KiB.
        var bytes = new byte[128 * 1024];
        int write = 0;
        int count = 0;
        var pageId = FirstPage;
        VisibilityMap? map = snapshot.Kind == SnapshotKind.AsOfTime || !snapshot.MyXid.IsInvalid
            ? null
            : _mutator.Visibility;
        var schema = Schema;

        while (!pageId.IsNone)
        {
            interrupt?.ThrowIfRequested();
            using PageRef page = _pool.Fix(pageId, PageLatchMode.Read);
            var sp = new SlottedPage(page.Bytes);
            Primitives.PageId next = sp.Header.NextPage;

            bool allVisible = map is not null && map.TryGetSuccessor(pageId, out _);
            for (int i = 0; i < sp.SlotCount; i++)
            {
                if (!sp.TryRead(i, out var rec) || ShouldSkipScanSlot(rec)) continue;
                if (!allVisible)
                {
                    var stamp = VersionStamp.From(rec);
                    if (!Visibility.IsVisible(in stamp, in snapshot, commitLog)) continue;
                }

                if (RecordHeader.IsForwarded(rec))
                {
                    if (!TryResolveBody(pageId, sp, rec, out var body)) continue;
                    CollectIdUtf8Row(body, schema, idSlot, utf8Slot, ref collectedIds,
                        ref collectedOffsets, ref collectedLengths, ref bytes, ref write, ref count);
                    continue;
                }

                CollectIdUtf8Row(rec, schema, idSlot, utf8Slot, ref collectedIds,
                    ref collectedOffsets, ref collectedLengths, ref bytes, ref write, ref count);
            }

            pageId = next;
        }

        // The returned arrays may be longer than the count; only the first count entries hold
        // rows.
        ids = collectedIds;
        arena = bytes;
        offsets = collectedOffsets;
        lengths = collectedLengths;
        return count;
    }

    /// <summary>Append one visible row's id and UTF-8 value to the collect buffers,
    /// growing them as needed; a missing id is recorded as 0.</summary>
    private static void CollectIdUtf8Row(
        ReadOnlySpan<byte> body,
        RecordSchema schema,
        int idSlot,
        int utf8Slot,
        ref long[] collectedIds,
        ref int[] collectedOffsets,
        ref int[] collectedLengths,
        ref byte[] bytes,
        ref int write,
        ref int count)
    {
        if (count == collectedIds.Length)
        {
            int next = collectedIds.Length * 2;
            Array.Resize(ref collectedIds, next);
            Array.Resize(ref collectedOffsets, next);
            Array.Resize(ref collectedLengths, next);
        }

        // A row without an id is recorded as 0, the same as a real id of 0.
        if (!RecordAccessor.TryGetInt64AtSlot(body, schema, idSlot, out long key))
            key = 0;
        collectedIds[count] = key;

        if (RecordAccessor.TryGetColumnUtf8(body, schema, utf8Slot, out var value))
        {
            if (write + value.Length > bytes.Length)
            {
                // For example, a 131072-byte arena holding 131000 bytes that must take 100 more
                // grows to max(262144, 131100) = 262144 bytes.
                int next = Math.Max(bytes.Length * 2, write + value.Length);
                Array.Resize(ref bytes, next);
            }
            value.CopyTo(bytes.AsSpan(write));
            collectedOffsets[count] = write;
            collectedLengths[count] = value.Length;
            write += value.Length;
        }
        else
        {
            // Offset -1 marks a row with no UTF-8 value, and its length is 0.
            collectedOffsets[count] = -1;
            collectedLengths[count] = 0;
        }

        count++;
    }

    /// <summary>
    /// Walk every page and invoke the callback for each version the snapshot
    /// sees; forwarded rows are delivered with their relocated body under the
    /// original rid. The walk stops when the callback returns false.
    /// Returns the rows visited.
    /// </summary>
    public long Scan(
        in AccessToken token,
        in Snapshot snapshot,
        CommitLog commitLog,
        HeapScanCallback callback,
        StatementInterrupt? interrupt = null)
    {
        ArgumentNullException.ThrowIfNull(commitLog);
        ArgumentNullException.ThrowIfNull(callback);
        token.Demand(ObjectId, AccessIntent.Read);

        long visited = 0;
        var pageId = FirstPage;
        VisibilityMap? map = snapshot.Kind == SnapshotKind.AsOfTime || !snapshot.MyXid.IsInvalid
            ? null
            : _mutator.Visibility;
        while (!pageId.IsNone)
        {
            interrupt?.ThrowIfRequested();
            using PageRef page = _pool.Fix(pageId, PageLatchMode.Read);
            var sp = new SlottedPage(page.Bytes);
            var hdr = sp.Header;
            Primitives.PageId next = hdr.NextPage;

            // On an all-visible page the per-row visibility test is skipped.
            bool allVisible = map is not null && map.TryGetSuccessor(pageId, out _);
            for (int i = 0; i < sp.SlotCount; i++)
            {
                if (!sp.TryRead(i, out var rec) || ShouldSkipScanSlot(rec)) continue;
                if (!allVisible)
                {
                    var stamp = VersionStamp.From(rec);
                    if (!Visibility.IsVisible(in stamp, in snapshot, commitLog)) continue;
                }

                // A forwarded row is delivered under its original rid with the relocated body.
                var rid = new Primitives.Rid(pageId, (ushort)i);
                if (RecordHeader.IsForwarded(rec))
                {
                    bool stop = false;
                    if (!TryVisitResolvedBody(pageId, sp, rec, body =>
                    {
                        visited++;
                        if (!callback(rid, body)) stop = true;
                    })) continue;
                    if (stop) return visited;
                    continue;
                }

                visited++;
                // The record span points into the latched page and is valid only during the
                // callback.
                if (!callback(rid, rec)) return visited;
            }

            pageId = next;
        }
        return visited;
    }

    /// <summary>
    /// Rows a count under <paramref name="snapshot"/> would see, without
    /// building <c>Rid</c>s and tuple records for a callback. Rows on
    /// all-visible pages are counted without a visibility test. A count under
    /// a snapshot with no in-progress transactions and no own xid is cached
    /// until the heap changes or different snapshot bounds are asked for.
    /// </summary>
    public long CountVisible(
        in AccessToken token,
        in Snapshot snapshot,
        CommitLog commitLog,
        StatementInterrupt? interrupt = null)
    {
        ArgumentNullException.ThrowIfNull(commitLog);
        token.Demand(ObjectId, AccessIntent.Read);

        // Read once, so the cache check and the cached value use the same generation.
        long generation = Interlocked.Read(ref _mutationGeneration);

        bool emptyInProgress = snapshot.InProgress.IsEmpty;
        // Reuse needs the same generation and the same snapshot bounds: xmin, xmax and AS-OF
        // ticks.
        lock (_visibleCountLock)
        {
            long cached = _visibleCountCache;
            if (emptyInProgress &&
                snapshot.MyXid.IsInvalid &&
                cached >= 0 &&
                _visibleCountGeneration == generation &&
                _visibleCountXmin == snapshot.Xmin.Value &&
                _visibleCountXmax == snapshot.Xmax.Value &&
                _visibleCountAsOfTicks == snapshot.AsOfTicks)
                return cached;
        }

        long visible = 0;
        var pageId = FirstPage;

        VisibilityMap? map = snapshot.Kind == SnapshotKind.AsOfTime || !snapshot.MyXid.IsInvalid
            ? null
            : _mutator.Visibility;

        while (!pageId.IsNone)
        {
            interrupt?.ThrowIfRequested();
            using PageRef page = _pool.Fix(pageId, PageLatchMode.Read);
            var sp = new SlottedPage(page.Bytes);
            var hdr = sp.Header;
            Primitives.PageId next = hdr.NextPage;

            bool allVisible = map is not null && map.TryGetSuccessor(pageId, out _);
            for (int i = 0; i < sp.SlotCount; i++)
            {
                // Forwarders count by their own stamp and relocation targets are skipped, so a
                // relocated row counts once.
                if (!sp.TryRead(i, out var rec) || ShouldSkipScanSlot(rec)) continue;
                if (allVisible)
                {
                    visible++;
                    continue;
                }
                var stamp = VersionStamp.From(rec);
                if (Visibility.IsVisible(in stamp, in snapshot, commitLog))
                    visible++;
            }

            pageId = next;
        }

        // Only a snapshot with no in-progress transactions and no own xid is memoized.
        if (emptyInProgress && snapshot.MyXid.IsInvalid)
        {
            // The generation was read before the walk. If a write lands during the walk, this
            // entry carries the older generation and the next call recomputes instead of reusing
            // the count.
            lock (_visibleCountLock)
            {
                _visibleCountCache = visible;
                _visibleCountGeneration = generation;
                _visibleCountXmin = snapshot.Xmin.Value;
                _visibleCountXmax = snapshot.Xmax.Value;
                _visibleCountAsOfTicks = snapshot.AsOfTicks;
            }
        }

        return visible;
    }

    private void InvalidateVisibleCountCache()
        => Interlocked.Exchange(ref _visibleCountCache, -1L);

    /// <summary>
    /// Visit every row version on the heap (live and dead), regardless of
    /// snapshot - for index builders, which decide visibility from the
    /// version stamps. The caller must hold a read lock to keep the chain
    /// stable.
    /// </summary>
    public long ScanEveryVersion(in AccessToken token, HeapScanCallback callback)
    {
        ArgumentNullException.ThrowIfNull(callback);
        token.Demand(ObjectId, AccessIntent.Read);

        long visited = 0;
        var pageId = FirstPage;
        while (!pageId.IsNone)
            pageId = ScanPage(in token, pageId, callback, ref visited);
        return visited;
    }

    /// <summary>
    /// Visit every row version on one page (live and dead) and return the
    /// next page id (<see cref="Primitives.PageId.None"/> at the tail or when
    /// the callback stopped the walk). Same contract as
    /// <see cref="ScanEveryVersion"/>.
    /// </summary>
    public Primitives.PageId ScanPage(
        in AccessToken token,
        Primitives.PageId page,
        HeapScanCallback callback)
    {
        ArgumentNullException.ThrowIfNull(callback);
        token.Demand(ObjectId, AccessIntent.Read);
        long visited = 0;
        // The visit count is discarded.
        return ScanPage(in token, page, callback, ref visited);
    }

    private Primitives.PageId ScanPage(
        in AccessToken token,
        Primitives.PageId page,
        HeapScanCallback callback,
        ref long visited)
    {
        if (page.IsNone) return Primitives.PageId.None;
        using PageRef pageRef = _pool.Fix(page, PageLatchMode.Read);
        var sp = new SlottedPage(pageRef.Bytes);
        var next = sp.Header.NextPage;

        for (int i = 0; i < sp.SlotCount; i++)
        {
            if (!sp.TryRead(i, out var rec) || ShouldSkipScanSlot(rec)) continue;

            var rid = new Primitives.Rid(page, (ushort)i);
            if (RecordHeader.IsForwarded(rec))
            {
                bool stop = false;
                // A ref parameter cannot be captured by a lambda, so the count runs in a local and
                // is copied back only when the forwarder resolved.
                long counted = visited;
                if (!TryVisitResolvedBody(page, sp, rec, body =>
                {
                    counted++;
                    if (!callback(rid, body)) stop = true;
                })) continue;
                visited = counted;
                if (stop) return Primitives.PageId.None;
                continue;
            }

            visited++;
            if (!callback(rid, rec)) return Primitives.PageId.None;
        }
        return next;
    }

    /// <summary>
    /// Just the visibility bit for a row. For a snapshot that is neither
    /// AS-OF nor owned by a transaction, a row on an all-visible page is
    /// visible without reading it; otherwise <see cref="Probe"/> decides.
    /// </summary>
    public bool IsVisibleAt(
        in AccessToken token,
        Primitives.Rid rid,
        in Snapshot snapshot,
        CommitLog commitLog)
    {
        ArgumentNullException.ThrowIfNull(commitLog);
        token.Demand(ObjectId, AccessIntent.Read);
        if (rid.IsNone) return false;

        // The page's bit answers for the row without the page being latched.
        if (snapshot.Kind != SnapshotKind.AsOfTime &&
            snapshot.MyXid.IsInvalid &&
            _mutator.Visibility?.TryGetSuccessor(rid.Page, out _) == true)
            return true;

        return Probe(in token, rid, in snapshot, commitLog) == VersionPresence.Visible;
    }

    /// <summary>
    /// True only when every heap page carries an all-visible bit. False for
    /// AS-OF snapshots, snapshots owned by a transaction, an absent map, a
    /// page without the bit, or a walk longer than a million pages.
    /// </summary>
    public bool IsFullyAllVisible(in AccessToken token, in Snapshot snapshot)
    {
        token.Demand(ObjectId, AccessIntent.Read);
        if (snapshot.Kind == SnapshotKind.AsOfTime || !snapshot.MyXid.IsInvalid)
            return false;
        var map = _mutator.Visibility;
        if (map is null) return false;
        var pageId = FirstPage;
        // A heap with no first page counts as fully all-visible.
        if (pageId.IsNone) return true;
        int walked = 0;
        while (!pageId.IsNone)
        {
            // The walk follows successors recorded in the visibility map, not page headers, so no
            // heap page is latched.
            if (!map.TryGetSuccessor(pageId, out var successor)) return false;
            pageId = successor;
            if (++walked > 1_000_000) return false; // runaway-cycle truncation
        }
        return true;
    }

    /// <summary>
    /// Answer the visibility question for the row version at
    /// <paramref name="rid"/> under the caller's snapshot: visible, in flight,
    /// dead, present but not visible, or missing. This method owns no key;
    /// matching the fetched record against an index key is the caller's job.
    /// </summary>
    public VersionPresence Probe(
        in AccessToken token,
        Primitives.Rid rid,
        in Snapshot snapshot,
        CommitLog commitLog)
    {
        ArgumentNullException.ThrowIfNull(commitLog);
        token.Demand(ObjectId, AccessIntent.Read);
        if (rid.IsNone || !_pool.PageExists(rid.Page)) return VersionPresence.Missing;

        using PageRef page = _pool.Fix(rid.Page, PageLatchMode.Read);
        var sp = new SlottedPage(page.Bytes);
        // Only the stamp in the slot is read. Forwarders are judged by their own stamp, and
        // relocation targets count as missing.
        if (rid.Slot >= sp.SlotCount || !sp.TryRead(rid.Slot, out var rec)
            || rec.Length < 16 || RecordHeader.IsRelocation(rec))
            return VersionPresence.Missing;

        var stamp = VersionStamp.From(rec);
        if (Visibility.IsVisible(in stamp, in snapshot, commitLog))
            return VersionPresence.Visible;
        // This is checked before the inserter's status, so a row deleted by the snapshot's own
        // transaction reads as dead.
        if (Visibility.IsDeletedByUs(in stamp, snapshot.MyXid, commitLog))
            return VersionPresence.Dead;

        // An in-progress inserter means in flight, and any other non-committed status means dead.
        var status = commitLog.GetStatus(stamp.Xmin);
        if (status == XactStatus.InProgress)
            return VersionPresence.InFlight;
        if (status != XactStatus.Committed)
            return VersionPresence.Dead;

        // A committed version this snapshot cannot see is dead once its deleter committed;
        // otherwise it is invisible to this snapshot only.
        return !stamp.Xmax.IsInvalid && commitLog.GetStatus(stamp.Xmax) == XactStatus.Committed
            ? VersionPresence.Dead
            : VersionPresence.Invisible;
    }

    /// <summary>
    /// Byte-returning spelling of <see cref="TryVisitVisible"/>: the bytes of
    /// the visible version are copied out before the page latch is released.
    /// </summary>
    public bool TryReadVisible(
        in AccessToken token,
        Primitives.Rid rid,
        in Snapshot snapshot,
        CommitLog commitLog,
        out byte[] record)
    {
        byte[]? copy = null;
        if (!TryVisitVisible(in token, rid, in snapshot, commitLog, stored =>
        {
            // The span is valid only while the latch is held, so it is copied inside the visitor.
            copy = stored.ToArray();
        }))
        {
            record = Array.Empty<byte>();
            return false;
        }
        record = copy!;
        return true;
    }

    /// <summary>
    /// Borrowed-byte spelling of <see cref="TryReadVisible(in AccessToken, Rid,
    /// in Snapshot, CommitLog, out byte[])"/>: the visitor sees the stored
    /// version bytes inside the page latch, before the caller releases it.
    /// </summary>
    public bool TryVisitVisible(
        in AccessToken token,
        Primitives.Rid rid,
        in Snapshot snapshot,
        CommitLog commitLog,
        HeapVisibleVisitor visit)
    {
        ArgumentNullException.ThrowIfNull(commitLog);
        ArgumentNullException.ThrowIfNull(visit);
        token.Demand(ObjectId, AccessIntent.Read);
        if (rid.IsNone || !_pool.PageExists(rid.Page)) return false;

        using PageRef page = _pool.Fix(rid.Page, PageLatchMode.Read);
        var sp = new SlottedPage(page.Bytes);
        if (rid.Slot >= sp.SlotCount || !sp.TryRead(rid.Slot, out var rec)
            || ShouldSkipScanSlot(rec))
            return false;

        var stamp = VersionStamp.From(rec);
        if (!Visibility.IsVisible(in stamp, in snapshot, commitLog))
            return false;

        // Visibility is judged on the slot's own stamp; a forwarder's body comes from its target.
        return TryVisitResolvedBody(rid.Page, sp, rec, visit);
    }

    /// <summary>
    /// Resolve a batch of candidate rids and visit every visible body under
    /// its page's read latch. The rid span is reordered (sorted by page).
    /// Returns false when the visitor stopped the walk before exhausting the
    /// batch.
    /// </summary>
    public bool VisitVisible(
        in AccessToken token,
        System.Span<Primitives.Rid> rids,
        in Snapshot snapshot,
        CommitLog commitLog,
        HeapVisibleRidVisitor visit)
    {
        ArgumentNullException.ThrowIfNull(commitLog);
        ArgumentNullException.ThrowIfNull(visit);
        token.Demand(ObjectId, AccessIntent.Read);
        if (rids.IsEmpty) return true;
        // Sorting groups the rids by page, so each page is latched once for all its candidates.
        rids.Sort();

        int i = 0;
        while (i < rids.Length)
        {
            var pageId = rids[i].Page;
            // A rid on a missing page is skipped alone, because the next rid may be on another
            // page.
            if (pageId.IsNone || !_pool.PageExists(pageId)) { i++; continue; }

            using PageRef page = _pool.Fix(pageId, PageLatchMode.Read);
            var sp = new SlottedPage(page.Bytes);
            while (i < rids.Length && rids[i].Page == pageId)
            {
                var candidate = rids[i++];
                if (candidate.Slot >= sp.SlotCount || !sp.TryRead(candidate.Slot, out var rec)
                    || ShouldSkipScanSlot(rec))
                    continue;

                var stamp = VersionStamp.From(rec);
                if (!Visibility.IsVisible(in stamp, in snapshot, commitLog))
                    continue;

                if (!RecordHeader.IsForwarded(rec))
                {
                    if (!visit(candidate, rec)) return false;
                    continue;
                }
                // A malformed forwarder or an unreadable target contributes no
                // body for this candidate.
                bool keepGoing = true;
                if (!TryVisitResolvedBody(candidate.Page, sp, rec, body =>
                {
                    if (!visit(candidate, body)) keepGoing = false;
                })) continue;
                if (!keepGoing) return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Filter a set of candidate row ids down to the ones visible to a snapshot,
    /// <b>in place</b>: the head of the span ends up holding exactly the visible
    /// rids and the count is returned, the tail (<c>span[count..]</c>) is dead to
    /// the caller. The rids are sorted first; optional payloads are reordered and
    /// compacted with their rids.
    /// </summary>
    public int FilterVisible(
        in AccessToken token,
        System.Span<Primitives.Rid> rids,
        in Snapshot snapshot,
        CommitLog commitLog,
        System.Span<byte[]> payloads = default)
    {
        ArgumentNullException.ThrowIfNull(commitLog);
        token.Demand(ObjectId, AccessIntent.Read);
        if (rids.IsEmpty) return 0;
        // Payloads ride beside their rids: they must be sorted and compacted the
        // same way, or a kept rid reads a rejected one's payload.
        if (!payloads.IsEmpty && payloads.Length != rids.Length)
            throw new System.ArgumentException(
                $"rids ({rids.Length}) and payloads ({payloads.Length}) differ",
                nameof(payloads));

        if (rids.Length > 1)
        {
            if (payloads.IsEmpty)
            {
                // With no payloads, a plain sort is enough.
                rids.Sort();
            }
            else if (rids.Length <= 32)
            {
                // Small batches: an in-place selection sort that swaps each
                // payload with its rid and allocates nothing.
                for (int a = 0; a < rids.Length - 1; a++)
                {
                    int best = a;
                    for (int u = a + 1; u < rids.Length; u++)
                        if (rids[u].CompareTo(rids[best]) < 0) best = u;
                    if (best != a)
                    {
                        (rids[a], rids[best]) = (rids[best], rids[a]);
                        (payloads[a], payloads[best]) = (payloads[best], payloads[a]);
                    }
                }
            }
            else
            {
                var sortedRids = rids.ToArray();
                var sortedPayloads = payloads.ToArray();
                // Array.Sort with a second array moves each payload along with its rid.
                System.Array.Sort(sortedRids, sortedPayloads);
                sortedRids.CopyTo(rids);
                sortedPayloads.CopyTo(payloads);
            }
        }

        int write = 0, i = 0;
        // AS-OF snapshots and a snapshot with its own xid bypass the map and test every row.
        var map = snapshot.Kind == SnapshotKind.AsOfTime || !snapshot.MyXid.IsInvalid
            ? null
            : _mutator.Visibility;
        while (i < rids.Length)
        {
            var pageId = rids[i].Page;
            if (pageId.IsNone || !_pool.PageExists(pageId))
            {
                i++;
                continue;
            }

            // On an all-visible page, every candidate on it is kept without latching the page.
            if (map is not null && map.TryGetSuccessor(pageId, out _))
            {
                while (i < rids.Length && rids[i].Page == pageId)
                {
                    rids[write] = rids[i];
                    if (!payloads.IsEmpty) payloads[write] = payloads[i];
                    write++;
                    i++;
                }
                continue;
            }

            using PageRef page = _pool.Fix(pageId, PageLatchMode.Read);
            var sp = new SlottedPage(page.Bytes);

            while (i < rids.Length && rids[i].Page == pageId)
            {
                var candidate = rids[i];
                var key = payloads.IsEmpty ? null : payloads[i];
                i++;

                // A slot beyond the page's slot count is dropped.
                if (candidate.Slot >= sp.SlotCount)
                    continue;
                if (!sp.TryRead(candidate.Slot, out var rec)
                    || ShouldSkipScanSlot(rec))
                    continue;

                var stamp = VersionStamp.From(rec);
                if (!Visibility.IsVisible(in stamp, in snapshot, commitLog))
                    continue;

                rids[write] = candidate;
                if (!payloads.IsEmpty) payloads[write] = key;
                write++;
            }
        }
        return write;
    }

    /// <summary>Number of pages in the heap (walks the chain; test/diagnostic use).</summary>
    public int PageCount()
    {
        int count = 0;
        var pageId = FirstPage;
        while (!pageId.IsNone)
        {
            count++;
            using PageRef page = _pool.Fix(pageId, PageLatchMode.Read);
            pageId = new SlottedPage(page.Bytes).Header.NextPage;
        }
        return count;
    }

    private void InitialisePage(Primitives.PageId pageId, ElvitiaTransaction transaction)
    {
        using PageRef page = _pool.Fix(pageId, PageLatchMode.Write);
        Span<byte> payload = stackalloc byte[9];
        // This stamp sets the object id and heap page type that Owns and TryReclaim check before
        // using a page.
        PageInitPayload.Write(payload, pageId, ObjectId, PageType.Heap);
        _mutator.Mutate(page, WalRecordType.PageInit, transaction.Xid, payload);
    }

    /// <summary>
    /// Return false to stop the scan. value is 0 when hasValue is false.
    /// </summary>
    public delegate bool Int64ColumnVisitor(bool hasValue, long value);
}

/// <summary>
/// Return false to stop the walk. The record span points into a latched page and is valid only
/// during the call.
/// </summary>
public delegate bool HeapScanCallback(Primitives.Rid rid, ReadOnlySpan<byte> record);
