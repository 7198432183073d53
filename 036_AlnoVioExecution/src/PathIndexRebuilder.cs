using System.Diagnostics;
using AlnoVio.Buffers;
using AlnoVio.Heap;
using AlnoVio.Indexing;
using AlnoVio.Primitives;
using AlnoVio.Security;
using AlnoVio.Sql.Catalog;
using AlnoVio.Transactions;
using AlnoVio.Values;

namespace AlnoVio.Execution;

/// <summary>
/// Background rebuild of a collection's global path index. Work is budgeted per pass and yields at
/// page boundaries.
/// </summary>
public sealed class PathIndexRebuilder : IMaintenanceTask
{
    private readonly LsmPathIndex _index;
    private readonly PathDictionary _paths;
    private long _pagesScanned;
    private long _recordsIndexed;
    private long _collectionsCovered;

    /// <summary>A pending collection backfill.</summary>
    private readonly record struct Pending(CatalogTable Table, HeapFile Heap, PageId Page, Xid MaxXmin);

    private readonly Queue<Pending> _queue = new();
    private readonly Lock _gate = new();

    /// <summary>Wires the rebuilder to the path index and the path dictionary.</summary>
    public PathIndexRebuilder(LsmPathIndex index, PathDictionary paths)
    {
        ArgumentNullException.ThrowIfNull(index);
        ArgumentNullException.ThrowIfNull(paths);
        _index = index;
        _paths = paths;
    }

    /// <inheritdoc />
    public string Name => "path index rebuild";

    /// <summary>Collections still waiting for backfill.</summary>
    public int Outstanding
    {
        get { using (_gate.EnterScope()) return _queue.Count; }
    }

    /// <summary>Pages scanned, records indexed and collections covered so far.</summary>
    public (long Pages, long Records, long Collections) Progress =>
        (Interlocked.Read(ref _pagesScanned), Interlocked.Read(ref _recordsIndexed), Interlocked.Read(ref _collectionsCovered));

    /// <summary>
    /// Schedules backfill for a collection that is not yet covered. Covered collections are ignored
    /// so the call is safe to repeat at every startup.
    /// </summary>
    public void Enqueue(CatalogTable table, HeapFile heap)
    {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(heap);
        if (!table.IsCollection) return;
        // Log-mode collections are queued even when already covered, because their coverage runs
        // only up to an xid.
        if (table.Policy.Mode != IndexingMode.Log && _index.Covers(table.Id)) return;

        using (_gate.EnterScope())
        {
            // A collection already waiting in the queue is not queued twice.
            foreach (Pending queued in _queue)
                if (queued.Table.Id == table.Id) return;

            // A backfill starts at the heap's first page with no xmin seen yet.
            _queue.Enqueue(new Pending(table, heap, heap.FirstPage, Xid.Invalid));
        }
    }

    /// <inheritdoc />
    public bool TryDoWork(long budgetMicroseconds)
    {
        Pending pending;
        using (_gate.EnterScope())
        {
            if (_queue.Count == 0) return false;
            // The entry stays out of the queue while it is worked on, so Outstanding does not
            // count it.
            pending = _queue.Dequeue();
        }

        Stopwatch clock = Stopwatch.StartNew();
        // The token grants access to this collection only.
        AccessToken token = AccessToken.Grant([pending.Table.Id], [pending.Table.Id]);
        PageId page = pending.Page;
        int scanned = 0;
        Xid max = pending.MaxXmin;

        // A do-while scans at least one page per pass, even with a zero or exhausted budget, so
        // every pass makes progress.
        do
        {
            page = IndexPage(pending, token, page, ref max);
            scanned++;
        }
        while (!page.IsNone && clock.Elapsed.TotalMicroseconds < budgetMicroseconds);

        Interlocked.Add(ref _pagesScanned, scanned);

        if (!page.IsNone)
        {
            // Unfinished work goes to the back of the queue, so queued collections take turns.
            using (_gate.EnterScope()) _queue.Enqueue(pending with { Page = page, MaxXmin = max });
            return true;
        }

        // Log mode records coverage up to just past the newest version indexed; other modes mark
        // the collection covered outright.
        Xid boundary = max.IsInvalid ? Xid.FirstNormal : new Xid(max.Value + 1);

        if (pending.Table.Policy.Mode == IndexingMode.Log)
            _index.MarkCoveredThrough(pending.Table.Id, boundary);
        else
            _index.MarkCovered(pending.Table.Id);

        Interlocked.Increment(ref _collectionsCovered);
        return true;
    }

    // One page's records, indexed: tracks the newest xmin seen and returns the next page.
    private PageId IndexPage(Pending pending, in AccessToken token, PageId page, ref Xid maxXmin)
    {
        long indexed = 0;
        Xid max = maxXmin;

        PageId next = pending.Heap.ScanPage(in token, page, (rid, record) =>
        {
            Xid xmin = VersionStamp.From(record).Xmin;
            // An Invalid max means no record has been seen yet, so the first xmin always replaces
            // it.
            if (max.IsInvalid || xmin > max) max = xmin;

            _index.IndexRecord(pending.Table.Id, rid, record, pending.Heap.Schema, _paths, xmin);
            indexed++;
            // Returning true keeps the scan going to the end of the page.
            return true;
        });

        maxXmin = max;
        Interlocked.Add(ref _recordsIndexed, indexed);
        return next;
    }
}
