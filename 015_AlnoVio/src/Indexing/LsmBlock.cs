using System.Buffers.Binary;

namespace AlnoVio.Indexing;

/// <summary>
/// The on-page encoding of a block, and the code that reads one.
///
/// <code>
///   +---------+------------+----------------+-------------+
///   | header  | entries    | restart array  | slack       |
///   | 8 bytes | entriesEnd | u16 each,      | zero-filled |
///   |         | grows -->  | at the tail    |             |
///   +---------+------------+----------------+-------------+
/// </code>
/// </summary>
public static class LsmBlock
{
    /// <summary>
    /// Entries are prefix-compressed against the one before them; every sixteenth entry is stored whole and noted
    /// in the restart array. A seek therefore compares keys inside at most one interval of the block it lands in,
    /// and a reader that needs one entry decodes at most sixteen to find it.
    /// </summary>
    public const int RestartInterval = 16;

    /// <summary>
    /// The fixed header: entry count, restart-point count, payload size, and where the entries end.
    /// </summary>
    public const int HeaderSize = 8;

    /// <summary>
    /// Each header field is a little-endian u16, so counts and offsets stop at 65535 and a block's
    /// offsets address at most 64 KiB.
    /// </summary>
    private const int EntryCountOffset = 0;
    private const int RestartCountOffset = 2;
    private const int PayloadSizeOffset = 4;
    private const int EntriesEndOffset = 6;

    public static int EntryCount(ReadOnlySpan<byte> block) => BinaryPrimitives.ReadUInt16LittleEndian(block[EntryCountOffset..]);
    public static int PayloadSize(ReadOnlySpan<byte> block) => BinaryPrimitives.ReadUInt16LittleEndian(block[PayloadSizeOffset..]);
    public static int RestartCount(ReadOnlySpan<byte> block) => BinaryPrimitives.ReadUInt16LittleEndian(block[RestartCountOffset..]);

    /// <summary>The bytes the block is using: the header, the entries, and the restart array.</summary>
    public static int UsedBytes(ReadOnlySpan<byte> block)
        => EntriesEnd(block) + (RestartCount(block) * 2);

    /// <summary>
    /// The block's own shape: that the header and the restart array fit, that the restart points sit inside the
    /// entries in order, and that every entry decodes with a key not below the one before it.
    /// </summary>
    /// <returns>Whether the block is readable; <paramref name="failureReason"/> names what is wrong.</returns>
    public static bool Validate(ReadOnlySpan<byte> block, out string failureReason)
    {
        // Cleared up front because every early return below must leave the out parameter set,
        // including the successful one.
        failureReason = null;

        if(block.Length < HeaderSize)
        {
            failureReason = $"a block is {HeaderSize} bytes before it holds anything, and this is {block.Length}";
            return false;
        }

        var entryCount = EntryCount(block);
        var restartCount = RestartCount(block);
        var entriesEnd = EntriesEnd(block);
        if(entriesEnd < HeaderSize || entriesEnd > block.Length)
        {
            failureReason = $"entriesEnd={entriesEnd} is outside the block, which is {block.Length} bytes";
            return false;
        }

        // Example: entries ending at 100 with 3 restart points use 100 + 3 * 2 = 106 bytes.
        var used = UsedBytes(block);
        if(used > block.Length)
        {
            failureReason = $"{used} bytes are in use in a block of {block.Length}";
            return false;
        }

        // An empty block must carry no restart points; Fail lets this one expression both set the
        // reason and yield false.
        if(entryCount == 0)
            return restartCount == 0 || Fail($"an empty block carries {restartCount} restart point(s)", out failureReason);

        // The writer opens a restart point at entry 0, so any non-empty block has at least one,
        // and never more than one per entry.
        if(restartCount < 1 || restartCount > entryCount)
        {
            failureReason = $"{entryCount} entries carry {restartCount} restart point(s)";
            return false;
        }

        // The restart points are read from the block's own tail; each must sit inside the entries, above the one before it.
        var previous = -1;
        // previous starts at -1 so the first restart point needs only to sit at or after the
        // header.
        for(var index = 0; index < restartCount; index++)
        {
            var offset = RestartAt(block, index);
            if(offset < HeaderSize || offset >= entriesEnd || offset <= previous)
            {
                failureReason = $"restart point {index} is at {offset}, which is not inside the entries in order";
                return false;
            }
            previous = offset;
        }

        // A decode that throws is a block this could not read at all, which is corruption however it looks.
        try
        {
            byte[] last = null;
            // Each key is decoded afresh from its restart point, so no corruption carries from one
            // entry into the next key's check.
            for(var index = 0; index < entryCount; index++)
            {
                var key = KeyAt(block, index);
                if(last is not null && key.AsSpan().SequenceCompareTo(last) < 0)
                {
                    failureReason = $"entry {index} sorts below the one before it";
                    return false;
                }
                last = key;
            }
        }
        catch(Exception e) when(e is ArgumentException or IndexOutOfRangeException or InvalidDataException)
        {
            // Slicing past a span raises ArgumentOutOfRangeException, which is an
            // ArgumentException; indexing raises IndexOutOfRangeException; a bad varint or shared
            // count raises InvalidDataException.
            failureReason = "an entry does not decode: " + e.Message;
            return false;
        }

        return true;

        static bool Fail(string reason, out string failureReason)
        {
            failureReason = reason;
            return false;
        }
    }

