using AlnoVio.Buffers;
using AlnoVio.Heap;
using AlnoVio.Indexing;
using AlnoVio.Primitives;
using AlnoVio.Security;
using AlnoVio.Transactions;

namespace AlnoVio.Execution;

/// <summary>
/// Releases the pages of a dropped object — the rows and the indexes — once no snapshot remains
/// that could still see it; the deferred half of a durable drop, so the pages are never recycled
/// under a reader that began before the drop.
/// </summary>
public sealed class DroppedObjectReaper : IMaintenanceTask
{
    private readonly TransactionManager _transactions;
    private readonly RetentionHorizon? _retention;
    private readonly IPageAllocator _allocator;
    private readonly Func<ObjectId, (HeapFile? Heap, IReadOnlyList<BTree> Indexes)> _storage;
    private readonly Action<ObjectId> _forget;
    private readonly Func<ObjectId, PageId, BTree>? _tree;
    private readonly Action<DroppedIndexPages>? _forgetIndex;
    private readonly List<DroppedObject> _pending = new();
    private readonly List<DroppedIndexPages> _pendingIndexes = new();
    private readonly Lock _gate = new();

    /// <summary>Wires the reaper to the live transaction manager, the page allocator, and the catalog's bookkeeping.</summary>
    public DroppedObjectReaper(
        TransactionManager transactions,
        RetentionHorizon? retention,
        IPageAllocator allocator,
        Func<ObjectId, (HeapFile? Heap, IReadOnlyList<BTree> Indexes)> storage,
        Action<ObjectId> forget,
        Func<ObjectId, PageId, BTree>? tree = null,
        Action<DroppedIndexPages>? forgetIndex = null)
    {
        ArgumentNullException.ThrowIfNull(transactions);
        ArgumentNullException.ThrowIfNull(allocator);
        ArgumentNullException.ThrowIfNull(storage);
        ArgumentNullException.ThrowIfNull(forget);

        _transactions = transactions;
        _retention = retention;
        _allocator = allocator;
        _storage = storage;
        _forget = forget;
        _tree = tree;
        _forgetIndex = forgetIndex;
    }

    /// <inheritdoc />
    public string Name => "dropped objects";

    /// <summary>Pages returned to the free list across all passes.</summary>
    public long PagesFreed { get; private set; }

    /// <summary>Objects whose storage has been reclaimed.</summary>
    public long ObjectsReaped { get; private set; }

    /// <summary>Drops still waiting on a reader — the rows and the indexes both.</summary>
    public int Pending
    {
        get { using (_gate.EnterScope()) return _pending.Count + _pendingIndexes.Count; }
    }

    /// <summary>Indexes whose pages the sweep has returned.</summary>
    public long IndexesReaped { get; private set; }

    /// <summary>Queues a drop. It is reclaimed once its transaction is visible to no one.</summary>
    public void Add(DroppedObject dropped)
    {
        using (_gate.EnterScope()) _pending.Add(dropped);
    }

    /// <summary>Queues a replaced index, reclaimed on the same rule as a dropped table.</summary>
    public void Add(DroppedIndexPages dropped)
    {
        using (_gate.EnterScope()) _pendingIndexes.Add(dropped);
    }

    /// <inheritdoc />
    public bool TryDoWork(long budgetMicroseconds)
    {
        // A drop is ripe only when its transaction is older than every live snapshot; with
        // retention on, the horizon also passes through the retention clamp first.
        Xid horizon = _transactions.OldestVisibleXid;
        if (_retention is { IsEnabled: true })
            horizon = _retention.Clamp(horizon, _transactions.NextXid);

        DroppedObject[] ripe;
        DroppedIndexPages[] ripeIndexes;
        // Ripe entries leave the queues under the lock, so each drop is taken by exactly one pass;
        // the freeing runs outside it, so Add and Pending are not held up while pages are freed.
        using (_gate.EnterScope())
        {
            // The comparison is strict: with a horizon of 100, a drop by 99 is reaped and a drop
            // by 100 waits for a later pass.
            ripe = _pending.Where(drop => drop.DroppedBy.Value < horizon.Value).ToArray();
            foreach (DroppedObject drop in ripe) _pending.Remove(drop);

            ripeIndexes = _pendingIndexes.Where(drop => drop.DroppedBy.Value < horizon.Value).ToArray();
            foreach (DroppedIndexPages drop in ripeIndexes) _pendingIndexes.Remove(drop);
        }

        // The budget is not consulted: every ripe drop is reaped in this one pass.
        if (ripe.Length == 0 && ripeIndexes.Length == 0) return false;

        foreach (DroppedObject drop in ripe) Reap(drop);
        foreach (DroppedIndexPages drop in ripeIndexes) Reap(drop);
        return true;
    }

    // An index only needs reclaiming on its own: the table pages stay as they are.
    private void Reap(DroppedIndexPages drop)
    {
        // Both callbacks are optional; when either is absent, the entry has already left the queue
        // and no pages are freed.
        if (_tree is null || _forgetIndex is null) return;

        // ToArray finishes walking the tree before any of its pages is freed.
        foreach (PageId page in _tree(drop.Table, drop.Root).Pages().ToArray())
        {
            _allocator.Free(page);
            PagesFreed++;
        }

        _forgetIndex(drop);
        IndexesReaped++;
    }

    private void Reap(DroppedObject drop)
    {
        (HeapFile? heap, IReadOnlyList<BTree> indexes) = _storage(drop.Id);

        // Pages are freed in this order: index pages, then overflow pages, then heap pages. The
        // catalog entry is forgotten last.
        foreach (BTree index in indexes)
            foreach (PageId page in index.Pages().ToArray())
            {
                _allocator.Free(page);
                PagesFreed++;
            }

        if (heap is not null)
        {
            foreach (PageId page in heap.OverflowPages(AccessToken.System))
            {
                _allocator.Free(page);
                PagesFreed++;
            }

            foreach (PageId page in heap.Pages().ToArray())
            {
                _allocator.Free(page);
                PagesFreed++;
            }
        }

        // Forgetting comes after the frees, so storage still resolves for this id until every page
        // has been freed.
        _forget(drop.Id);
        ObjectsReaped++;
    }
}
