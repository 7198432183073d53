using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO.Hashing;
using AlnoVio.Buffers;
using AlnoVio.Indexing;
using AlnoVio.Paging;
using AlnoVio.Primitives;
using AlnoVio.Recovery;
using AlnoVio.Storage;
using AlnoVio.Wal;

namespace AlnoVio.Heap;

/// <summary>
/// An integrity-checked reference to a value spilled to an <c>Overflow</c>
/// chain. 24 bytes, so it fits the slot it replaces, inline or out of line
/// alike.
/// </summary>
public readonly record struct BlobRef(PageId FirstPage, uint ChunkCount, long TotalLength, ulong Checksum)
{
    /// <summary>
    /// Four fields at offsets 0, 4, 8 and 16 (page id, chunk count, length, checksum): 4 + 4 + 8 +
    /// 8 = 24 bytes.
    /// </summary>
    public const int Size = 24;

    /// <summary>
    /// Only the chunk count decides emptiness. Every empty value in this file is written as
    /// PageId.None, 0, 0, 0.
    /// </summary>
    public bool IsEmpty => ChunkCount == 0;

    public void Write(Span<byte> destination)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(destination, FirstPage.Value);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[4..], ChunkCount);
        BinaryPrimitives.WriteInt64LittleEndian(destination[8..], TotalLength);
        BinaryPrimitives.WriteUInt64LittleEndian(destination[16..], Checksum);
    }

    public static BlobRef Read(ReadOnlySpan<byte> source)
        => new(
            new PageId(BinaryPrimitives.ReadUInt32LittleEndian(source)),
            BinaryPrimitives.ReadUInt32LittleEndian(source[4..]),
            BinaryPrimitives.ReadInt64LittleEndian(source[8..]),
            BinaryPrimitives.ReadUInt64LittleEndian(source[16..]));
}

/// <summary>
/// An <c>Overflow</c> page: the generic 64-byte header (LSN, checksum,
/// type), then the chunk's byte count, then the chunk. <c>NextPage</c>
/// threads the chain; its tail is <see cref="PageId.None"/>. The free
/// space pointer is meaningless for this page type -- nothing is ever
/// inserted into or deleted from one.
/// </summary>
public static class OverflowPage
{
    /// <summary>
    /// The 64-byte generic header plus the 4-byte chunk length at offset 64. With 8192-byte pages,
    /// each chunk carries 8192 - 68 = 8124 bytes.
    /// </summary>
    public const int DataOffset = 68;

    public static int UsableBytes(int pageSize) => pageSize - DataOffset;

    public static int LengthOf(ReadOnlySpan<byte> page)
        => BinaryPrimitives.ReadInt32LittleEndian(page[64..]);

    /// <summary>
    /// Writes this page's content. The caller owns the latch, the
    /// allocation, the checksum and the page's LSN.
    /// </summary>
    public static void Set(Span<byte> page, PageId next, ReadOnlySpan<byte> chunk)
    {
        var header = new PageHeader(page);
        header.NextPage = next;
        // The length is stored so that the last, shorter chunk of a chain reads back exactly. Walk
        // checks it against the value's remaining length before slicing.
        BinaryPrimitives.WriteInt32LittleEndian(page[64..], chunk.Length);
        chunk.CopyTo(page[DataOffset..]);
    }
}

/// <summary>
/// One logged write of an <c>Overflow</c> page: where it points (4 bytes),
/// its length (4) and the chunk itself. Logged in one piece so a chunk is
/// never half-written under a torn page flush; logged physically too,
/// because the bytes that could have rebuilt it are gone the moment the
/// spill returns.
/// </summary>
public static class OverflowWritePayload
{
    /// <summary>
    /// The next page id (4 bytes) plus the chunk length (4 bytes). A full 8124-byte chunk logs as
    /// 8132 bytes.
    /// </summary>
    public const int HeaderSize = 8;

    public static int SizeFor(int chunkLength) => HeaderSize + chunkLength;

