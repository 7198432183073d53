using AlnoVio.Buffers;
using AlnoVio.Paging;
using AlnoVio.Primitives;
using AlnoVio.Recovery;
using AlnoVio.Wal;

namespace AlnoVio.Transactions;

/// <summary>
/// The on-disk commit-timestamp store. Pages are addressed through the map
/// directory by logical index, initialised on first write and
/// updated via logged <see cref="WalRecordType.CommitTimestampSet"/> records.
/// </summary>
public sealed class CommitTimestampStore
{
    private readonly BufferPool _pool;
    private readonly PageMutator _mutator;
    private readonly MapDirectory _directory;
    private readonly int _pageSize;
    private int _pagesInitialised;

    /// <summary>Creates a store over the shared pool, page mutator,
    /// map directory, and page size.</summary>
    public CommitTimestampStore(BufferPool pool, PageMutator mutator, MapDirectory directory, int pageSize)
    {
        ArgumentNullException.ThrowIfNull(pool);
        ArgumentNullException.ThrowIfNull(mutator);
        _pool = pool;
        _mutator = mutator;
        _directory = directory;
        _pageSize = pageSize;
    }

    /// <summary>Diagnostics: pages this instance has initialised.</summary>
    public int PagesInitialised => Volatile.Read(ref _pagesInitialised);

    /// <summary>The durable page holding this xid's commit timestamp, as the map
    /// directory reports it (<see cref="PageId.None"/> when it has none).</summary>
    public PageId PageOf(Xid xid)
        => _directory.PageAt(CommitTimestampPage.PageIndexOf(xid.Value, _pageSize));

    /// <summary>Durably records one xid's commit timestamp and
    /// commit record LSN: init-if-needed + set, both logged under <paramref name="writer"/>.</summary>
    public void Set(Xid writer, Xid xid, long ticks, Lsn commitLsn)
    {
        // Sized for the 24-byte timestamp payload.
        Span<byte> statusPayload = stackalloc byte[CommitTimestampSetPayload.Size];
        Span<byte> initPayload = stackalloc byte[9];

        var index = CommitTimestampPage.PageIndexOf(xid.Value, _pageSize);
        var pageId = _directory.EnsurePageAt(writer, index);
        // The write latch covers both the type check and the init, so a page is initialised and
        // counted once even under concurrent Sets.
        using var page = _pool.Fix(pageId, PageLatchMode.Write);
        var current = new PageHeader(page.Bytes);
        // A page not yet typed CommitTimestamp is treated as fresh. Init is logged before the set,
        // so replay rebuilds the page before writing the slot.
        if (current.PageType != PageType.CommitTimestamp)
        {
            PageInitPayload.Write(initPayload, pageId, ObjectId.None, PageType.CommitTimestamp);
            _mutator.Mutate(page, WalRecordType.PageInit, writer, initPayload);
            Interlocked.Increment(ref _pagesInitialised);
        }

        CommitTimestampSetPayload.Write(statusPayload, xid, ticks, commitLsn);
        _mutator.Mutate(page, WalRecordType.CommitTimestampSet, writer, statusPayload);
    }

    /// <summary>The xid's durable (timestamp, commit LSN) - zero/invalid when not committed or not materialised.</summary>
    public (long Ticks, Lsn CommitLsn) Get(Xid xid)
    {
        var pageId = PageOf(xid);
        // (0, Invalid) doubles as "not committed" when no page exists for this xid.
        if (pageId.IsNone || !_pool.PageExists(pageId))
            return (0, Lsn.Invalid);

        using var page = _pool.Fix(pageId, PageLatchMode.Read);
        // A page not typed CommitTimestamp is not decoded, so stray bytes are never read as a
        // timestamp.
        return new PageHeader(page.Bytes).PageType == PageType.CommitTimestamp
            ? CommitTimestampPage.Get(page.Bytes, xid.Value)
            : (0, Lsn.Invalid);
    }
}
