using AlnoVio.Buffers;
using AlnoVio.Paging;
using AlnoVio.Primitives;
using AlnoVio.Recovery;
using AlnoVio.Wal;

namespace AlnoVio.Heap;

public sealed partial class OverflowStore
{
    /// <summary>
    /// Writes one chunk as a finished overflow page pointing at <paramref name="next"/>, on
    /// <paramref name="page"/> or on a page taken from the allocator, and returns that page.
    /// </summary>
    /// <remarks>
    /// Two logged records: the page's initialisation, so redo stands it up as an overflow page
    /// from a zeroed one, and the chunk itself. <paramref name="encoded"/> is the caller's
    /// buffer for the chunk record, sized for a full chunk.
    /// </remarks>
    private PageId WriteChunk(Xid writer, PageId next, ReadOnlySpan<byte> chunk, byte[] encoded, PageId? page)
    {
        var pageId = page ?? _allocator.Allocate();

        using var frame = _pool.FixNew(pageId, ObjectId.None, PageType.Overflow);

        Span<byte> initial = stackalloc byte[PageInitPayload.Size];
        PageInitPayload.Write(initial, pageId, ObjectId.None, PageType.Overflow);
        if (_mutator.Mutate(frame, WalRecordType.PageInit, writer, initial).IsInvalid)
            throw new InvalidOperationException(
                $"the log refused to initialise overflow page {pageId.Value}; the value was not written");

        var length = OverflowWritePayload.Write(encoded, next, chunk);
        if (_mutator.Mutate(frame, WalRecordType.OverflowWrite, writer, encoded.AsSpan(0, length)).IsInvalid)
            throw new InvalidOperationException(
                $"the log refused overflow page {pageId.Value}; the value was not written");

        return pageId;
    }
}