    public static int Write(Span<byte> destination, PageId next, ReadOnlySpan<byte> chunk)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(destination, next.Value);
        BinaryPrimitives.WriteInt32LittleEndian(destination[4..], chunk.Length);
        chunk.CopyTo(destination[HeaderSize..]);
        return SizeFor(chunk.Length);
    }

    public static void Read(ReadOnlySpan<byte> payload, out PageId next, out ReadOnlySpan<byte> chunk)
    {
        next = new PageId(BinaryPrimitives.ReadUInt32LittleEndian(payload));
        var length = BinaryPrimitives.ReadInt32LittleEndian(payload[4..]);
        // Slice throws if the logged length runs past the record, rather than reading beyond it.
        chunk = payload.Slice(HeaderSize, length);
    }
}

public sealed class OverflowWriteRedoHandler : IRedoHandler
{
    public WalRecordType Type => WalRecordType.OverflowWrite;

    public void Apply(ReadOnlySpan<byte> payload, Span<byte> page)
    {
        OverflowWritePayload.Read(payload, out var next, out var chunk);
        // The whole page content is rebuilt from the record, so applying it twice leaves the same
        // bytes.
        OverflowPage.Set(page, next, chunk);
        // Set changed the page's bytes, so the page checksum is recomputed; otherwise the stored
        // checksum would no longer match them.
        new SlottedPage(page).Header.UpdateChecksum();
    }
}

/// <summary>
/// Values too large for a page, in chains of <see cref="PageType.Overflow"/>
/// pages.
///
/// The checksum is the last link, and the one a torn page cannot fake: a
/// chunk that survived its own page's CRC can still be the wrong chunk --
/// a freed page since given another life, or a reader walking a chain
/// mid-write. Every chain is checked against it when it is read.
/// </summary>
public sealed partial class OverflowStore
{
    private readonly BufferPool _pool;
    private readonly PageMutator _mutator;
    private readonly IPageAllocator _allocator;
    private readonly int _pageSize;

    /// <summary>Chains of at least this many chunks ask the allocator for a contiguous run.</summary>
    private const int RunThreshold = 2;

    /// <summary>
    /// Owners per overflow page: every written chunk adds one, a
    /// copy-on-write re-link adds another, and freeing releases one. A
    /// page the ledger does not know is treated as having a single owner.
    /// The ledger lives in memory only.
    /// </summary>
    private readonly Dictionary<uint, int> _pageRefs = new();

    public OverflowStore(BufferPool pool, PageMutator mutator, IPageAllocator allocator, int pageSize)
    {
        ArgumentNullException.ThrowIfNull(pool);
        ArgumentNullException.ThrowIfNull(mutator);
        ArgumentNullException.ThrowIfNull(allocator);

        _pool = pool;
        _mutator = mutator;
        _allocator = allocator;
        _pageSize = pageSize;
    }

    /// <summary>The number of pages the ownership ledger currently tracks.</summary>
    public int TrackedPageCount
    {
        get { lock (_pageRefs) return _pageRefs.Count; }
    }

    /// <summary>
    /// The largest inline slot that is definitely heap payload rather than
    /// an overflow reference: a quarter of a page.
    /// </summary>
    public static int InlineThreshold(int pageSize) => pageSize / 4;

    /// <summary>
    /// The test is strictly less than. With 8192-byte pages the threshold is 2048, so a 2048-byte
    /// value does not fit inline.
    /// </summary>
    public static bool FitsInline(int pageSize, int length) => length < InlineThreshold(pageSize);

