using System.Buffers.Binary;
using AlnoVio.Indexing;
using AlnoVio.Paging;
using AlnoVio.Primitives;
using AlnoVio.Wal;

namespace AlnoVio.Recovery;

/// <summary>
/// Redo payload of <see cref="WalRecordType.PageInit"/>: the identity the page is written with.
/// Carrying the identity rather than relying on the caller's bytes makes the redo self-contained.
/// </summary>
public static class PageInitPayload
{
    /// <summary>
    /// Four bytes of page id, four bytes of object id, then one byte of page type.
    /// </summary>
    public const int Size = 9;

    public static int Write(Span<byte> destination, PageId pageId, ObjectId objectId, PageType pageType)
    {
        // The byte order is fixed as little-endian, so the log reads the same on any host.
        BinaryPrimitives.WriteUInt32LittleEndian(destination, pageId.Value);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[4..], objectId.Value);
        // Page type is stored in one byte, so its value must stay within 0 to 255.
        destination[8] = (byte)pageType;

        return Size;
    }

    public static (PageId PageId, ObjectId ObjectId, PageType PageType) Read(ReadOnlySpan<byte> payload)
        => (new PageId(BinaryPrimitives.ReadUInt32LittleEndian(payload)),
            new ObjectId(BinaryPrimitives.ReadUInt32LittleEndian(payload[4..])),
            (PageType)payload[8]);
}

public sealed class PageInitRedoHandler : IRedoHandler
{
    public WalRecordType Type => WalRecordType.PageInit;

    public void Apply(ReadOnlySpan<byte> payload, Span<byte> page)
    {
        var (pageId, objectId, pageType) = PageInitPayload.Read(payload);
        SlottedPage.Initialise(page, pageId, objectId, pageType);
    }
}

/// <summary>
/// Redo payload of <see cref="WalRecordType.HeapInsert"/>: the record as it was written, which is
/// self-describing enough to redo it without naming a slot. The slot it lands in is whatever the
/// page offers at redo time.
/// </summary>
public static class HeapInsertPayload
{
    /// <summary>
    /// There is no length prefix: the record's length is the whole payload length. The destination
    /// must be at least as long as the record, or CopyTo throws.
    /// </summary>
    public static int Write(Span<byte> destination, ReadOnlySpan<byte> recordBytes)
    {
        recordBytes.CopyTo(destination);
        return recordBytes.Length;
    }
}

public sealed class HeapInsertRedoHandler : IRedoHandler
{
    public WalRecordType Type => WalRecordType.HeapInsert;

    public void Apply(ReadOnlySpan<byte> payload, Span<byte> page) => ApplyReturningSlot(payload, page);

    /// <summary>
    /// Applies the insert and reports the slot it occupied.
    /// </summary>
    public int ApplyReturningSlot(ReadOnlySpan<byte> payload, Span<byte> page)
    {
        var slottedPage = new SlottedPage(page);
        int slot = slottedPage.TryInsert(payload);
        // A negative slot means the record does not fit even after compaction. Recovery stops here
        // rather than skip a logged insert.
        if (slot < 0)
        {
            throw new InvalidOperationException(
                $"redo of a heap insert found no room on the page: the record is {payload.Length} bytes " +
                $"and the page has {slottedPage.FreeBytesAfterCompaction} free after compaction across " +
                $"{slottedPage.SlotCount} slot(s); the log and the page have diverged");
        }

        // The checksum is recomputed only after a successful insert; the throwing path leaves the
        // page header as it was.
        slottedPage.Header.UpdateChecksum();
        return slot;
    }
}

/// <summary>
/// Redo payload of <see cref="WalRecordType.HeapInsertBatch"/>: a u16 record count followed by each
/// record as a u16 length and its bytes. Carrying the records themselves, as with the single-record
/// payload, makes the redo self-describing rather than dependent on the original page bytes.
/// </summary>
public static class HeapInsertBatchPayload
{
    /// <summary>The exact size the payload takes for a run of <paramref name="records"/> from <paramref name="start"/>.</summary>
    public static int SizeFor(IReadOnlyList<byte[]> records, int start, int count)
    {
        // Two records of 10 and 300 bytes take 2 + (2 + 10) + (2 + 300) = 316 bytes.
        int size = 2; // the record count

        for (int i = 0; i < count; i++)
        {
            // The count and each length are written as u16, so both must stay at or below 65535.
            size += 2 + records[start + i].Length;
        }

        return size;
    }

