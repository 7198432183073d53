using System.Buffers.Binary;
using System.Numerics;
using AlnoVio.Buffers;
using AlnoVio.Indexing;
using AlnoVio.Primitives;
using AlnoVio.Recovery;
using AlnoVio.Transactions;
using AlnoVio.Wal;

namespace AlnoVio.Paging;

/// <summary>
/// Which pages in a band are handed out. One bit per page, kept on a page of its own rather
/// than in memory, because an in-memory table is an agreement with the device about its size
/// at start-up — and a file that grows while it is running breaks that agreement silently.
/// </summary>
/// <remarks>
/// One page records <c>(pageSize - 64) * 8</c> bits: 7,680 on a 1K page, 130,560 on 16K. A free
/// run has to be one run of consecutive bits, so extent size is bounded by what fits on a page.
/// </remarks>
public static class AllocationMapPage
{
    /// <summary>
    /// Bytes of the page set aside for bits rather than for its header — the rest of it, since
    /// the header is fixed-size.
    /// </summary>
    public static int UsableBytes(int pageSize) => pageSize - 64;

    /// <summary>Pages one map page describes.</summary>
    public static int PagesPerBand(int pageSize) => UsableBytes(pageSize) * 8;

    /// <summary>Whether page-within-band <paramref name="index"/> is allocated.</summary>
    public static bool Get(ReadOnlySpan<byte> page, int index)
        => (page[64 + (index / 8)] & (1 << (index % 8))) != 0;

    /// <summary>
    /// Setting is only ever redone, never decided again, so it is idempotent by construction:
    /// the record carries the resulting state, and applying it twice leaves the same bit.
    /// </summary>
    public static void Set(Span<byte> page, int index, bool allocated)
    {
        // Bits start after the 64-byte header, lowest bit first within each byte. Index 10 is byte
        // 65 with mask 0x04.
        var offset = 64 + (index / 8);
        var mask = (byte)(1 << (index % 8));
        // Setting and clearing both give the same byte when repeated, which is what makes replay
        // idempotent.
        page[offset] = allocated ? (byte)(page[offset] | mask) : (byte)(page[offset] & ~mask);
    }

    /// <summary>
    /// The first index of <paramref name="count"/> consecutive clear bits in
    /// <c>[from, limit)</c>, or <c>-1</c>.
    /// </summary>
    public static int FindFreeRun(ReadOnlySpan<byte> page, int from, int limit, int count)
    {
        var start = from;
        while (start + count <= limit)
        {
            var candidate = FindFree(page, start, limit);
            // If the first clear bit is already too close to the limit, no later start can fit
            // either.
            if (candidate < 0 || candidate + count > limit)
            {
                return -1;
            }

            var free = candidate;
            // This walks forward from the clear bit until the run is long enough or a set bit
            // interrupts it.
            for (; free < candidate + count && !Get(page, free); free++)
            {
            }

            if (free == candidate + count)
            {
                return candidate;
            }

            // No start at or before the set bit can give a long enough run. For count 3 with bits
            // 5 and 6 clear and bit 7 set, the search resumes at 8.
            start = free + 1;
        }

        return -1;
    }

    /// <summary>
    /// The first clear bit in <c>[from, limit)</c>, or <c>-1</c>. Bytes with every bit set are
    /// skipped whole.
    /// </summary>
    public static int FindFree(ReadOnlySpan<byte> page, int from, int limit)
    {
        var index = from;
        while (index < limit)
        {
            var offset = 64 + (index / 8);
            if (page[offset] == 0xFF)
            {
                // A full byte jumps to the next byte boundary even from mid-byte; index 13 goes to
                // 16. This is correct because every bit in that byte is set.
                index = (index / 8 + 1) * 8;
                continue;
            }
            if (!Get(page, index))
            {
                return index;
            }
            index++;
        }
        return -1;
    }
}

/// <summary>
/// An allocation-map change is a state: the record carries the index, and the record type
/// gives the bit's new value, so redoing it twice leaves the same bit.
/// </summary>
public static class ExtentChangePayload
{
    /// <summary>
    /// The payload is the index within the band only. The map page it applies to comes from the
    /// record's page, not from the payload.
    /// </summary>
    public const int Size = sizeof(int);

    public static int Write(Span<byte> destination, int index)
    {
        BinaryPrimitives.WriteInt32LittleEndian(destination, index);
        return Size;
    }

    public static int Read(ReadOnlySpan<byte> payload) => BinaryPrimitives.ReadInt32LittleEndian(payload);
}