    /// <summary>
    /// Spills a value to a fresh chain of overflow pages.
    /// </summary>
    public BlobRef Write(Xid writer, ReadOnlySpan<byte> value)
    {
        // An empty value allocates nothing. Its reference has ChunkCount 0, which readers and Free
        // treat as nothing to do.
        if (value.IsEmpty)
            return new BlobRef(PageId.None, 0, 0, 0);

        var usable = OverflowPage.UsableBytes(_pageSize);
        // Ceiling division. With 8192-byte pages (8124 usable), a 20000-byte value takes 3 chunks
        // of 8124, 8124 and 3752 bytes.
        var chunks = (value.Length + usable - 1) / usable;
        var maxPayload = OverflowWritePayload.SizeFor(usable);
        // One buffer for the whole chain: each record is encoded and
        // written before the next is built.
        var encoded = new byte[maxPayload];

        // Either the allocator yields a run of pages or the chain falls
        // back to one page at a time.
        PageId[]? run = chunks >= RunThreshold ? _allocator.AllocateRun(chunks) : null;

        var next = PageId.None;
        var first = PageId.None;

        // Built back to front: each page already knows where it points,
        // so every page goes down finished, in one record.
        for (var i = chunks - 1; i >= 0; i--)
        {
            var offset = i * usable;
            var chunk = value.Slice(offset, Math.Min(usable, value.Length - offset));

            // Without a run, no page id is passed. Either way, the id returned becomes the next
            // pointer of the chunk before it.
            first = WriteChunk(writer, next, chunk, encoded, run is null ? null : run[i]);
            // Each freshly written page starts with one owner in the ledger.
            Retain(first);
            next = first;
        }

        // After the loop, first is chunk 0's page, the head of the chain. The checksum covers the
        // whole value, not any one page.
        return new BlobRef(first, (uint)chunks, value.Length, XxHash3.HashToUInt64(value));
    }

    /// <summary>
    /// Spills a value that replaces <paramref name="previous"/> -- the
    /// copy-on-write path. When <paramref name="previous"/> holds the same
    /// value, its chain is returned with one more owner: no page is
    /// rewritten. Otherwise the value writes fresh and the caller owns
    /// releasing the old chain.
    /// </summary>
    public BlobRef WriteCopyOnWrite(Xid writer, ReadOnlySpan<byte> value, BlobRef previous)
    {
        if (previous.IsEmpty)
            return Write(writer, value);

        // Same length and checksum: the old chain already holds this value.
        if (previous.TotalLength == value.Length && previous.Checksum == XxHash3.HashToUInt64(value))
        {
            // Every page of the old chain gains an owner, so freeing either reference leaves the
            // pages to the other.
            RetainChain(previous);
            return previous;
        }

        return Write(writer, value);
    }

    /// <summary>
    /// Spills a value straight off <paramref name="source"/>, so memory
    /// use is one page regardless of length. The checksum is built
    /// incrementally as the chunks are written.
    /// </summary>
    public BlobRef Write(Xid writer, Stream source, long length)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentOutOfRangeException.ThrowIfNegative(length);

        if (length == 0)
            return new BlobRef(PageId.None, 0, 0, 0);

        var usable = OverflowPage.UsableBytes(_pageSize);
        var chunks = (length + usable - 1) / usable;
        // The chunk count is computed in 64 bits because length is a long, but the reference
        // stores it in a uint.
        if (chunks > uint.MaxValue)
            throw new NotSupportedException(
                $"{length:N0} bytes needs {chunks:N0} pages and a chain counts them in 32 bits");

        var count = (int)chunks;
        // Chunks are written front to back, so all page ids are taken up front: each chunk needs
        // its successor's id at the moment it is written.
        var run = count >= RunThreshold ? _allocator.AllocateRun(count) : null;
        var pages = run ?? new PageId[count];
        if (run is null)
        {
            for (var i = 0; i < count; i++)
                pages[i] = _allocator.Allocate();
        }

        var encoded = new byte[OverflowWritePayload.SizeFor(usable)];
        var buffer = new byte[usable];
        var algorithm = new XxHash3();
        var remaining = length;

        for (var i = 0; i < count; i++)
        {
            var take = (int)Math.Min(usable, remaining);
            // ReadExactly throws EndOfStreamException if the stream ends before take bytes.
            source.ReadExactly(buffer, 0, take);
            var chunk = buffer.AsSpan(0, take);
            // The hash is appended in chain order, so it equals the one-shot hash of the whole
            // value that Walk recomputes.
            algorithm.Append(chunk);

            // The last chunk ends the chain with PageId.None.
            var next = i + 1 < count ? pages[i + 1] : PageId.None;
            var first = WriteChunk(writer, next, chunk, encoded, pages[i]);
            Retain(first);
            remaining -= take;
        }