    /// <summary>
    /// The destination must hold at least SizeFor(records, start, count) bytes, and the return
    /// value equals that size.
    /// </summary>
    public static int Write(Span<byte> destination, IReadOnlyList<byte[]> records, int start, int count)
    {
        BinaryPrimitives.WriteUInt16LittleEndian(destination, (ushort)count);

        int offset = 2;
        for (int i = 0; i < count; i++)
        {
            byte[] record = records[start + i];
            BinaryPrimitives.WriteUInt16LittleEndian(destination[offset..], (ushort)record.Length);
            offset += 2;
            record.CopyTo(destination[offset..]);
            offset += record.Length;
        }

        return offset;
    }
}

public sealed class HeapInsertBatchRedoHandler : IRedoHandler
{
    public WalRecordType Type => WalRecordType.HeapInsertBatch;

    /// <summary>
    /// The default span is empty, so the slots are not reported.
    /// </summary>
    public void Apply(ReadOnlySpan<byte> payload, Span<byte> page)
        => ApplyReturningSlots(payload, page, default);

    /// <summary>
    /// Applies every record of the batch and reports the slot each one occupied.
    /// <paramref name="slots"/> is filled in record order; a caller that does not need them
    /// passes an empty span.
    /// </summary>
    public int ApplyReturningSlots(ReadOnlySpan<byte> payload, Span<byte> page, Span<int> slots)
    {
        // The two-byte count must be present before anything else can be read.
        if (payload.Length < 2)
        {
            throw new InvalidOperationException("heap insert batch payload is truncated");
        }

        ushort count = BinaryPrimitives.ReadUInt16LittleEndian(payload);
        int offset = 2;

        var slottedPage = new SlottedPage(page);
        // A count of zero inserts nothing: the page only gets a fresh checksum, and the method
        // returns 0.
        for (int i = 0; i < count; i++)
        {
            // Each bound is checked before the read, so a truncated payload throws instead of
            // slicing past the end. Records placed before the failing one stay on the page.
            if (offset + 2 > payload.Length)
            {
                throw new InvalidOperationException($"heap insert batch record {i} length header is past the payload end");
            }

            ushort length = BinaryPrimitives.ReadUInt16LittleEndian(payload[offset..]);
            offset += 2;

            if (offset + length > payload.Length)
            {
                throw new InvalidOperationException($"heap insert batch record {i} is {length} bytes past the payload end");
            }

            int slot = slottedPage.TryInsert(payload.Slice(offset, length));
            if (slot < 0)
            {
                throw new InvalidOperationException(
                    $"redo of a heap insert batch found no room for record {i} ({length} bytes) on a page " +
                    $"with {slottedPage.FreeBytesAfterCompaction} free after compaction; " +
                    "the log and the page have diverged");
            }

            // If the span is shorter than the batch, the slots of the later records are not
            // reported.
            if (i < slots.Length)
            {
                slots[i] = slot;
            }

            offset += length;
        }

        // The checksum is updated once, after the whole batch has been applied.
        slottedPage.Header.UpdateChecksum();
        // This returns the count from the header, not how many slots were written.
        return count;
    }
}

/// <summary>
/// Redo payload of a B+Tree leaf insert. Carrying the key, the value, and the index where the pair
/// goes - rather than only the key - lets redo reuse
/// <see cref="BTreeNode.TryInsertAt(int, ReadOnlySpan{byte}, ReadOnlySpan{byte})"/> and place the
/// entry exactly where the original insert put it.
/// </summary>
public static class BTreeInsertPayload
{
    /// <summary>The fixed part of the payload, ahead of the key and the value.</summary>
    public const int HeaderSize = 6;

    /// <summary>
    /// An 8-byte key with a 12-byte value takes 6 + 8 + 12 = 26 bytes.
    /// </summary>
    public static int SizeFor(int keyLength, int valueLength) => HeaderSize + keyLength + valueLength;