    /// <summary>
    /// The index of the first entry whose key is greater than or equal to <paramref name="key"/> — which is also
    /// the index of an exact match, and is <see cref="EntryCount"/> when every entry sorts below the key.
    ///
    /// The restart array is searched first, so the linear scan that follows stays within one restart interval.
    /// </summary>
    public static int Seek(ReadOnlySpan<byte> block, ReadOnlySpan<byte> key)
        => Locate(block, key, out _, out _);

    /// <summary>
    /// The payload the block holds for an exact key, borrowed from the page, or <c>false</c> when the key is not
    /// present. The same walk as a seek: keys are reconstructed into one rented buffer.
    /// </summary>
    public static bool TryFind(ReadOnlySpan<byte> block, ReadOnlySpan<byte> key, out ReadOnlySpan<byte> payload)
    {
        Locate(block, key, out var exact, out var payloadOffset);
        if(!exact) { payload = default; return false; }
        // The payload is a view into the block, good only while the caller still holds the page it
        // came from.
        payload = block.Slice(payloadOffset, PayloadSize(block));
        return true;
    }

    /// <summary>
    /// Every entry in the block, in key order, as an independent copy of its key and payload.
    ///
    /// This allocates two arrays per entry, so a reader that wants one entry uses <see cref="Seek"/> or
    /// <see cref="TryFind"/> instead.
    /// </summary>
    public static List<(byte[] Key, byte[] Payload)> Decode(ReadOnlySpan<byte> block)
    {
        var count = EntryCount(block);
        var payloadSize = PayloadSize(block);
        var decoded = new List<(byte[], byte[])>(count);

        // The pool may hand back a larger array; only the first keyLength bytes hold the current
        // key, and a key the writer produced never exceeds block.Length.
        var scratch = System.Buffers.ArrayPool<byte>.Shared.Rent(block.Length);
        try
        {
            // Entry 0 starts right after the header and is always a restart point, so starting
            // with a zero key length is correct.
            var offset = HeaderSize;
            var keyLength = 0;
            for(var index = 0; index < count; index++)
            {
                offset = ReadEntry(block, offset, scratch, ref keyLength, out var payloadOffset, payloadSize);

                // Copied because the next entry overwrites the scratch bytes and the array goes
                // back to the pool.
                var key = scratch.AsSpan(0, keyLength).ToArray();
                var payload = block.Slice(payloadOffset, payloadSize).ToArray();
                decoded.Add((key, payload));
            }
        }
        finally
        {
            System.Buffers.ArrayPool<byte>.Shared.Return(scratch);
        }

        return decoded;
    }

