using System.Diagnostics;
using AlnoVio.Heap;
using AlnoVio.Primitives;
using AlnoVio.Transactions;

namespace AlnoVio.Buffers;

/// <summary>
/// Reclaims heap versions whose committed delete lies below the oldest snapshot.
/// Runs as a maintenance task and stays within the tick budget, so reads and writes
/// never wait behind cleanup.
/// </summary>
public sealed class Vacuum : IMaintenanceTask
{
    private readonly HeapFile _heap;
    private readonly TransactionManager _transactions;
    private readonly RetentionHorizon? _retention;
    private readonly VisibilityMap? _visibility;
    /// <summary>
    /// The cursor and the previous page persist across ticks, so a sweep resumes where its budget
    /// ran out. The previous page is what an empty cursor page is unlinked from.
    /// </summary>
    private PageId _cursor;
    private PageId _previous;
    private long _versionsPruned;
    private long _pagesVisited;
    private long _pagesSkipped;
    private long _sweeps;
    /// <summary>
    /// This flag is 0 or 1, set and cleared only through Interlocked.
    /// </summary>
    private int _sweeping;
    private long _reclaimedThroughTicks;

    public Vacuum(HeapFile heap, TransactionManager transactions, string? name = null,
        RetentionHorizon? retention = null, VisibilityMap? visibility = null)
    {
        ArgumentNullException.ThrowIfNull(heap);
        ArgumentNullException.ThrowIfNull(transactions);
        _heap = heap;
        _transactions = transactions;
        _retention = retention;
        _visibility = visibility;
        _cursor = heap.FirstPage;
        Name = name ?? $"vacuum({heap.ObjectId.Value})";
    }

    public string Name { get; }

    public long VersionsPruned => Interlocked.Read(ref _versionsPruned);

    public long PagesVisited => Interlocked.Read(ref _pagesVisited);

    /// <summary>Pages the visibility map let the sweep drop without reading or pinning them.</summary>
    public long PagesSkipped => Interlocked.Read(ref _pagesSkipped);

    public long Sweeps => Interlocked.Read(ref _sweeps);

    public PageId Cursor => _cursor;

    /// <summary>
    /// Highest commit timestamp whose versions this sweep has verified reclaimed, or 0 before
    /// the first sweep that pruned anything.
    /// </summary>
    public long ReclaimedThroughTicks => Interlocked.Read(ref _reclaimedThroughTicks);

