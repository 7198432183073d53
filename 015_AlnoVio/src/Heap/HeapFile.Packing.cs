using AlnoVio.Buffers;
using AlnoVio.Paging;
using AlnoVio.Recovery;
using AlnoVio.Security;
using AlnoVio.Transactions;
using AlnoVio.Wal;

namespace AlnoVio.Heap;

public sealed partial class HeapFile
{
    /// <summary>
    /// Places as many records from <paramref name="start"/> on the write-fixed page as fit, in one
    /// logged change, fills their rids and returns how many went. The caller has made room for
    /// the first, so at least one always goes.
    /// </summary>
    /// <remarks>
    /// With <paramref name="pageImageBulk"/> the records are placed directly and the page is
    /// logged as one full image; otherwise as a <see cref="WalRecordType.HeapInsertBatch"/>.
    /// </remarks>
    private int PackOntoPage(
        PageRef frame,
        ElvitiaTransaction transaction,
        IReadOnlyList<byte[]> records,
        int start,
        Primitives.Rid[] rids,
        bool pageImageBulk)
    {
        // Every record is charged a new slot entry, so the count is safe even when no dead slot
        // is left to reuse. The budget is the page's raw reclaimable space.
        int budget = FreeBytesForInsert(new SlottedPage(frame.Bytes)) + SlottedPage.SlotSize;
        int count = 0;
        // The batch payload counts its records in 16 bits.
        while (start + count < records.Count && count < ushort.MaxValue)
        {
            int cost = InsertCharge(records[start + count]) + SlottedPage.SlotSize;
            if (cost > budget) break;
            budget -= cost;
            count++;
        }
        // MakeRoom already proved the first record fits.
        count = Math.Max(count, 1);

        var slots = new int[count];
        if (pageImageBulk)
        {
            var page = new SlottedPage(frame.Bytes);
            for (int i = 0; i < count; i++)
            {
                slots[i] = page.TryInsert(records[start + i]);
                if (slots[i] < 0)
                    throw new InvalidOperationException(
                        $"record {start + i} did not fit on page {frame.PageId.Value} after the batch was sized for it");
            }
            // The checksum is sealed first so the logged image carries it.
            page.Header.UpdateChecksum();
            if (_mutator.LogFullPageImage(frame, transaction.Xid).IsInvalid)
                throw new InvalidOperationException(
                    "the log refused a heap page image; the packed records are not durable");
        }
        else
        {
            var payload = new byte[HeapInsertBatchPayload.SizeFor(records, start, count)];
            HeapInsertBatchPayload.Write(payload, records, start, count);
            if (_mutator.MutateReturningSlots(frame, WalRecordType.HeapInsertBatch, transaction.Xid, payload, slots) < 0)
                throw new InvalidOperationException(
                    "the log refused a heap insert batch; none of its records was placed");
        }

        for (int i = 0; i < count; i++)
            rids[start + i] = new Primitives.Rid(frame.PageId, (ushort)slots[i]);
        return count;
    }

    /// <summary>
    /// Takes <paramref name="page"/> out of the chain when it holds no record, by linking
    /// <paramref name="previous"/> past it. The page is queued for release once no snapshot
    /// begun before <paramref name="transaction"/> can still be walking it.
    /// </summary>
    /// <returns>True when the page was unlinked.</returns>
    public bool UnlinkIfEmpty(Primitives.PageId previous, Primitives.PageId page, ElvitiaTransaction transaction)
    {
        ArgumentNullException.ThrowIfNull(transaction);
        if (previous.IsNone || page.IsNone || page == FirstPage) return false;

        // Under the extension lock no inserter can be linking a new page after this one.
        lock (_extend)
        {
            if (!_pool.PageExists(previous) || !_pool.PageExists(page)) return false;

            // Both pages are write-latched in chain order, so no insert lands on the page between
            // the emptiness check and the unlink.
            using PageRef before = _pool.Fix(previous, PageLatchMode.Write);
            var beforeHeader = new SlottedPage(before.Bytes).Header;
            if (beforeHeader.ObjectId != ObjectId || beforeHeader.PageType != PageType.Heap
                || beforeHeader.NextPage != page)
                return false;

            using PageRef frame = _pool.Fix(page, PageLatchMode.Write);
            var sp = new SlottedPage(frame.Bytes);
            if (sp.Header.ObjectId != ObjectId || sp.Header.PageType != PageType.Heap) return false;
            for (int i = 0; i < sp.SlotCount; i++)
            {
                if (sp.TryRead(i, out _)) return false;
            }

            var next = sp.Header.NextPage;
            Span<byte> link = stackalloc byte[HeapLinkPayload.Size];
            HeapLinkPayload.Write(link, previous, next);
            if (_mutator.Mutate(before, WalRecordType.HeapLink, transaction.Xid, link).IsInvalid) return false;

            // Inserts must no longer be steered at the page, nor extend from it.
            FreeSpace.Forget(page);
            if (_tail == page) _tail = previous;
            if (_pruneCursor == page) _pruneCursor = next;
            lock (_pending) _pending.Add((page, transaction.Xid));
            PagesUnlinked++;
            Interlocked.Increment(ref _mutationGeneration);
            InvalidateVisibleCountCache();
            return true;
        }
    }

    /// <summary>
    /// True when every candidate lies on a page whose all-visible bit is set, so a current
    /// snapshot sees each of them without a row being read. False for AS-OF snapshots,
    /// snapshots owned by a transaction, and when no visibility map is kept.
    /// </summary>
    public bool AreAllCandidatesAllVisible(in AccessToken token, Span<Primitives.Rid> rids, in Snapshot snapshot)
    {
        token.Demand(ObjectId, AccessIntent.Read);
        if (snapshot.Kind == SnapshotKind.AsOfTime || !snapshot.MyXid.IsInvalid) return false;
        var map = _mutator.Visibility;
        if (map is null) return false;

        var last = Primitives.PageId.None;
        foreach (var rid in rids)
        {
            if (rid.IsNone) return false;
            // Candidates from one index range often share a page; its bit is read once per run.
            if (rid.Page == last) continue;
            if (!map.TryGetSuccessor(rid.Page, out _)) return false;
            last = rid.Page;
        }
        return true;
    }
}