/// <summary>Replaying an allocation.</summary>
public sealed class ExtentAllocRedoHandler : IRedoHandler
{
    /// <inheritdoc />
    public WalRecordType Type => WalRecordType.ExtentAlloc;

    /// <inheritdoc />
    public void Apply(ReadOnlySpan<byte> payload, Span<byte> page)
    {
        AllocationMapPage.Set(page, ExtentChangePayload.Read(payload), allocated: true);
        // The header checksum covers the bits, so it is recomputed after every change, on replay
        // as much as in normal running.
        new SlottedPage(page).Header.UpdateChecksum();
    }
}

/// <summary>Replaying a deallocation.</summary>
public sealed class ExtentFreeRedoHandler : IRedoHandler
{
    /// <inheritdoc />
    public WalRecordType Type => WalRecordType.ExtentFree;

    /// <inheritdoc />
    public void Apply(ReadOnlySpan<byte> payload, Span<byte> page)
    {
        AllocationMapPage.Set(page, ExtentChangePayload.Read(payload), allocated: false);
        new SlottedPage(page).Header.UpdateChecksum();
    }
}

/// <summary>
/// Hands out extents: runs of consecutive pages. Bands are
/// <see cref="AllocationMapPage.PagesPerBand"/> pages each, mapped by the first page of the
/// band, so a run never has to cross a map page and every change to one is a logged,
/// idempotent state rather than a decision.
/// </summary>
/// <remarks>
/// The search for a run begins at <see cref="_searchBand"/>; freeing a page pulls that back
/// to the freed page's band, so a freed page is found again.
/// </remarks>
public sealed partial class PageAllocator : IPageAllocator
{
    /// <summary>
    /// Pages the device is grown by beyond the page that needs covering, so the file is not
    /// extended one page at a time.
    /// </summary>
    private const int GrowthPages = 64;

    private readonly BufferPool _pool;
    private readonly PageMutator _mutator;
    private readonly PageId _basePage;
    private readonly int _pageSize;
    private readonly Xid _writer;

    /// <summary>
    /// The band where the search for a run begins. Freeing a page lowers it to that page's
    /// band. Guarded by <see cref="_gate"/>.
    /// </summary>
    private int _searchBand;

    /// <summary>
    /// Bands searched for a run before taking scattered pages instead.
    /// </summary>
    private const int BandsSearchedForARun = 4;

    /// <summary>
    /// Serialises the search and claim in <see cref="AllocateRun"/> and the whole of
    /// <see cref="Free"/>. The search and the read are <b>inside</b> the lock rather than
    /// wrapped around it — otherwise two tasks both find the same bit free and one page is
    /// handed to both.
    /// </summary>
    private readonly System.Threading.Lock _gate = new();

    public PageAllocator(BufferPool pool, PageMutator mutator, PageId basePage, int pageSize, Xid writer = default)
    {
        ArgumentNullException.ThrowIfNull(pool);
        ArgumentNullException.ThrowIfNull(mutator);
        _pool = pool;
        _mutator = mutator;
        _basePage = basePage;
        _pageSize = pageSize;
        _writer = writer;
    }

    /// <summary>Pages marked allocated by this allocator, less those it freed.</summary>
    public int AllocatedCount { get; private set; }

    /// <summary>
    /// With 1K pages a band is 7,680 pages. With base 10, page 7,700 falls in band 1, whose map
    /// page is 7,690, at index 10.
    /// </summary>
    public int BandOf(PageId page) => (int)((page.Value - _basePage.Value) / (uint)AllocationMapPage.PagesPerBand(_pageSize));

    /// <summary>
    /// The map page describing <paramref name="page"/>'s band — the first page of that band,
    /// which marks itself as allocated.
    /// </summary>
    public PageId MapPageFor(PageId page)
        => new(_basePage.Value + (uint)(BandOf(page) * AllocationMapPage.PagesPerBand(_pageSize)));

    /// <summary>Whether <paramref name="page"/> currently holds something.</summary>
    /// <remarks>
    /// Throws for a page below the allocator's base.
    /// </remarks>
    public bool IsAllocated(PageId page)
    {
        ThrowIfBelowBase(page);
        var map = MapPageFor(page);
        // A band whose map page was never written has nothing allocated. A query does not grow the
        // device to find out.
        if (!_pool.PageExists(map))
        {
            return false;
        }
        using var pin = _pool.Fix(map, PageLatchMode.Read);
        // A page that exists but was never initialised as a map, such as one added by growth,
        // reads as unallocated.
        return new PageHeader(pin.Bytes).PageType == PageType.AllocationMap && AllocationMapPage.Get(pin.Bytes, IndexIn(page));
    }