    public bool TryDoWork(long budgetMicroseconds)
    {
        // Single-flight. The loop can run faster than a sweep completes on a large
        // table, and concurrent sweeps would both walk the same chain.
        if (Interlocked.Exchange(ref _sweeping, 1) == 1)
        {
            return false;
        }

        ElvitiaTransaction? reclaimTransaction = null;
        try
        {
            // Versions whose delete committed below the oldest visible XID are invisible to
            // every snapshot in this engine.
            Xid oldestVisible = _transactions.OldestVisibleXid;
            // The unclamped value is kept because NeedsPruning takes it alongside the clamped
            // horizon.
            Xid horizon = oldestVisible;

            // A consumer that is not a transaction in this engine — a replica whose
            // snapshot arrives over the network — needs the bound further back, or the
            // sweep discards rows it is still entitled to read. The retention can only
            // lower the bound.
            if (_retention is { IsEnabled: true })
            {
                // The bound is clamped against NextXid.
                horizon = _retention.Clamp(horizon, _transactions.NextXid);
            }

            long deadline = Stopwatch.GetTimestamp()
                + (long)(budgetMicroseconds * (Stopwatch.Frequency / 1_000_000.0));
            long pruned = 0;

            // This runs before the walk, and its count alone is enough for the tick to report
            // work.
            int reclaimed = _heap.ReleaseUnlinked(horizon);

            while (!_cursor.IsNone)
            {
                // Skipping first, because it is the whole point of the map: a page the map
                // marks all-visible is dropped from the walk before it is read or pinned.
                if (_visibility is not null && _visibility.TryGetSuccessor(_cursor, out PageId skip))
                {
                    Interlocked.Increment(ref _pagesSkipped);
                    _previous = _cursor;
                    _cursor = skip;

                    // The end of the chain wraps the sweep back to the first page.
                    if (_cursor.IsNone)
                    {
                        _cursor = _heap.FirstPage;
                        _previous = PageId.None;
                        Interlocked.Increment(ref _sweeps);
                        break;
                    }

                    // The deadline is checked only after advancing, so every tick moves at least
                    // one page.
                    if (Stopwatch.GetTimestamp() >= deadline)
                    {
                        break;
                    }

                    continue;
                }

                // Cheap probe first: a page with nothing to reclaim is skipped before a
                // transaction is ever begun. The re-check inside PruneAt still decides.
                if (_heap.NeedsPruning(_cursor, horizon, _transactions.CommitLog,
                    out PageId nextPage, out bool fullyCommittable, oldestVisible))
                {
                    // At most one transaction is begun per tick, and only when needed. Every prune
                    // and unlink shares it, and it is committed once after the walk.
                    reclaimTransaction ??= _transactions.BeginTransaction(ElvitiaIsolationLevel.Snapshot, false);

                    pruned += _heap.PruneAt(_cursor, horizon, _transactions.CommitLog,
                        reclaimTransaction, out nextPage);
                }

                // An emptied page is unlinked rather than compacted, so a fully reclaimed
                // page is free the same tick.
                if (!_previous.IsNone && _cursor != _heap.FirstPage)
                {
                    reclaimTransaction ??= _transactions.BeginTransaction(ElvitiaIsolationLevel.Snapshot, false);
                    if (_heap.UnlinkIfEmpty(_previous, _cursor, reclaimTransaction))
                    {
                        // The next visit is the page that followed the unlinked one, with
                        // the same previous page.
                        _cursor = nextPage;
                        Interlocked.Increment(ref _pagesVisited);
                        if (!_cursor.IsNone)
                        {
                            continue;
                        }

                        // The tail was the page being reclaimed. Restart the sweep.
                        _cursor = _heap.FirstPage;
                        _previous = PageId.None;
                        Interlocked.Increment(ref _sweeps);
                        break;
                    }
                }

                Interlocked.Increment(ref _pagesVisited);

                if (fullyCommittable)
                {
                    // Marking the page lets later sweeps skip it through the map without reading
                    // it.
                    _visibility?.MarkAllVisible(_cursor, nextPage);
                }

                _previous = _cursor;
                _cursor = nextPage;

                if (_cursor.IsNone)
                {
                    // A full pass over the chain is done; the next tick starts over.
                    _cursor = _heap.FirstPage;
                    _previous = PageId.None;
                    Interlocked.Increment(ref _sweeps);
                    break;
                }

                if (Stopwatch.GetTimestamp() >= deadline)
                {
                    break;
                }
            }

            // If anything throws first, Dispose in the finally block ends the transaction without
            // a commit.
            reclaimTransaction?.Commit();

            // The counter moves only after the commit succeeded, so a failed tick adds nothing.
            Interlocked.Add(ref _versionsPruned, pruned);

            if (pruned > 0)
            {
                long reclaimedThrough = _transactions.CommitLog.GetCommitTicks(horizon);

                // Monotone: a stale smaller value must never win the race against a
                // larger one.
                long current;
                do
                {
                    current = Interlocked.Read(ref _reclaimedThroughTicks);
                }
                // The loop exits when the new value is not larger or when the exchange wins.
                // Example: with 500 stored and 400 computed, it exits and 500 stays.
                while (reclaimedThrough > current
                    && Interlocked.CompareExchange(ref _reclaimedThroughTicks, reclaimedThrough, current) != current);
            }

            return pruned > 0 || reclaimed > 0;
        }
        finally
        {
            reclaimTransaction?.Dispose();
            // Clearing the flag in finally keeps a throwing sweep from shutting out every later
            // tick.
            Interlocked.Exchange(ref _sweeping, 0);
        }
    }
}