    /// <summary>
    /// Writes the payload and returns the number of bytes written.
    /// </summary>
    public static int Write(Span<byte> destination, int index, ReadOnlySpan<byte> key, ReadOnlySpan<byte> value)
    {
        BinaryPrimitives.WriteUInt16LittleEndian(destination, (ushort)index);
        BinaryPrimitives.WriteUInt16LittleEndian(destination[2..], (ushort)key.Length);
        BinaryPrimitives.WriteUInt16LittleEndian(destination[4..], (ushort)value.Length);

        key.CopyTo(destination[HeaderSize..]);
        value.CopyTo(destination[(HeaderSize + key.Length)..]);

        return SizeFor(key.Length, value.Length);
    }

    public static int ReadIndex(ReadOnlySpan<byte> payload) => BinaryPrimitives.ReadUInt16LittleEndian(payload);

    public static ReadOnlySpan<byte> ReadKey(ReadOnlySpan<byte> payload)
        => payload.Slice(HeaderSize, BinaryPrimitives.ReadUInt16LittleEndian(payload[2..]));

    public static ReadOnlySpan<byte> ReadValue(ReadOnlySpan<byte> payload)
    {
        ushort keyLength = BinaryPrimitives.ReadUInt16LittleEndian(payload[2..]);
        ushort valueLength = BinaryPrimitives.ReadUInt16LittleEndian(payload[4..]);
        return payload.Slice(HeaderSize + keyLength, valueLength);
    }
}

public sealed class BTreeInsertRedoHandler : IRedoHandler
{
    public WalRecordType Type => WalRecordType.BTreeInsert;

    public void Apply(ReadOnlySpan<byte> payload, Span<byte> page)
    {
        var node = new BTreeNode(page);
        // The entry goes at the logged index with no search. Unlike the batch handler, nothing
        // here checks for duplicates.
        if (!node.TryInsertAt(
            BTreeInsertPayload.ReadIndex(payload),
            BTreeInsertPayload.ReadKey(payload),
            BTreeInsertPayload.ReadValue(payload)))
        {
            throw new InvalidOperationException(
                "redo of a B+Tree insert found no room on the node; the log and the page have diverged");
        }

        node.Header.UpdateChecksum();
    }
}

/// <summary>
/// The body of a <see cref="WalRecordType.BTreeInsertBatch"/>: a u16 entry count, then each entry
/// as a u16 key length, a u16 value length, the key, and the value. Carrying every pair makes the
/// record self-describing rather than dependent on the page bytes, mirroring the heap-insert
/// batch.
/// </summary>
public static class BTreeInsertBatchPayload
{
    /// <summary>
    /// The exact size of the payload for a run of entries. When <paramref name="keyLengths"/> is
    /// given, each key counts only with its stored length.
    /// </summary>
    public static int SizeFor(
        IReadOnlyList<byte[]> keys,
        IReadOnlyList<byte[]> values,
        int start,
        int count,
        IReadOnlyList<int> keyLengths = null)
    {
        int size = 2; // the entry count

        for (int i = 0; i < count; i++)
        {
            // A stored key length keeps only a leading prefix of the key. With a 16-byte key
            // stored as 6 bytes and an 8-byte value, the entry takes 4 + 6 + 8 = 18 bytes.
            int storedKey = keyLengths is null ? keys[start + i].Length : keyLengths[start + i];
            size += 4 + storedKey + values[start + i].Length;
        }

        return size;
    }

    /// <summary>
    /// Writes the payload and returns the number of bytes written. When
    /// <paramref name="keyLengths"/> is given, only that many leading bytes of each key are
    /// serialised.
    /// </summary>
    public static int Write(
        Span<byte> destination,
        IReadOnlyList<byte[]> keys,
        IReadOnlyList<byte[]> values,
        int start,
        int count,
        IReadOnlyList<int> keyLengths = null)
    {
        BinaryPrimitives.WriteUInt16LittleEndian(destination, (ushort)count);
        int offset = 2;

        for (int i = 0; i < count; i++)
        {
            byte[] key = keys[start + i];
            // keyLengths is indexed like keys. Each stored length must not exceed its key's
            // length, or AsSpan throws.
            int storedKeyLength = keyLengths is null ? key.Length : keyLengths[start + i];
            byte[] value = values[start + i];
            BinaryPrimitives.WriteUInt16LittleEndian(destination[offset..], (ushort)storedKeyLength);
            BinaryPrimitives.WriteUInt16LittleEndian(destination[(offset + 2)..], (ushort)value.Length);
            offset += 4;
            key.AsSpan(0, storedKeyLength).CopyTo(destination[offset..]);
            offset += storedKeyLength;
            value.CopyTo(destination[offset..]);
            offset += value.Length;
        }

        return offset;
    }
}

