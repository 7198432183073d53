using System;
using System.Buffers.Binary;
using System.Threading;
using System.Threading.Tasks;
using AlnoVio.Buffers;
using AlnoVio.Heap;
using AlnoVio.Paging;
using AlnoVio.Primitives;
using AlnoVio.Wal;

namespace AlnoVio.Recovery;

/// <summary>
/// The ordered mutation path of the engine. Every page change goes through one of these methods.
/// Each writes the log record <i>first</i> and changes the page <i>second</i>, and tags both with
/// the same LSN.
/// </summary>
/// <remarks>
/// <para>
/// <b>What it refuses to own.</b> It does not fix or unfix pages, because the caller holds the
/// latch and the pin and so knows which content is current. It does not pick a slot either. The
/// <see cref="Visibility"/> map is optional and null-safe. When it is unset, there is simply no
/// map to keep correct.
/// </para>
/// <para>
/// Page changes are applied through the same redo handlers that recovery uses to replay the log.
/// A change made live and a change redone by replay are therefore the same operation.
/// </para>
/// </remarks>
public sealed class PageMutator
{
    private readonly IWalAppender _wal;

    public PageMutator(IWalAppender wal)
    {
        _wal = wal ?? throw new ArgumentNullException(nameof(wal));
    }

    /// <summary>
    /// The visibility map to keep correct, or <c>null</c> to disable it. Set it before use.
    /// </summary>
    public VisibilityMap? Visibility { get; set; }

    /// <summary>
    /// The LSN of the last change to each page, or null when nothing is watching. When it is set,
    /// every mutation records its LSN against the page.
    /// </summary>
    public PageLsnMap? PageLsns { get; set; }

    /// <summary>
    /// Logs and applies one page-scoped change.
    /// </summary>
    /// <param name="page">A write-fixed page.</param>
    /// <param name="type">The page-scoped record type; its payload is the redo payload as-is.</param>
    /// <param name="xid">The transaction the change belongs to.</param>
    /// <param name="payload">What the redo handler consumes, verbatim.</param>
    /// <returns>The LSN the change is tagged with. When the log append fails, this is the invalid
    /// LSN and the page is left untouched.</returns>
    public Lsn Mutate(PageRef page, WalRecordType type, Primitives.Xid xid, ReadOnlySpan<byte> payload)
    {
        // The latch mode is checked before anything is logged, so a misuse throws with both the
        // log and the page unchanged.
        if (page.Mode != PageLatchMode.Write)
            throw new InvalidOperationException("a page must be fixed for writing before it can be mutated");
        // The handler is resolved before the append, so a record type that recovery could not
        // replay is never written to the log.
        var handler = RedoRegistry.For(type) ??
            throw new ArgumentException($"{type} is not a page-scoped record type", nameof(type));

        // The log write. Nothing about the page changes if this throws.
        ThrowIfHeapInsertExceedsPage(type, page, payload);
        var lsn = _wal.Append(type, xid, page.PageId, Lsn.Invalid, WalRecordFlags.None, payload);
        // A failed append returns before the visibility map or the page is touched, which keeps
        // the page and the log in step.
        if (lsn.IsInvalid) return lsn;

        // The page change, made with the same handler recovery will use to replay this record.
        Visibility?.Clear(page.PageId);
        handler.Apply(payload, page.Bytes);
        var header = page.Header;
        // The LSN is stamped before the checksum is recomputed, so the checksum covers the new
        // LSN.
        header.PageLsn = lsn;
        header.UpdateChecksum();
        // The page is marked dirty at this LSN; by the write-ahead rule it may not be written back
        // until the log is durable through it.
        page.MarkDirty(lsn);
        PageLsns?.Record(page.PageId, lsn);
        return lsn;
    }

    /// <summary>
    /// Mutates the page and returns the slot the change filled, or -1 if the log append failed or
    /// no slot was filled. A heap insert handler reports its slot directly. For any other handler,
    /// the occupied slots are read before and after redo is applied, and the first slot that
    /// became readable is the result.
    /// </summary>
    public int MutateReturningSlot(PageRef page, WalRecordType type, Primitives.Xid xid, ReadOnlySpan<byte> payload)
    {
        if (page.Mode != PageLatchMode.Write)
            throw new InvalidOperationException("a page must be fixed for writing before it can be mutated");
        var handler = RedoRegistry.For(type) ??
            throw new ArgumentException($"{type} is not a page-scoped record type", nameof(type));
        ThrowIfHeapInsertExceedsPage(type, page, payload);
        var lsn = _wal.Append(type, xid, page.PageId, Lsn.Invalid, WalRecordFlags.None, payload);
        if (lsn.IsInvalid) return -1;
        Visibility?.Clear(page.PageId);
        int slot;
        // A heap insert handler names its slot itself, so the slot scan below is only needed for
        // other handlers.
        if (handler is HeapInsertRedoHandler insert)
        {
            slot = insert.ApplyReturningSlot(payload, page.Bytes);
        }
        else
        {
            var before = new SlottedPage(page.Bytes);
            // The slot count must be read before redo, because the change may add a slot. For
            // example, with 3 slots, a change that fills free slot 1 returns 1, and one that adds
            // a fourth slot returns 3.
            int slotCount = before.SlotCount;
            // Up to 512 flags go on the stack; larger pages use a heap array so stack use stays
            // bounded.
            Span<bool> freeBefore = slotCount <= 512 ? stackalloc bool[slotCount] : new bool[slotCount];
            for (int i = 0; i < slotCount; i++) freeBefore[i] = !before.TryRead(i, out _);
            handler.Apply(payload, page.Bytes);
            var after = new SlottedPage(page.Bytes);
            slot = -1;
            for (int i = 0; i < slotCount; i++)
                if (freeBefore[i] && after.TryRead(i, out _)) { slot = i; break; }
            // no previously-free slot readable → the append reused nothing, and the new slot,
            // if there is one, is past the enumerated range: name it
            if (slot < 0) slot = after.SlotCount > slotCount ? slotCount : -1;
        }
        var header = page.Header;
        header.PageLsn = lsn;
        header.UpdateChecksum();
        page.MarkDirty(lsn);
        PageLsns?.Record(page.PageId, lsn);
        return slot;
    }

