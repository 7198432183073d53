using AlnoVio.Buffers;
using AlnoVio.Indexing;
using AlnoVio.Paging;
using AlnoVio.Primitives;
using AlnoVio.Recovery;
using AlnoVio.Wal;

namespace AlnoVio.Transactions;

/// <summary>
/// The directory of a map: a chain of <see cref="PageType.MapDirectory"/> pages
/// that lists the map's pages in logical order. An entry may be
/// <see cref="PageId.None"/> because a page is only allocated when it is first
/// needed.
/// </summary>
/// <remarks>
/// A directory page is shaped like a heap page: it has a next-page link and a
/// fixed set of slots. The slots are entries rather than records. The chain
/// starts at <see cref="Root"/> when one is given.
/// </remarks>
public sealed class MapDirectory
{
    private readonly BufferPool _pool;
    private readonly PageMutator _mutator;
    private readonly IPageAllocator _allocator;
    private readonly int _pageSize;
    private readonly Lock _gate = new();

    private PageId[] _chain = [];
    private PageId[] _pages = [];

    public MapDirectory(BufferPool pool, PageMutator mutator, IPageAllocator allocator, PageId root, int pageSize)
    {
        ArgumentNullException.ThrowIfNull(pool);
        ArgumentNullException.ThrowIfNull(mutator);
        ArgumentNullException.ThrowIfNull(allocator);
        _pool = pool;
        _mutator = mutator;
        _allocator = allocator;
        _pageSize = pageSize;
        Root = root;
    }

    public PageId Root { get; }

    /// <summary>Pages currently mapped (including <see cref="PageId.None"/> entries not yet touched).</summary>
    public int MappedPages { get { lock (_gate) return _pages.Length; } }

    /// <summary>Directory pages in the chain.</summary>
    public int DirectoryPages { get { lock (_gate) return _chain.Length; } }

    public int SlotsPerPage => MapDirectoryPage.SlotsPerPage(_pageSize);

    /// <summary>Reads the whole chain into memory.</summary>
    public void Load()
    {
        lock (_gate)
        {
            var chain = new List<PageId>();
            var pages = new List<PageId>();
            var current = Root;
            // The walk stops at a None link, at a page the pool does not have, or at a page that
            // is not a directory page. An unset or uninitialised root leaves the chain empty.
            while (!current.IsNone && _pool.PageExists(current))
            {
                using var pin = _pool.Fix(current, PageLatchMode.Read, BufferAccessStrategy.Normal);
                if (new PageHeader(pin.Bytes).PageType != PageType.MapDirectory) break;
                chain.Add(current);
                for (var slot = 0; slot < SlotsPerPage; slot++)
                    pages.Add(MapDirectoryPage.Get(pin.Bytes, slot));
                current = new PageHeader(pin.Bytes).NextPage;
                if (chain.Contains(current)) break; // defend against a corrupt cycle
            }
            _chain = chain.ToArray();
            _pages = pages.ToArray();
        }
    }

    /// <summary>Logical page at <paramref name="index"/>, or <see cref="PageId.None"/> if never entered.</summary>
    public PageId PageAt(long index)
    {
        // Negative and out-of-range indexes read as PageId.None rather than throwing.
        lock (_gate) return index >= 0 && index < _pages.Length ? _pages[(int)index] : PageId.None;
    }

    /// <summary>
    /// Ensures logical page <paramref name="index"/> has a backing page, allocating
    /// one and growing the chain if necessary, and returns it. The entry is set and
    /// its directory page is rewritten through the WAL. The page is <b>not
    /// initialised</b> — that is the caller's first write.
    /// </summary>
    public PageId EnsurePageAt(Xid writer, long index)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        lock (_gate)
        {
            // An entry that is already backed is returned without allocating or logging anything.
            if (index < _pages.Length && !_pages[(int)index].IsNone)
                return _pages[(int)index];

            // With 8192-byte pages there are (8192-64)/4 = 2032 slots per page, so index 5000
            // falls in directory page 2 at slot 936.
            var directoryIndex = (int)(index / SlotsPerPage);
            var slot = (int)(index % SlotsPerPage);

            // The chain must cover directoryIndex before _chain[directoryIndex] is fixed. Growing
            // also widens _pages, so the assignment to _pages[index] below stays in range.
            GrowChainTo(writer, directoryIndex);

            var page = _allocator.Allocate();

            // The entry is logged and written to the page before the in-memory copy is updated.
            using (var pin = _pool.Fix(_chain[directoryIndex], PageLatchMode.Write, BufferAccessStrategy.Normal))
            {
                Span<byte> body = stackalloc byte[MapDirectorySetPayload.Size];
                MapDirectorySetPayload.Write(body, slot, page);
                _mutator.Mutate(pin, WalRecordType.MapDirectorySet, writer, body);
            }

            _pages[(int)index] = page;
            return page;
        }
    }

    /// <summary>
    /// Allocates and links directory pages until the chain covers
    /// <paramref name="directoryIndex"/>. The chain is built in order, so links
    /// already in place are left alone and each new one is appended.
    /// </summary>
    private void GrowChainTo(Xid writer, int directoryIndex)
    {
        // Buffers are allocated once, outside the loop, because a stackalloc inside the loop would
        // take fresh stack space on every pass.
        Span<byte> initBody = stackalloc byte[9];
        Span<byte> linkBody = stackalloc byte[8];

        while (_chain.Length <= directoryIndex)
        {
            // The first chain page reuses Root when one was given. Every later page is newly
            // allocated.
            var fresh = _chain.Length == 0 ? (Root.IsNone ? _allocator.Allocate() : Root) : _allocator.Allocate();

            _allocator.EnsureCovered(fresh);

            using (var pin = _pool.Fix(fresh, PageLatchMode.Write, BufferAccessStrategy.Normal))
            {
                PageInitPayload.Write(initBody, fresh, ObjectId.None, PageType.MapDirectory);
                _mutator.Mutate(pin, WalRecordType.PageInit, writer, initBody);
            }

            // The first page has no predecessor. Each later page is linked from the current tail.
            if (_chain.Length > 0)
            {
                using var pin = _pool.Fix(_chain[^1], PageLatchMode.Write, BufferAccessStrategy.Normal);
                HeapLinkPayload.Write(linkBody, _chain[^1], fresh);
                _mutator.Mutate(pin, WalRecordType.MapDirectoryLink, writer, linkBody);
            }

            _chain = [.. _chain, fresh];
            // Each directory page adds a full page of None entries. This keeps _pages.Length equal
            // to chain length times SlotsPerPage, which the index/slot arithmetic relies on.
            _pages = [.. _pages, .. Enumerable.Repeat(PageId.None, SlotsPerPage)];
        }
    }

    /// <summary>Every page the map occupies: its directory pages and the pages it has entered.</summary>
    public IEnumerable<PageId> Pages()
    {
        lock (_gate)
        {
            // The result is built inside the lock, so the caller holds a copy that later growth
            // does not change.
            return [.. _chain, .. _pages.Where(page => !page.IsNone)];
        }
    }
}
