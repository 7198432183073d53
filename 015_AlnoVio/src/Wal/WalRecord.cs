using System.Buffers.Binary;
using System.IO.Hashing;
using AlnoVio.Primitives;

namespace AlnoVio.Wal;

/// <summary>
/// The on disk form of a WAL record.
/// </summary>
/// <remarks>
/// <para>
/// The checksum is separate from the per page checksum AlnoVio already uses. This is the outer
/// one, over the record as it comes off the device, and it catches a torn or truncated write at
/// the tail without any interpretation of the payload.
/// </para>
/// </remarks>
public static class WalRecord
{
    /// <summary>Header size: total length, epoch, prev LSN, xid, type, flags, payload length, and page id.</summary>
    public const int HeaderSize = 32;

    /// <summary>The trailing checksum: a 64-bit xxHash3.</summary>
    public const int TrailerSize = 8;

    /// <summary>Per record overhead with no payload, which is the size of a COMMIT.</summary>
    public const int Overhead = HeaderSize + TrailerSize;

    /// <summary>
    /// The largest payload this format carries.
    /// </summary>
    public const int MaxPayloadLength = ushort.MaxValue;

    // Offsets within the 32 byte header.
    private const int TotalLengthOffset = 0;
    /// <summary>
    /// The fields are packed with no padding: length 4, epoch 4, prev LSN 8, xid 8, type 1, flags
    /// 1, payload length 2, page id 4. That ends exactly at 32.
    /// </summary>
    private const int SegmentEpochOffset = 4;
    private const int PrevLsnOffset = 8;
    private const int XidOffset = 16;
    private const int TypeOffset = 24;
    private const int FlagsOffset = 25;
    private const int PayloadLengthOffset = 26;
    private const int PageIdOffset = 28;

    /// <summary>Bytes the record occupies in the log, header, payload, and trailer.</summary>
    public static int SizeFor(int payloadLength)
    {
        // The payload may be 0 to 65535 bytes. SizeFor(0) is 40, a COMMIT, and SizeFor(65535) is
        // 65575.
        ArgumentOutOfRangeException.ThrowIfNegative(payloadLength);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(payloadLength, MaxPayloadLength);
        return Overhead + payloadLength;
    }