    /// <summary>
    /// Batched counterpart of <see cref="MutateReturningSlot"/>. It accepts only the batched
    /// heap-insert record type and writes the filled slots into <paramref name="slots"/>.
    /// </summary>
    /// <returns>How many slots were written, or -1 if the log append failed.</returns>
    public int MutateReturningSlots(PageRef page, WalRecordType type, Primitives.Xid xid, ReadOnlySpan<byte> payload, Span<int> slots)
    {
        if (page.Mode != PageLatchMode.Write)
            throw new InvalidOperationException("a page must be fixed for writing before it can be mutated");
        if (type != WalRecordType.HeapInsertBatch)
            throw new ArgumentException($"{type} is not a multi-slot heap insert; use {nameof(MutateReturningSlot)}", nameof(type));
        var lsn = _wal.Append(type, xid, page.PageId, Lsn.Invalid, WalRecordFlags.None, payload);
        if (lsn.IsInvalid) return -1;
        Visibility?.Clear(page.PageId);
        // Only a batched heap insert handler is expected for this record type; the cast throws for
        // any other handler.
        var handler = (HeapInsertBatchRedoHandler)(RedoRegistry.For(type) ??
            throw new ArgumentException($"{type} has no redo handler", nameof(type)));
        var written = handler.ApplyReturningSlots(payload, page.Bytes, slots);
        var header = page.Header;
        header.PageLsn = lsn;
        header.UpdateChecksum();
        page.MarkDirty(lsn);
        PageLsns?.Record(page.PageId, lsn);
        return written;
    }

    /// <summary>
    /// Backstop check: a heap insert that cannot fit on the page throws here, before anything is
    /// logged or the page is touched.
    /// </summary>
    private static void ThrowIfHeapInsertExceedsPage(WalRecordType type, PageRef page, ReadOnlySpan<byte> payload)
    {
        // Only single heap inserts are size-checked here; every other record type passes straight
        // through.
        if (type != WalRecordType.HeapInsert) return;
        int effective = SlottedPage.MaxRecordBytes(page.Bytes.Length);
        if (payload.Length > effective)
            throw new ArgumentException(
                $"a heap insert of {payload.Length} bytes does not fit on a {page.Bytes.Length}-byte page " +
                $"(at most {effective} bytes)", nameof(payload));
    }

    /// <summary>
    /// Logs a full page image of the page and stamps the page with its LSN. No redo is applied,
    /// because the snapshot is the page content.
    /// </summary>
    public Lsn LogFullPageImage(PageRef page, Primitives.Xid xid)
    {
        if (page.Mode != PageLatchMode.Write)
            throw new InvalidOperationException("a full page image requires the page fixed for writing");
        // The image is the page bytes as they stand, so it still holds the previous page LSN and
        // checksum; the new LSN is stamped only after the append.
        var lsn = _wal.Append(WalRecordType.FullPageImage, xid, page.PageId, Lsn.Invalid,
            WalRecordFlags.HasFullPageImage, page.Bytes);
        if (!lsn.IsInvalid)
        {
            Visibility?.Clear(page.PageId);
            var header = page.Header;
            header.PageLsn = lsn;
            header.UpdateChecksum();
            page.MarkDirty(lsn);
            PageLsns?.Record(page.PageId, lsn);
        }
        return lsn;
    }

    /// <summary>
    /// Makes the log durable through <paramref name="throughLsn"/>. This enforces the write-ahead
    /// rule: a mutation's record must be durable before its page is written back.
    /// </summary>
    public ValueTask FlushAsync(Lsn throughLsn, CancellationToken cancellationToken = default) =>
        _wal.FlushThroughAsync(throughLsn, cancellationToken);

    /// <summary>The LSN the log has filled through.</summary>
    public Lsn FilledThrough => _wal.FilledThrough;
}