    /// <summary>
    /// Every allocated page, in file order.
    ///
    /// Walks band by band until a band's first page does not exist or is not a map:
    /// <see cref="AllocateRun"/> writes the map page before anything in its band can be
    /// allocated.
    /// </summary>
    public IEnumerable<PageId> AllocatedPages()
    {
        var perBand = AllocationMapPage.PagesPerBand(_pageSize);
        // Bands are visited in order, and the walk ends at the first one without a map. Any band
        // past that gap is not visited.
        for (var band = 0; ; band++)
        {
            var map = new PageId(_basePage.Value + (uint)(band * perBand));
            if (!_pool.PageExists(map))
            {
                yield break;
            }
            // Materialised before any yield, so no pin is held while a caller frees pages
            // as it walks.
            var found = new List<PageId>();
            using (var pin = _pool.Fix(map, PageLatchMode.Read))
            {
                if (new PageHeader(pin.Bytes).PageType != PageType.AllocationMap)
                {
                    yield break;
                }
                // Index 0 is the map page itself, so map pages appear in the result.
                for (var index = 0; index < perBand; index++)
                {
                    if (AllocationMapPage.Get(pin.Bytes, index))
                    {
                        found.Add(new PageId(map.Value + (uint)index));
                    }
                }
            }
            foreach (var page in found)
            {
                yield return page;
            }
        }
    }

    /// <summary>
    /// Hands out <paramref name="count"/> pages that are consecutive within one band.
    /// A run as long as a band, or one none of the searched bands has room for, is taken as
    /// scattered pages from <see cref="Allocate"/> instead.
    /// </summary>
    public PageId[] AllocateRun(int count)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(count);
        var perBand = AllocationMapPage.PagesPerBand(_pageSize);
        // Index 0 of every band is its map page, so at most perBand - 1 consecutive pages fit. A
        // run of a whole band can never be found.
        if (count >= perBand)
        {
            return AllocateScattered(count);
        }

        using (_gate.EnterScope())
        {
            // Search a fixed number of bands from the search start.
            for (var step = 0; step < BandsSearchedForARun; step++)
            {
                var band = _searchBand + step;
                var map = new PageId(_basePage.Value + (uint)(band * perBand));
                // The device is grown before the map is fixed, so a band never reached before has
                // a page to latch and initialise.
                EnsureDeviceCovers(map);
                // Write, not read: the run's pages get claimed below, and taking a share latch
                // here just to promote it would open a window between the two calls for exactly
                // the race this lock exists to close.
                using var mapPin = _pool.Fix(map, PageLatchMode.Write);
                InitialiseMapIfNeeded(mapPin, map);

                // Searching starts at 1 so a run never includes slot 0, which the map page marks
                // as its own.
                var start = AllocationMapPage.FindFreeRun(mapPin.Bytes, from: 1, limit: perBand, count);
                if (start < 0)
                {
                    continue;
                }

                var run = new PageId[count];
                Span<byte> payload = stackalloc byte[ExtentChangePayload.Size];
                for (var i = 0; i < count; i++)
                {
                    run[i] = new PageId(map.Value + (uint)(start + i));
                    // Growth adds 64 pages past the one needed, so in a long run this usually
                    // extends the file only once.
                    EnsureDeviceCovers(run[i]);
                    ExtentChangePayload.Write(payload, start + i);
                    // There is one logged record per page. Each carries a resulting state, so
                    // replaying part or all of the run twice leaves the same bits.
                    _mutator.Mutate(mapPin, WalRecordType.ExtentAlloc, _writer, payload);
                    AllocatedCount++;
                }
                return run;
            }
        }

