using System.Buffers.Binary;
using AlnoVio.Primitives;
using AlnoVio.Storage;
using AlnoVio.Wal;

namespace AlnoVio.Indexing;

/// <summary>
/// The payload of one WAL record that makes an acknowledged insert durable before the memtable holds it: one or
/// more <b>entries</b>, each a key paired with the <see cref="PathIndexEntry"/> value the memtable maps it to.
///
/// An entry is <c>keyLength: u16 little-endian, key bytes,</c> then the 9-byte value. A <b>batch</b> is entries
/// back to back with no count; a reader advances until the payload is exhausted, so a single-entry record reads
/// the same way as a batch of one.
/// </summary>
public static class LsmMemtableLog
{
    /// <summary>The fixed prefix before a key's bytes: a <c>u16</c> key length, little-endian.</summary>
    public const int HeaderSize = sizeof(ushort);

    /// <summary>
    /// The bytes one key and its value occupy: <c>HeaderSize + keyLength</c> plus the 9-byte value.
    /// </summary>
    public static int SizeFor(int keyLength) => HeaderSize + keyLength + 9;

    /// <summary>
    /// Writes one entry for <paramref name="key"/> carrying <paramref name="entry"/>, returning the bytes written.
    /// </summary>
    public static int Write(Span<byte> destination, ReadOnlySpan<byte> key, PathIndexEntry entry)
    {
        // The length is cast to u16, so only its low 16 bits are kept and a key must stay at or
        // below 65535 bytes.
        BinaryPrimitives.WriteUInt16LittleEndian(destination, (ushort)key.Length);
        key.CopyTo(destination[HeaderSize..]);
        entry.Write(destination[(HeaderSize + key.Length)..]);
        // Example: a 20-byte key takes 2 + 20 + 9 = 31 bytes.
        return SizeFor(key.Length);
    }

    /// <summary>
    /// Reads the first entry of a payload — key and value. On a batched payload this is the <i>first</i> one; a
    /// caller walks the rest with <see cref="Read(ReadOnlySpan{byte}, out ReadOnlySpan{byte}, out PathIndexEntry, out int)"/>
    /// and the returned <c>consumed</c>.
    /// </summary>
    /// <param name="payload">The record payload; the returned <paramref name="key"/> views into it.</param>
    public static void Read(ReadOnlySpan<byte> payload, out ReadOnlySpan<byte> key, out PathIndexEntry entry)
        => Read(payload, out key, out entry, out _);

    /// <summary>
    /// Reads the first entry of a payload — key and value — and returns how many bytes it occupied, so a caller can
    /// walk a batched payload without assuming its length. For a single-entry payload <paramref name="consumed"/>
    /// lands exactly at the end of the payload; for a batch it lands at the start of the next entry, which is the
    /// walk's only way forward because there is no count.
    /// </summary>
    /// <param name="payload">The record payload; the returned <paramref name="key"/> views into it.</param>
    /// <param name="key">The indexed key bytes.</param>
    /// <param name="entry">The value that key maps to in the memtable.</param>
    /// <param name="consumed">Bytes from <paramref name="payload"/> this entry occupied — key, value, and header.</param>
    public static void Read(ReadOnlySpan<byte> payload, out ReadOnlySpan<byte> key, out PathIndexEntry entry, out int consumed)
    {
        var keyLength = BinaryPrimitives.ReadUInt16LittleEndian(payload);
        key = payload.Slice(HeaderSize, keyLength);
        entry = PathIndexEntry.Read(payload[(HeaderSize + keyLength)..]);
        consumed = SizeFor(keyLength);
    }

    /// <summary>
    /// The number of entries a payload carries. A batch's length prefixes are the only way to count it, so this
    /// walks the payload.
    /// </summary>
    public static int CountIn(ReadOnlySpan<byte> payload)
    {
        var count = 0;
        // Fewer than two bytes left ends the count, and a length that runs past the payload makes
        // the slice throw.
        while(payload.Length >= HeaderSize)
        {
            var keyLength = BinaryPrimitives.ReadUInt16LittleEndian(payload);
            payload = payload[SizeFor(keyLength)..];
            ++count;
        }
        return count;
    }

    /// <summary>
    /// Replays the WAL tail above the checkpoint watermark into <paramref name="index"/>'s pending map. The
    /// watermark is derived, not stored: the last <see cref="WalRecordType.LsmFlushCommit"/> record at level 0
    /// marks a durable flush, and memtable inserts logged at or below its LSN are already in the runs. Records
    /// above the mark are replayed in log order.
    ///
    /// Applied memtable-only — run files are not touched by a replay.
    /// </summary>
    public static async ValueTask<int> ReplayAsync(IStorageEnvironment environment, long segmentSize, Guid databaseId, LsmPathIndex index, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(index);

        var from = new Lsn(4096UL);
        // With no level-0 flush in the log the mark stays 0 and every memtable insert is replayed.
        var watermark = 0UL;

        // Pass one finds the mark: the last level-0 flush the scan observes, found before anything is overlaid.
        await WalLogReader.ScanAsync(environment, segmentSize, databaseId, from, (in WalRecordView record) =>
        {
            if(record.Header.Type == WalRecordType.LsmFlushCommit && LsmRunDescriptor.LevelOf(record.Payload) == 0)
                watermark = record.Header.Lsn.Value;

            return true;
        }, cancellationToken).ConfigureAwait(false);

        var replayed = 0;
        var mark = watermark;

        // Pass two overlays every memtable insert above the mark, in log order, so the last write to a key wins.
        await WalLogReader.ScanAsync(environment, segmentSize, databaseId, from, (in WalRecordView record) =>
        {
            // Inserts at or below the mark are already in the runs and are not overlaid again.
            if(record.Header.Type != WalRecordType.LsmMemtableInsert || record.Header.Lsn.Value <= mark) return true;

            var payload = record.Payload;
            // A batch has no count, so the walk runs until fewer bytes than a length prefix
            // remain.
            while(payload.Length >= HeaderSize)
            {
                LsmMemtableLog.Read(payload, out var key, out var entry, out var consumed);
                // The key views into the record payload; ToArray gives the index its own copy.
                index.Add(key.ToArray(), entry);
                ++replayed;
                payload = payload[consumed..];
            }

            return true;
        }, cancellationToken).ConfigureAwait(false);

        // Flush only when the tail overlaid something.
        if(replayed > 0) index.Flush();
        return replayed;
    }
}