    /// <summary>
    /// The entries in the block whose key is at least <paramref name="from"/> and below <paramref name="to"/>, as
    /// independent copies. <paramref name="from"/> is inclusive and <paramref name="to"/> exclusive; either side is
    /// open when it is empty. Keys are decoded into one rented buffer the way <see cref="Decode"/> does, and
    /// decoding stops at the first entry past the range.
    /// </summary>
    public static List<(byte[] Key, byte[] Payload)> DecodeRange(ReadOnlySpan<byte> block, ReadOnlySpan<byte> from, ReadOnlySpan<byte> to)
    {
        var count = EntryCount(block);
        var decoded = new List<(byte[], byte[])>();
        // Also keeps StartOf away from an empty restart array, where reading restart point 0 would
        // land on the block's last two bytes.
        if(count == 0) return decoded;

        var payloadSize = PayloadSize(block);

        // Find the last restart point at or below the range start, then decode forward from its entry. Decoding is
        // strictly by position: a prefix-compressed entry's bytes depend on the one before it, so starting mid-interval (at
        // the in-range entry itself) would decode garbage. Decoding from the restart forward and skipping below-range
        // entries by key keeps every reconstructed key correct.
        var index = StartOf(block, from, out var offset);

        var scratch = System.Buffers.ArrayPool<byte>.Shared.Rent(block.Length);
        try
        {
            var keyLength = 0;
            for(; index < count; index++)
            {
                offset = ReadEntry(block, offset, scratch, ref keyLength, out var payloadOffset, payloadSize);
                var candidate = scratch.AsSpan(0, keyLength);

                // An empty from compares at or below every key, so nothing is skipped.
                if(candidate.SequenceCompareTo(from) < 0) continue;                    // Before the range: skip.
                if(!to.IsEmpty && candidate.SequenceCompareTo(to) >= 0) break;         // At or past the end: done.

                var key = candidate.ToArray();
                var payload = block.Slice(payloadOffset, payloadSize).ToArray();
                decoded.Add((key, payload));
            }
        }
        finally
        {
            System.Buffers.ArrayPool<byte>.Shared.Return(scratch);
        }

        return decoded;
    }

    /// <summary>Where decoding for <paramref name="key"/> must start: the restart point at or below it, and the first entry at
    /// or above that point. An empty <paramref name="key"/> seeks from the first entry.</summary>
    private static int StartOf(ReadOnlySpan<byte> block, ReadOnlySpan<byte> key, out int offset)
    {
        // The last restart point whose key is not above the one sought, so the first entry at or above the seek always
        // lies at or after it. Empty key is below every stored key, so it seeks to the first restart point.
        var low = 0;
        // The search assumes at least one restart point; both callers return early on an empty
        // block.
        var high = RestartCount(block) - 1;
        while(low < high)
        {
            // Rounding mid up is what ends the loop: with low = 0 and high = 1, mid is 1, and
            // rounding down would set low = mid = 0 forever.
            var mid = (low + high + 1) >> 1;
            if(RestartKey(block, mid).SequenceCompareTo(key) <= 0) low = mid;
            else high = mid - 1;
        }

        offset = RestartAt(block, low);
        // Restart point i is entry i * RestartInterval because the writer opens one every
        // sixteenth entry; restart 3 is entry 48.
        return low * RestartInterval;
    }

    private static int EntriesEnd(ReadOnlySpan<byte> block) => BinaryPrimitives.ReadUInt16LittleEndian(block[EntriesEndOffset..]);

    /// <summary>The i'th restart point — an entry offset, read out of the block's own tail.</summary>
    private static int RestartAt(ReadOnlySpan<byte> block, int index)
        => BinaryPrimitives.ReadUInt16LittleEndian(block[(block.Length - (2 * (index + 1)))..]);

