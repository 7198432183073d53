using AlnoVio.Buffers;
using AlnoVio.Paging;
using AlnoVio.Primitives;
using AlnoVio.Recovery;
using AlnoVio.Wal;

namespace AlnoVio.Transactions;

/// <summary>
/// Page-backed access to the parent of each savepoint transaction identifier.
/// Pages are reached through the map directory so the structure persists in
/// the file. A missing entry reads as <see cref="Xid.Invalid"/>, the contract
/// that makes the parentage chain stop at a top-level identifier.
/// </summary>
public sealed class SubTransactionStore
{
    private readonly BufferPool _pool;
    private readonly PageMutator _mutator;
    private readonly MapDirectory _directory;
    private readonly int _pageSize;

    public SubTransactionStore(BufferPool pool, PageMutator mutator, MapDirectory directory, int pageSize)
    {
        ArgumentNullException.ThrowIfNull(pool);
        ArgumentNullException.ThrowIfNull(mutator);
        _pool = pool;
        _mutator = mutator;
        _directory = directory;
        _pageSize = pageSize;
    }

    /// <summary>Pages initialised over this store's life.</summary>
    private int _pagesInitialised;
    public int PagesInitialised => Volatile.Read(ref _pagesInitialised);

    /// <summary>The page holding <paramref name="xid"/>'s entry, or <see cref="PageId.None"/> if none exists yet.</summary>
    public PageId PageOf(Xid xid)
        => _directory.PageAt(SubTransactionPage.PageIndexOf(xid.Value, _pageSize));

    /// <summary>Records <paramref name="subXid"/>'s parent on behalf of top-level transaction <paramref name="writer"/>.</summary>
    public void Set(Xid writer, Xid subXid, Xid parent)
    {
        Span<byte> init = stackalloc byte[9];
        Span<byte> set = stackalloc byte[SubTransactionSetPayload.Size];

        // On its first allocation the page comes back uninitialised, which is why its type is
        // checked next.
        var page = _directory.EnsurePageAt(writer, SubTransactionPage.PageIndexOf(subXid.Value, _pageSize));

        using var pin = _pool.Fix(page, PageLatchMode.Write, BufferAccessStrategy.Normal);

        // Only the first Set to a page takes this branch. Later writes find it already typed as
        // SubTransaction.
        if (new PageHeader(pin.Bytes).PageType != PageType.SubTransaction)
        {
            PageInitPayload.Write(init, page, ObjectId.None, PageType.SubTransaction);
            _mutator.Mutate(pin, WalRecordType.PageInit, writer, init);

            // First write to a fresh page logs the full image so recovery can
            // rebuild it from cold.
            _mutator.LogFullPageImage(pin, writer);
            Interlocked.Increment(ref _pagesInitialised);
        }

        SubTransactionSetPayload.Write(set, subXid, parent);
        // This is logged after the init record, so replay sets the entry on an already initialised
        // page.
        _mutator.Mutate(pin, WalRecordType.SubTransactionSet, writer, set);
    }

    /// <summary>The parent of <paramref name="xid"/>, or <see cref="Xid.Invalid"/> if it has none recorded.</summary>
    public Xid GetParent(Xid xid)
    {
        var page = PageOf(xid);
        // An index that was never entered, or a page the pool lacks, reads as Invalid, matching
        // the contract that ends the chain.
        if (page.IsNone || !_pool.PageExists(page))
            return Xid.Invalid;

        using var pin = _pool.Fix(page, PageLatchMode.Read, BufferAccessStrategy.Normal);
        // A page not yet typed as SubTransaction also reads as Invalid.
        return new PageHeader(pin.Bytes).PageType == PageType.SubTransaction
            ? SubTransactionPage.Get(pin.Bytes, xid.Value)
            : Xid.Invalid;
    }

    /// <summary>The top-level transaction of <paramref name="xid"/>'s chain (itself when already top-level).</summary>
    public Xid GetTopLevel(Xid xid)
    {
        var current = xid;
        // The depth bound stops a cyclic parent chain. After 1000 steps the last identifier
        // reached is returned even if it still has a parent.
        for (var depth = 0; depth < 1000; depth++)
        {
            var parent = GetParent(current);
            if (parent.IsInvalid)
                return current;
            current = parent;
        }
        return current;
    }
}
