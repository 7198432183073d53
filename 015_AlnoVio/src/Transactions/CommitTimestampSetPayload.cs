using AlnoVio.Primitives;
using System.Buffers.Binary;

namespace AlnoVio.Transactions;

/// <summary>
/// Payload for <see cref="AlnoVio.Wal.WalRecordType.CommitTimestampSet"/>: an xid,
/// its commit timestamp and its commit LSN. Idempotent redo: replay converges to the
/// logged (timestamp, lsn).
/// </summary>
public static class CommitTimestampSetPayload
{
    /// <summary>Payload byte count: the xid (8, little-endian), the commit
    /// timestamp (8, <c>long</c>), and the commit record's LSN (8).</summary>
    public const int Size = sizeof(ulong) + sizeof(long) + sizeof(UInt64);

    /// <summary>Serialises a payload into
    /// the caller's buffer (destination must hold <see cref="Size"/> = 24 bytes).</summary>
    /// <returns>The byte count written (<see cref="Size"/>).</returns>
    public static int Write(Span<byte> destination, Xid xid, long ticks, Lsn commitLsn)
    {
        // Layout: xid at offset 0, ticks at 8, commit LSN at 16, 24 bytes in all; a shorter
        // destination throws.
        BinaryPrimitives.WriteUInt64LittleEndian(destination, xid.Value);
        BinaryPrimitives.WriteInt64LittleEndian(destination.Slice(sizeof(ulong)), ticks);
        BinaryPrimitives.WriteUInt64LittleEndian(
            destination.Slice(sizeof(ulong) + sizeof(long)), commitLsn.Value);
        return Size;
    }

    /// <summary>Decodes a payload into
    /// the <c>(xid, ticks, commitLsn)</c> triple it names.</summary>
    public static (Xid Xid, long Ticks, Lsn CommitLsn) Read(ReadOnlySpan<byte> payload)
        => (new Xid(BinaryPrimitives.ReadUInt64LittleEndian(payload)),
            BinaryPrimitives.ReadInt64LittleEndian(payload.Slice(sizeof(ulong))),
            new Lsn(BinaryPrimitives.ReadUInt64LittleEndian(payload.Slice(sizeof(ulong) + sizeof(long)))));
}