    /// <summary>
    /// Writes a record into <paramref name="destination"/> and returns the bytes used.
    /// </summary>
    /// <param name="lsn">Where this record will be positioned. It is checksummed, so the caller must know it before writing.</param>
    /// <param name="segmentEpoch">The stamp carried by the segment, which rejects a record carried over from an earlier use of the same file space.</param>
    /// <param name="type">What the record represents.</param>
    /// <param name="xid">The transaction the record belongs to. <see cref="Xid.None"/> for a record outside any transaction, such as a checkpoint.</param>
    /// <param name="pageId">The page the record applies to, where it applies to one.</param>
    /// <param name="prevLsnSameXid">
    /// The previous record this same transaction wrote, so a transaction's records are chained and
    /// can be walked backwards or checked for ordering without the whole log.
    /// </param>
    /// <param name="flags">What this record must be treated as, for redo.</param>
    /// <param name="payload">The body. May be empty, which is how a COMMIT is represented.</param>
    public static int Write(
        Span<byte> destination, Lsn lsn, uint segmentEpoch,
        WalRecordType type, Xid xid, PageId pageId, Lsn prevLsnSameXid, WalRecordFlags flags,
        ReadOnlySpan<byte> payload)
    {
        // TryRead reports a None type as UnknownType, so a record written with it could never be
        // read back.
        if (type == WalRecordType.None)
            throw new ArgumentException("a record must have a type; None marks uninitialised space", nameof(type));

        int size = SizeFor(payload.Length);
        // Destination may be larger than the record. Only the first size bytes are written.
        if (destination.Length < size)
            throw new ArgumentException($"destination holds {destination.Length} bytes but the record needs {size}", nameof(destination));

        var record = destination[..size];

        BinaryPrimitives.WriteUInt32LittleEndian(record[TotalLengthOffset..], (uint)size);
        BinaryPrimitives.WriteUInt32LittleEndian(record[SegmentEpochOffset..], segmentEpoch);
        BinaryPrimitives.WriteUInt64LittleEndian(record[PrevLsnOffset..], prevLsnSameXid.Value);
        BinaryPrimitives.WriteUInt64LittleEndian(record[XidOffset..], xid.Value);
        record[TypeOffset] = (byte)type;
        record[FlagsOffset] = (byte)flags;
        // SizeFor has already capped the length at ushort.MaxValue, so the cast keeps every value.
        BinaryPrimitives.WriteUInt16LittleEndian(record[PayloadLengthOffset..], (ushort)payload.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(record[PageIdOffset..], pageId.Value);

        payload.CopyTo(record[HeaderSize..]);

        // The checksum covers the LSN as well as the bytes: that is what detects a valid-looking
        // record found at the wrong offset. The seed is the LSN and is never stored.
        ulong checksum = XxHash3.HashToUInt64(record[..(HeaderSize + payload.Length)], (long)lsn.Value);
        BinaryPrimitives.WriteUInt64LittleEndian(record[(HeaderSize + payload.Length)..], checksum);

        return size;
    }

    /// <summary>Outcome of interpreting the bytes at a potential record offset.</summary>
    public enum ReadStatus
    {
        /// <summary>A complete, checksum-verified record.</summary>
        Valid,
        /// <summary>Not enough bytes remain to hold the record the header claims. The normal end of log.</summary>
        Truncated,
        /// <summary>The total length does not match the payload length or exceeds the largest record. The normal end of log in uninitialised space.</summary>
        MalformedLength,
        /// <summary>
        /// The record's segment epoch does not match the segment's. It was valid in an earlier use
        /// of this file space and is stale now.
        /// </summary>
        StaleEpoch,
        /// <summary>The record is complete but its checksum does not match. Real corruption, or bytes in the right place holding the wrong record.</summary>
        ChecksumMismatch,
        /// <summary>The type byte does not name a known record type.</summary>
        UnknownType,
    }

    /// <summary>
    /// Reads and verifies the record that begins at <paramref name="lsn"/>.
    /// </summary>
    /// <param name="source">Bytes beginning at the record. May run past its end.</param>
    /// <param name="lsn">The position <paramref name="source"/> starts at. Must be the value the writer assigned, or every record fails its checksum.</param>
    /// <param name="expectedEpoch">The current epoch of the segment holding the record.</param>
    /// <param name="parsed">Set only when the method returns <see cref="ReadStatus.Valid"/>.</param>
    public static ReadStatus TryRead(ReadOnlySpan<byte> source, Lsn lsn, uint expectedEpoch, out Parsed parsed)
    {
        // Parsed stays default on every path except Valid.
        parsed = default;

        if (source.Length < HeaderSize)
            return ReadStatus.Truncated;

        // Bytes that were never written read as a total length of zero, which cannot equal
        // Overhead, so they end as MalformedLength rather than Truncated.
        uint totalLength = BinaryPrimitives.ReadUInt32LittleEndian(source[TotalLengthOffset..]);
        ushort payloadLength = BinaryPrimitives.ReadUInt16LittleEndian(source[PayloadLengthOffset..]);

        // Validate the framing before trusting it, and before anything below reads length bytes.
        if (totalLength != Overhead + payloadLength || totalLength > HeaderSize + TrailerSize + MaxPayloadLength)
            return ReadStatus.MalformedLength;

        // ScanAsync always buffers a full maximal record when the segment has one to give.
        // Truncated here therefore means the bytes run out at the segment's end.
        if (source.Length < totalLength)
            return ReadStatus.Truncated;

        // The epoch is the cheap test and the common failure after a recycle, and it runs over
        // bytes the header read already had to cover. It precedes the checksum, which must be
        // computed over every payload byte.
        if (BinaryPrimitives.ReadUInt32LittleEndian(source[SegmentEpochOffset..]) != expectedEpoch)
            return ReadStatus.StaleEpoch;

        // Bytes past totalLength belong to the next record and are left out of every check below.
        var record = source[..(int)totalLength];

        ulong stored = BinaryPrimitives.ReadUInt64LittleEndian(record[((int)totalLength - TrailerSize)..]);

        ulong computed = XxHash3.HashToUInt64(record[..((int)totalLength - TrailerSize)], (long)lsn.Value);
        if (stored != computed)
            return ReadStatus.ChecksumMismatch;

        var type = (WalRecordType)record[TypeOffset];
        // The type byte is checked only after the checksum, so an unknown type here is a verified
        // byte, not damage.
        if (!Enum.IsDefined(type) || type == WalRecordType.None)
            return ReadStatus.UnknownType;

        // PayloadOffset is relative to the start of source. The caller adds its own offset to
        // locate the payload in its buffer.
        parsed = new Parsed(
            Lsn: lsn,
            TotalLength: (int)totalLength,
            Type: type,
            Flags: (WalRecordFlags)record[FlagsOffset],
            Xid: new Xid(BinaryPrimitives.ReadUInt64LittleEndian(record[XidOffset..])),
            PageId: new PageId(BinaryPrimitives.ReadUInt32LittleEndian(record[PageIdOffset..])),
            PrevLsnSameXid: new Lsn(BinaryPrimitives.ReadUInt64LittleEndian(record[PrevLsnOffset..])),
            PayloadOffset: HeaderSize,
            PayloadLength: payloadLength);

        return ReadStatus.Valid;
    }

    /// <summary>
    /// A record that has been read and verified. The payload is left in the source buffer rather
    /// than copied out, so the reader decides whether the bytes need to outlive the window they
    /// were read into.
    /// </summary>
    public readonly record struct Parsed(
        Lsn Lsn,
        int TotalLength,
        WalRecordType Type,
        WalRecordFlags Flags,
        Xid Xid,
        PageId PageId,
        Lsn PrevLsnSameXid,
        int PayloadOffset,
        int PayloadLength);
}