public sealed class BTreeInsertBatchRedoHandler : IRedoHandler
{
    public WalRecordType Type => WalRecordType.BTreeInsertBatch;

    public void Apply(ReadOnlySpan<byte> payload, Span<byte> page)
    {
        if (payload.Length < 2)
        {
            throw new InvalidOperationException("B+Tree insert batch payload is truncated");
        }

        ushort count = BinaryPrimitives.ReadUInt16LittleEndian(payload);
        int offset = 2;

        var node = new BTreeNode(page);
        for (int i = 0; i < count; i++)
        {
            if (offset + 4 > payload.Length)
            {
                throw new InvalidOperationException($"B+Tree insert batch entry {i} header is past the payload end");
            }

            ushort keyLength = BinaryPrimitives.ReadUInt16LittleEndian(payload[offset..]);
            ushort valueLength = BinaryPrimitives.ReadUInt16LittleEndian(payload[(offset + 2)..]);
            offset += 4;

            // The key and value spans are bounds-checked together before either is sliced.
            if (offset + keyLength + valueLength > payload.Length)
            {
                throw new InvalidOperationException($"B+Tree insert batch entry {i} body is past the payload end");
            }

            ReadOnlySpan<byte> key = payload.Slice(offset, keyLength);
            offset += keyLength;
            ReadOnlySpan<byte> value = payload.Slice(offset, valueLength);
            offset += valueLength;

            // The batch carries no index, so each entry's position comes from a search of the node
            // as it stands now. A key that is already present means the log and the page have
            // diverged.
            int index = node.Search(key, out bool duplicate);
            if (duplicate)
            {
                throw new InvalidOperationException(
                    $"redo of a B+Tree insert batch found entry {i} already present; " +
                    "the log and the page have diverged");
            }

            if (!node.TryInsertAt(index, key, value))
            {
                throw new InvalidOperationException(
                    $"redo of a B+Tree insert batch found no room for entry {i}; " +
                    "the log and the page have diverged");
            }
        }

        PageHeader header = node.Header;
        header.UpdateChecksum();
    }
}

/// <summary>
/// Redo payload of a B+Tree leaf delete: the u16 key length, then the key. Mirrors the
/// heap-delete's self-describing body so redo can find the entry by search rather than by
/// carrying a slot index.
/// </summary>
public static class BTreeDeletePayload
{
    public const int HeaderSize = 2;

    public static int SizeFor(int keyLength) => HeaderSize + keyLength;

    public static int Write(Span<byte> destination, ReadOnlySpan<byte> key)
    {
        BinaryPrimitives.WriteUInt16LittleEndian(destination, (ushort)key.Length);
        key.CopyTo(destination[HeaderSize..]);
        return SizeFor(key.Length);
    }

    public static ReadOnlySpan<byte> ReadKey(ReadOnlySpan<byte> payload)
        => payload.Slice(HeaderSize, BinaryPrimitives.ReadUInt16LittleEndian(payload));
}

public sealed class BTreeDeleteRedoHandler : IRedoHandler
{
    public WalRecordType Type => WalRecordType.BTreeDelete;

    public void Apply(ReadOnlySpan<byte> payload, Span<byte> page)
    {
        var node = new BTreeNode(page);
        // A key that is missing is not an error, which makes a repeated delete redo harmless. The
        // checksum is refreshed either way.
        int index = node.Search(BTreeDeletePayload.ReadKey(payload), out bool found);
        if (found)
        {
            node.RemoveAt(index);
        }

        node.Header.UpdateChecksum();
    }
}

/// <summary>
/// A full image of a page. Redo of it is a straight copy.
/// </summary>
public sealed class FullPageImageRedoHandler : IRedoHandler
{
    public WalRecordType Type => WalRecordType.FullPageImage;

    public void Apply(ReadOnlySpan<byte> payload, Span<byte> page)
    {
        // Only an exact length match is accepted, so a short image can never leave stale bytes at
        // the end of the page.
        if (payload.Length != page.Length)
        {
            throw new InvalidOperationException(
                $"full page image is {payload.Length} bytes but the page is {page.Length}");
        }

        // The image replaces the header as well, including its checksum, so no checksum update
        // follows.
        payload.CopyTo(page);
    }
}