        // This is reached only after the lock is released, when none of the searched bands had
        // room.
        return AllocateScattered(count);
    }

    /// <summary>
    /// Takes <paramref name="count"/> pages one at a time, with no promise that they are
    /// consecutive.
    /// </summary>
    private PageId[] AllocateScattered(int count)
    {
        var run = new PageId[count];
        for (var i = 0; i < count; i++)
        {
            run[i] = Allocate();
        }
        return run;
    }

    /// <summary>Clears a page's bit, making it available again.</summary>
    public void Free(PageId page)
    {
        ThrowIfBelowBase(page);
        var map = MapPageFor(page);
        // The map page's slot is refused before locking; its position follows from arithmetic
        // alone.
        if (page == map)
        {
            throw new InvalidOperationException($"page {page.Value} holds an allocation map and cannot be freed; freeing it would hand " +
                "out the page describing what is allocated");
        }

        using (_gate.EnterScope())
        {
            // A band with no map page has nothing allocated, so there is nothing to clear.
            if (!_pool.PageExists(map))
            {
                return;
            }

            using var mapPin = _pool.Fix(map, PageLatchMode.Write);
            if (new PageHeader(mapPin.Bytes).PageType != PageType.AllocationMap)
            {
                return;
            }

            var index = IndexIn(page);
            // Freeing a page that is already free writes no record and leaves the count alone, so
            // duplicate frees are harmless.
            if (!AllocationMapPage.Get(mapPin.Bytes, index))
            {
                return;
            }

            Span<byte> payload = stackalloc byte[ExtentChangePayload.Size];
            ExtentChangePayload.Write(payload, index);
            _mutator.Mutate(mapPin, WalRecordType.ExtentFree, _writer, payload);
            AllocatedCount--;
            // The search start only ever moves down here, so the next run search reaches the band
            // with the freed page.
            _searchBand = Math.Min(_searchBand, BandOf(page));
        }
    }

    /// <summary>
    /// Frees every allocated page whose bytes are all zero — allocated but never written —
    /// and returns how many were freed.
    /// </summary>
    public int ReapUnwritten(CancellationToken cancellationToken = default)
    {
        var reaped = 0;
        // This relies on AllocatedPages releasing each map pin before yielding, because Free takes
        // a write latch on the same map page.
        foreach (var page in AllocatedPages())
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Map pages always have bit 0 set after initialisation, so they are never all-zero and
            // never reach Free, which would throw for them.
            if (!IsUntouched(page))
            {
                continue;
            }
            Free(page);
            reaped++;
        }
        return reaped;
    }

    private bool IsUntouched(PageId page)
    {
        using var pin = _pool.Fix(page, PageLatchMode.Read);
        // The whole page is checked, header included. Any page whose header was written is kept.
        return !pin.Bytes.ContainsAnyExcept((byte)0);
    }

    private int IndexIn(PageId page) => (int)((page.Value - _basePage.Value) % (uint)AllocationMapPage.PagesPerBand(_pageSize));

    /// <summary>
    /// The first use of a page is logged rather than assumed: recovery can only stand a map
    /// page up if that first change is in the log.
    /// </summary>
    private void InitialiseMapIfNeeded(PageRef map, PageId mapId)
    {
        // A map page that is already initialised is left alone, so running this on every search is
        // harmless.
        if (new PageHeader(map.Bytes).PageType == PageType.AllocationMap)
        {
            return;
        }

        Span<byte> initial = stackalloc byte[9];
        PageInitPayload.Write(initial, mapId, ObjectId.None, PageType.AllocationMap);
        _mutator.Mutate(map, WalRecordType.PageInit, _writer, initial);

        // The map page marks its own slot allocated, so no run is ever handed out over it.
        Span<byte> self = stackalloc byte[ExtentChangePayload.Size];
        ExtentChangePayload.Write(self, 0);
        _mutator.Mutate(map, WalRecordType.ExtentAlloc, _writer, self);
        // The map page's own slot is counted, so AllocatedCount includes map pages.
        AllocatedCount++;
    }

    /// <summary>
    /// Makes sure the pool's device covers <paramref name="page"/> before a reader or writer is
    /// handed it.
    /// </summary>
    public void EnsureCovered(PageId page)
    {
        using (_gate.EnterScope())
        {
            EnsureDeviceCovers(page);
        }
    }

    private void EnsureDeviceCovers(PageId page)
    {
        if (_pool.PageExists(page))
        {
            return;
        }
        // The arithmetic is done in long so a large page number cannot overflow. Page 100 on 1K
        // pages grows the file to 167,936 bytes.
        var end = (page.Value + (long)GrowthPages) * _pageSize;
        // This blocks on the asynchronous call because callers such as AllocateRun hold _gate,
        // whose scope cannot span an await.
        _pool.Device.SetLengthAsync(end).AsTask().GetAwaiter().GetResult();
    }

    private void ThrowIfBelowBase(PageId page)
    {
        if (page.Value < _basePage.Value)
        {
            // The pages under the base belong to the superblock and the transaction maps;
            // indexing from there could hand one of them out.
            throw new ArgumentOutOfRangeException(nameof(page), page.Value, $"page {page.Value} is below this allocator's base of {_basePage.Value}; the pages under " +
                "it belong to the superblock and the transaction maps");
        }
    }
}