    /// <summary>
    /// The index of the first entry at or above <paramref name="key"/>, or <see cref="EntryCount"/> when none is;
    /// <paramref name="exact"/> says whether it matches, and <paramref name="payloadOffset"/> where its payload starts.
    /// </summary>
    private static int Locate(ReadOnlySpan<byte> block, ReadOnlySpan<byte> key, out bool exact, out int payloadOffset)
    {
        exact = false;
        payloadOffset = 0;
        var count = EntryCount(block);
        // An empty block answers 0, which is also its EntryCount.
        if(count == 0) return 0;

        var payloadSize = PayloadSize(block);
        var index = StartOf(block, key, out var offset);

        var scratch = System.Buffers.ArrayPool<byte>.Shared.Rent(block.Length);
        try
        {
            // Starting from zero is correct because the restart entry decoded first stores no
            // shared bytes.
            var length = 0;
            for(; index < count; index++)
            {
                // payloadOffset tracks the last entry read; callers use it only when the match is
                // exact.
                offset = ReadEntry(block, offset, scratch, ref length, out payloadOffset, payloadSize);
                var comparison = scratch.AsSpan(0, length).SequenceCompareTo(key);
                if(comparison == 0) { exact = true; return index; }
                // Keys are ascending, so the first key above the one sought ends the scan.
                if(comparison > 0) return index;
            }
        }
        finally
        {
            System.Buffers.ArrayPool<byte>.Shared.Return(scratch);
        }

        // Every key sorts below the one sought.
        return count;
    }

    /// <summary>
    /// The key a restart point stores whole. Every restart point records zero shared bytes, so its key is read
    /// straight out of the block without decoding the entries before it.
    /// </summary>
    private static ReadOnlySpan<byte> RestartKey(ReadOnlySpan<byte> block, int restart)
    {
        var offset = RestartAt(block, restart);
        offset += ReadVarint(block[offset..], out _);                 // Shared: always 0 at a restart point.
        offset += ReadVarint(block[offset..], out var keyLength);
        // The key is a view into the block, not a copy.
        return block.Slice(offset, keyLength);
    }

    /// <summary>
    /// The key of the entry at <paramref name="index"/>, as its own array. The decode runs in a rented buffer, so
    /// the array returned is the only allocation.
    /// </summary>
    public static byte[] KeyAt(ReadOnlySpan<byte> block, int index)
    {
        var scratch = System.Buffers.ArrayPool<byte>.Shared.Rent(block.Length);
        try
        {
            var keyLength = ReadKeyInto(block, index, scratch, out _);
            return scratch.AsSpan(0, keyLength).ToArray();
        }
        finally
        {
            System.Buffers.ArrayPool<byte>.Shared.Return(scratch);
        }
    }

    /// <summary>
    /// A borrowed view of the entry's payload, into the page the block was fixed from. The counterpart of
    /// <see cref="KeyAt(ReadOnlySpan{byte}, int)"/>: a lookup that does not need the key gets no array for it.
    /// </summary>
    public static ReadOnlySpan<byte> PayloadAt(ReadOnlySpan<byte> block, int index)
    {
        var scratch = System.Buffers.ArrayPool<byte>.Shared.Rent(block.Length);
        try
        {
            ReadKeyInto(block, index, scratch, out var payloadOffset);
            return block.Slice(payloadOffset, PayloadSize(block));
        }
        finally
        {
            System.Buffers.ArrayPool<byte>.Shared.Return(scratch);
        }
    }

    /// <summary>
    /// The entry's key decoded into a caller-owned buffer, and its payload's offset into the block. Starts at the
    /// restart point at or below the entry, because decoding a prefix-compressed entry's bytes depends on the one
    /// before it: decoding from an arbitrary interior point produces garbage, not a slow answer.
    /// </summary>
    private static int ReadKeyInto(ReadOnlySpan<byte> block, int index, byte[] buffer, out int payloadOffset)
    {
        var count = EntryCount(block);
        // The unsigned compare rejects a negative index as well as one past the end.
        if((uint)index >= (uint)count)
            throw new ArgumentOutOfRangeException(nameof(index), index, $"the block holds {count} {(count == 1 ? "entry" : "entries")}");

        var payloadSize = PayloadSize(block);
        // Example: entry 37 decodes from restart 2, entry 32, through six entries.
        var restart = index / RestartInterval;
        var offset = RestartAt(block, restart);
        var keyLength = 0;

        for(var current = restart * RestartInterval; current <= index; current++)
        {
            offset = ReadEntry(block, offset, buffer, ref keyLength, out payloadOffset, payloadSize);
            if(current == index) return keyLength;
        }

        // The loop always returns once current reaches index; C# still requires the out parameter
        // assigned on this path.
        payloadOffset = 0;
        return keyLength;
    }