        return new BlobRef(pages[0], (uint)count, length, algorithm.GetCurrentHashAsUInt64());
    }

    /// <summary>
    /// Materializes a chain. An array holds at most
    /// <see cref="Array.MaxLength"/> bytes, which is a fact about CLR
    /// arrays and not about the chain -- past it use the
    /// <see cref="Stream"/> overload, which never holds more than a page.
    /// </summary>
    public byte[] Read(BlobRef blob)
    {
        if (blob.IsEmpty)
            return [];

        // This is checked before allocating, since the array below cannot exceed Array.MaxLength.
        if (blob.TotalLength > Array.MaxLength)
            throw new NotSupportedException(
                $"the value is {blob.TotalLength:N0} bytes and an array holds at most {Array.MaxLength:N0}. " +
                "The chain itself is not the limit -- it describes terabytes -- " +
                "so read it with the Stream overload, which never holds more than a page.");

        var value = new byte[blob.TotalLength];
        var written = 0;

        // Walk verifies the checksum only after the last chunk. A corrupt chain therefore throws,
        // and the partly filled array is never returned.
        Walk(blob, (chunk, _) =>
        {
            if (written + chunk.Length > value.Length)
                throw Corrupt(blob, $"a chunk of {chunk.Length} bytes overruns the value");

            chunk.CopyTo(value.AsSpan(written));
            written += chunk.Length;
        });

        return value;
    }

    /// <summary>
    /// Copies a chain to <paramref name="destination"/>, one page at a
    /// time, so a value any size reads in constant memory.
    /// </summary>
    /// <returns>The bytes written; the checksum is verified once the last one is.</returns>
    public long Read(BlobRef blob, Stream destination)
    {
        ArgumentNullException.ThrowIfNull(destination);

        if (blob.IsEmpty)
            return 0;

        long written = 0;

        // Chunks go to the destination as they are read. If a later check or the checksum fails,
        // the bytes already written stay there when the exception is thrown.
        Walk(blob, (chunk, _) =>
        {
            destination.Write(chunk);
            written += chunk.Length;
        });

        return written;
    }

    private void Walk(BlobRef blob, ChunkHandler onChunk)
    {
        // The hash is recomputed from the chunks as read, in chain order, and compared with the
        // stored checksum at the end.
        var algorithm = new XxHash3();
        long consumed = 0;
        var page = blob.FirstPage;

        // The loop is bounded by ChunkCount, not by the next pointer, so a chain that loops back
        // on itself still stops after ChunkCount pages.
        for (uint i = 0; i < blob.ChunkCount; i++)
        {
            if (page.IsNone)
                throw Corrupt(blob, $"the chain ended after {i} of {blob.ChunkCount} chunk(s)");

            // The latch is released at the end of each iteration, so at most one page is pinned at
            // a time.
            using var latch = _pool.Fix(page, PageLatchMode.Read, BufferAccessStrategy.BulkRead);

            var header = new PageHeader(latch.Bytes);
            if (header.PageType != PageType.Overflow)
                throw Corrupt(blob, $"page {page.Value} is a {header.PageType} page, not overflow");

            var length = OverflowPage.LengthOf(latch.Bytes);
            // This is checked before slicing, so a negative or oversized length reports corruption
            // with the page id instead of failing inside Slice.
            if (length < 0 || consumed + length > blob.TotalLength)
                throw Corrupt(blob, $"page {page.Value} claims {length} bytes, which overruns the value");

            var chunk = latch.Bytes.Slice(OverflowPage.DataOffset, length);
            algorithm.Append(chunk);
            onChunk(chunk, i);

            consumed += length;
            page = header.NextPage;
        }

        // Catches a chain whose chunks add up to less than the reference claims.
        if (consumed != blob.TotalLength)
            throw Corrupt(blob, $"the chain yielded {consumed} bytes of an expected {blob.TotalLength}");

        // Lengths and chain shape can all be right while a chunk holds the wrong bytes; only the
        // checksum sees that.
        if (algorithm.GetCurrentHashAsUInt64() != blob.Checksum)
            throw Corrupt(blob, "the value failed its checksum");
    }

    /// <summary>
    /// Returns a chain's pages to the freelist. Stops at the first page
    /// that is not a live overflow page rather than freeing it: a chunk
    /// pruned after a crash must not be freed a second time under a later
    /// owner.
    /// </summary>
    /// <returns>The pages freed.</returns>
    public int Free(Xid writer, BlobRef blob)
    {
        if (blob.IsEmpty)
            return 0;

        var freed = 0;
        var page = blob.FirstPage;

        // The loop also stops on PageId.None, so a chain cut short frees what it reaches and
        // returns a smaller count.
        for (uint i = 0; i < blob.ChunkCount && !page.IsNone; i++)
        {
            if (!_pool.PageExists(page))
                break;

            PageId next;
            using (var latch = _pool.Fix(page, PageLatchMode.Read, BufferAccessStrategy.BulkRead))
            {
                var header = new PageHeader(latch.Bytes);
                if (header.PageType != PageType.Overflow)
                    break;

                next = header.NextPage;
            }

            // Only the last release returns the page: a chain re-linked
            // copy-on-write is still owned by the value that shares it.
            if (Release(page))
            {
                _allocator.Free(page);
                freed++;
            }

            // next was read under the latch before the page was freed, because a freed page may be
            // handed out again.
            page = next;
        }

        return freed;
    }

    /// <summary>
    /// A further owner for every chunk of an existing chain -- the
    /// copy-on-write path found its value unchanged and re-linked instead
    /// of writing. Stops at the first chunk that is not a live overflow
    /// page.
    /// </summary>
    private void RetainChain(BlobRef blob)
    {
        if (blob.IsEmpty)
            return;

        var page = blob.FirstPage;

        for (uint i = 0; i < blob.ChunkCount && !page.IsNone; i++)
        {
            if (!_pool.PageExists(page))
                break;

            PageId next;
            using (var latch = _pool.Fix(page, PageLatchMode.Read, BufferAccessStrategy.BulkRead))
            {
                var header = new PageHeader(latch.Bytes);
                if (header.PageType != PageType.Overflow)
                    break;

                next = header.NextPage;
            }

            lock (_pageRefs)
            {
                // An untracked page already has its one implied owner; record it before adding
                // another.
                if (!_pageRefs.ContainsKey(page.Value))
                    _pageRefs[page.Value] = 1;
                Retain(page);
            }
            page = next;
        }
    }

    /// <summary>Adds an owner to a chunk.</summary>
    private void Retain(PageId page)
    {
        if (page.IsNone)
            return;

        lock (_pageRefs)
        {
            // An untracked page reads as 0, so its first Retain records exactly one owner.
            _pageRefs.TryGetValue(page.Value, out var refs);
            _pageRefs[page.Value] = refs + 1;
        }
    }

    /// <summary>Drops one owner; <c>true</c> when that owner was the last.</summary>
    private bool Release(PageId page)
    {
        if (page.IsNone)
            return false;

        lock (_pageRefs)
        {
            // An untracked page has one implied owner, so its release is the last. When the ledger
            // is empty, such as after a restart, every page in the chain is freed on the first
            // Free.
            if (!_pageRefs.TryGetValue(page.Value, out var refs))
                return true;

            if (refs <= 1)
            {
                _pageRefs.Remove(page.Value);
                return true;
            }

            _pageRefs[page.Value] = refs - 1;
            return false;
        }
    }

    /// <summary>
    /// Lists the pages of a chain without materializing its bytes. Stops
    /// at the first page that is missing or not an overflow page.
    /// </summary>
    public List<PageId> Pages(BlobRef blob)
    {
        var pages = new List<PageId>();
        if (blob.IsEmpty)
            return pages;

        var page = blob.FirstPage;

        for (uint i = 0; i < blob.ChunkCount && !page.IsNone; i++)
        {
            if (!_pool.PageExists(page))
                break;

            using var latch = _pool.Fix(page, PageLatchMode.Read, BufferAccessStrategy.BulkRead);

            var header = new PageHeader(latch.Bytes);
            if (header.PageType != PageType.Overflow)
                break;

            // Only live overflow pages are listed, so the count can fall short of ChunkCount.
            pages.Add(page);
            page = header.NextPage;
        }

        return pages;
    }

    private delegate void ChunkHandler(ReadOnlySpan<byte> chunk, uint ordinal);

    private StorageDeviceException Corrupt(BlobRef blob, string detail)
        => new(StorageFaultKind.Corrupt, "data",
            $"overflow value at page {blob.FirstPage.Value} ({blob.TotalLength} bytes): {detail}");
}
