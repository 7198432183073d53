using AlnoVio.Buffers;
using AlnoVio.Paging;
using AlnoVio.Primitives;
using AlnoVio.Recovery;
using AlnoVio.Wal;

namespace AlnoVio.Transactions;

/// <summary>
/// The on-disk transaction-status store. Pages are addressed through the
/// map directory by logical index (pure arithmetic from the xid); each page
/// is initialised on first write and every status mutation is a logged
/// <see cref="WalRecordType.CommitLogSet"/> record.
/// </summary>
public sealed class CommitLogStore
{
    private readonly BufferPool _pool;
    private readonly PageMutator _mutator;
    private readonly MapDirectory _directory;
    private readonly int _pageSize;
    /// <summary>
    /// Incremented with Interlocked and read with Volatile, because Set may run on several threads.
    /// </summary>
    private int _pagesInitialised;

    /// <summary>Creates a store over the shared pool, page mutator,
    /// map directory, and page size.</summary>
    /// <exception cref="ArgumentNullException">The pool or mutator is <c>null</c>.</exception>
    public CommitLogStore(BufferPool pool, PageMutator mutator, MapDirectory directory, int pageSize)
    {
        ArgumentNullException.ThrowIfNull(pool);
        ArgumentNullException.ThrowIfNull(mutator);
        _pool = pool;
        _mutator = mutator;
        _directory = directory;
        _pageSize = pageSize;
    }

    /// <summary>Diagnostics: log pages this instance has
    /// initialised (each costs one logged <see cref="WalRecordType.PageInit"/>).</summary>
    public int PagesInitialised => Volatile.Read(ref _pagesInitialised);

    /// <summary>The on-disk page holding this xid's status, as the map directory
    /// reports it (<see cref="PageId.None"/> when it has none).</summary>
    /// <param name="xid">The transaction id to locate.</param>
    public PageId PageOf(Xid xid)
        => _directory.PageAt(CommitLogPage.PageIndexOf(xid.Value, _pageSize));

    /// <summary>Durably records an xid's status: init-if-needed +
    /// set, both logged under <paramref name="writer"/>. The caller owns WAL commit
    /// ordering.</summary>
    /// <param name="writer">The WAL transaction under which the redo records are logged.</param>
    /// <param name="xid">The transaction id whose status to record.</param>
    /// <param name="status">The status to write.</param>
    public void Set(Xid writer, Xid xid, XactStatus status)
    {
        Span<byte> statusPayload = stackalloc byte[CommitLogSetPayload.Size];
        Span<byte> initPayload = stackalloc byte[9];

        var index = CommitLogPage.PageIndexOf(xid.Value, _pageSize);
        // Resolves the page for this logical index under writer. The index comes from xid
        // arithmetic alone, so the same xid always maps to the same index.
        var pageId = _directory.EnsurePageAt(writer, index);
        // The write latch covers both the type check and the init, so concurrent Sets initialise a
        // page and count it only once.
        using var page = _pool.Fix(pageId, PageLatchMode.Write);
        var current = new PageHeader(page.Bytes);
        // Any page not yet typed CommitLog is treated as fresh. PageInit is logged before the
        // status, so replay initialises the page before setting the bits.
        if (current.PageType != PageType.CommitLog)
        {
            PageInitPayload.Write(initPayload, pageId, ObjectId.None, PageType.CommitLog);
            _mutator.Mutate(page, WalRecordType.PageInit, writer, initPayload);
            Interlocked.Increment(ref _pagesInitialised);
        }

        CommitLogSetPayload.Write(statusPayload, xid, status);
        _mutator.Mutate(page, WalRecordType.CommitLogSet, writer, statusPayload);
    }

    /// <summary>The xid's durable status, or
    /// <see cref="XactStatus.InProgress"/> when its page is not materialised or
    /// not yet initialised as a commit-log page.</summary>
    /// <param name="xid">The transaction id to read.</param>
    public XactStatus Get(Xid xid)
    {
        var pageId = PageOf(xid);
        // InProgress doubles as "nothing recorded" when no page exists for this xid.
        if (pageId.IsNone || !_pool.PageExists(pageId))
            return XactStatus.InProgress;

        using var page = _pool.Fix(pageId, PageLatchMode.Read);
        // A page that exists but is not a commit-log page is not decoded; its stray bytes would
        // otherwise read as a status.
        return new PageHeader(page.Bytes).PageType == PageType.CommitLog
            ? CommitLogPage.Get(page.Bytes, xid.Value)
            : XactStatus.InProgress;
    }
}
