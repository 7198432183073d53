using System.Buffers.Binary;
using System.IO.Hashing;

namespace AlnoVio.Wal;

/// <summary>
/// The first page of every log segment: what it is, which database wrote it, its number, its
/// epoch and its size. Records begin right after it.
/// </summary>
/// <remarks>
/// Layout, little-endian: magic 8, format version 4, epoch 4, segment number 8, segment size 8,
/// database id 16, then a 64-bit xxHash3 of the 48 bytes before it. The rest of the page is zero.
/// </remarks>
public static class WalSegmentHeader
{
    /// <summary>Bytes reserved for the header; the first record sits at this offset.</summary>
    public const int HeaderSize = 4096;

    private const ulong Magic = 0x474553_4C4157_4E41; // "ANWALSEG" read little-endian
    private const uint FormatVersion = 1;

    private const int MagicOffset = 0;
    private const int VersionOffset = 8;
    private const int EpochOffset = 12;
    private const int NumberOffset = 16;
    private const int SizeOffset = 24;
    private const int DatabaseIdOffset = 32;
    private const int ChecksumOffset = 48;

    /// <summary>The header fields a reader needs.</summary>
    public readonly record struct Parsed(long SegmentNumber, Guid DatabaseId, uint Epoch, long SegmentSize);

    /// <summary>Writes a header into the first <see cref="HeaderSize"/> bytes of <paramref name="destination"/>.</summary>
    public static void Write(Span<byte> destination, long segmentNumber, Guid databaseId, uint epoch, long segmentSize)
    {
        var header = destination[..HeaderSize];
        header.Clear();
        BinaryPrimitives.WriteUInt64LittleEndian(header[MagicOffset..], Magic);
        BinaryPrimitives.WriteUInt32LittleEndian(header[VersionOffset..], FormatVersion);
        BinaryPrimitives.WriteUInt32LittleEndian(header[EpochOffset..], epoch);
        BinaryPrimitives.WriteInt64LittleEndian(header[NumberOffset..], segmentNumber);
        BinaryPrimitives.WriteInt64LittleEndian(header[SizeOffset..], segmentSize);
        databaseId.TryWriteBytes(header.Slice(DatabaseIdOffset, 16));
        BinaryPrimitives.WriteUInt64LittleEndian(header[ChecksumOffset..],
            XxHash3.HashToUInt64(header[..ChecksumOffset]));
    }

    /// <summary>
    /// Reads and checks a header against the segment number and database it should belong to.
    /// </summary>
    /// <param name="reason">Why the header was refused; empty on success.</param>
    public static bool TryRead(ReadOnlySpan<byte> source, long segmentNumber, Guid databaseId,
        out Parsed header, out string reason)
    {
        header = default;
        if (source.Length < ChecksumOffset + sizeof(ulong))
        {
            reason = $"header is {source.Length} bytes, shorter than a segment header";
            return false;
        }
        if (BinaryPrimitives.ReadUInt64LittleEndian(source[MagicOffset..]) != Magic)
        {
            reason = "not a AlnoVio log segment (bad magic)";
            return false;
        }
        if (BinaryPrimitives.ReadUInt64LittleEndian(source[ChecksumOffset..]) != XxHash3.HashToUInt64(source[..ChecksumOffset]))
        {
            reason = "segment header checksum mismatch";
            return false;
        }
        uint version = BinaryPrimitives.ReadUInt32LittleEndian(source[VersionOffset..]);
        if (version != FormatVersion)
        {
            reason = $"segment format version {version} is not supported";
            return false;
        }
        long number = BinaryPrimitives.ReadInt64LittleEndian(source[NumberOffset..]);
        if (number != segmentNumber)
        {
            reason = $"header names segment {number}, expected {segmentNumber}";
            return false;
        }
        var owner = new Guid(source.Slice(DatabaseIdOffset, 16));
        if (owner != databaseId)
        {
            reason = $"segment belongs to database {owner}, not {databaseId}";
            return false;
        }
        long size = BinaryPrimitives.ReadInt64LittleEndian(source[SizeOffset..]);
        if (size < HeaderSize + WalRecord.Overhead)
        {
            reason = $"segment size {size} is too short to hold a record";
            return false;
        }
        header = new Parsed(number, owner,
            BinaryPrimitives.ReadUInt32LittleEndian(source[EpochOffset..]), size);
        reason = string.Empty;
        return true;
    }
}