    /// <summary>
    /// Decodes one entry into <paramref name="buffer"/>, returning the offset just past it — which is where the
    /// next entry starts, because the payload's length is the block's rather than a per-entry one.
    /// </summary>
    private static int ReadEntry(ReadOnlySpan<byte> block, int offset, byte[] buffer, ref int length, out int payloadOffset, int payloadSize)
    {
        // An entry is: shared count, unshared count, unshared key bytes, then the payload.
        offset += ReadVarint(block[offset..], out var shared);
        offset += ReadVarint(block[offset..], out var unshared);

        // Shared bytes lead the reconstructed key, so a decode overwrites only the unshared tail — which is why an
        // entry that claims more shared bytes than the key before it had is corrupt.
        if(shared > length) throw new InvalidDataException($"a block entry claims {shared} shared bytes but only {length} precede it; the block is corrupt");
        // The first shared bytes of the buffer still hold the previous key, so only the tail is
        // copied in.
        block.Slice(offset, unshared).CopyTo(buffer.AsSpan(shared));
        length = shared + unshared;

        payloadOffset = offset + unshared;
        // Example: at offset 10, two one-byte varints and 5 unshared bytes put the payload at 17;
        // with a 9-byte payload the next entry starts at 26.
        return payloadOffset + payloadSize;
    }

    /// <summary>Writes a base-128 little-endian varint, returning the bytes written.</summary>
    internal static int WriteVarint(Span<byte> destination, int value)
    {
        var written = 0;
        // Low seven bits go first and the high bit marks a byte that is followed by another; 300
        // is written as 0xAC 0x02.
        while(value >= 0x80)
        {
            destination[written++] = (byte)(value | 0x80);
            value >>= 7;
        }
        destination[written++] = (byte)value;
        return written;
    }

    /// <summary>The number of bytes <see cref="WriteVarint"/> would write for the value — for the fit arithmetic.</summary>
    internal static int VarintSize(int value)
    {
        // 0x80 is 2^7 and 0x4000 is 2^14, the largest values one and two bytes can hold.
        if(value < 0x80) return 1;
        if(value < 0x4000) return 2;

        // Three bytes cover 21 bits, more than any length a block's 16-bit offsets can address.
        return 3;
    }

    /// <summary>Reads a base-128 little-endian varint, returning the bytes consumed.</summary>
    internal static int ReadVarint(ReadOnlySpan<byte> source, out int value)
    {
        value = 0;
        var shift = 0;
        var consumed = 0;
        byte current;
        do
        {
            // A varint that runs off the span's end throws IndexOutOfRangeException here rather
            // than InvalidDataException.
            current = source[consumed++];
            value |= (current & 0x7F) << shift;
            if((current & 0x80) == 0) return consumed;
            shift += 7;
        } while(shift <= 21);

        // A varint that runs past four bytes is not a varint the writer produced.
        throw new InvalidDataException("a block varint runs past four bytes; the block is corrupt");
    }

    /// <summary>Where the restart array begins, given the number of restart points.</summary>
    internal static int RestartArrayStart(int blockLength, int restartCount)
        => blockLength - (restartCount * 2);

    /// <summary>
    /// Each value is cast to ushort and so keeps only its low 16 bits.
    /// </summary>
    internal static void WriteHeader(Span<byte> block, int entryCount, int restartCount, int payloadSize, int entriesEnd)
    {
        BinaryPrimitives.WriteUInt16LittleEndian(block[EntryCountOffset..], (ushort)entryCount);
        BinaryPrimitives.WriteUInt16LittleEndian(block[RestartCountOffset..], (ushort)restartCount);
        BinaryPrimitives.WriteUInt16LittleEndian(block[PayloadSizeOffset..], (ushort)payloadSize);
        BinaryPrimitives.WriteUInt16LittleEndian(block[EntriesEndOffset..], (ushort)entriesEnd);
    }
}
