using AlnoVio.Primitives;
using System.Buffers.Binary;

namespace AlnoVio.Transactions;

/// <summary>
/// Payload for <see cref="AlnoVio.Wal.WalRecordType.CommitLogSet"/>: which xid,
/// which status.
/// </summary>
/// <remarks>
/// Eight bytes little-endian xid followed by one status byte.
/// </remarks>
public static class CommitLogSetPayload
{
    /// <summary>Payload byte count: the xid (8, little-endian) plus the status byte.</summary>
    public const int Size = 9;

    /// <summary>Serialises a status update into the
    /// caller's buffer (destination must hold <see cref="Size"/> = 9 bytes).</summary>
    /// <returns>The byte count written (<see cref="Size"/>).</returns>
    public static int Write(Span<byte> destination, Xid xid, XactStatus status)
    {
        // The destination must be at least 9 bytes; a shorter span throws.
        BinaryPrimitives.WriteUInt64LittleEndian(destination, xid.Value);
        // The status is a single byte at offset 8, right after the xid.
        destination[8] = (byte)status;
        return Size;
    }

    /// <summary>Decodes a payload into the xid
    /// and new status it names.</summary>
    public static (Xid Xid, XactStatus Status) Read(ReadOnlySpan<byte> payload)
        => (new Xid(BinaryPrimitives.ReadUInt64LittleEndian(payload)), (XactStatus)payload[8]);
}
