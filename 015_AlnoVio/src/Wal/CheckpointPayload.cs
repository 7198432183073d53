using System.Buffers.Binary;
using AlnoVio.Primitives;

namespace AlnoVio.Wal;

/// <summary>
/// Payload of <see cref="WalRecordType.CheckpointEnd"/>: where redo starts, what was in flight,
/// and the counters recovery seeds itself with.
/// </summary>
/// <remarks>
/// Little-endian: redo LSN 8, dirty page count 4, active count 4, next xid 8, last commit ticks
/// 8, then the active xids, 8 bytes each.
/// </remarks>
public static class CheckpointPayload
{
    private const int FixedSize = 32;

    /// <summary>A decoded checkpoint.</summary>
    public readonly record struct Parsed(Lsn RedoLsn, int DirtyPages, Xid[] Active, Xid NextXid, long LastCommitTicks);

    /// <summary>Payload bytes for a checkpoint with <paramref name="activeCount"/> transactions in flight.</summary>
    public static int SizeFor(int activeCount)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(activeCount);
        return FixedSize + activeCount * sizeof(ulong);
    }

    public static int Write(Span<byte> destination, Lsn redoLsn, int dirtyPages, Xid[] active,
        Xid nextXid, long lastCommitTicks)
    {
        ArgumentNullException.ThrowIfNull(active);
        int size = SizeFor(active.Length);
        BinaryPrimitives.WriteUInt64LittleEndian(destination, redoLsn.Value);
        BinaryPrimitives.WriteInt32LittleEndian(destination[8..], dirtyPages);
        BinaryPrimitives.WriteInt32LittleEndian(destination[12..], active.Length);
        BinaryPrimitives.WriteUInt64LittleEndian(destination[16..], nextXid.Value);
        BinaryPrimitives.WriteInt64LittleEndian(destination[24..], lastCommitTicks);
        for (int i = 0; i < active.Length; i++)
        {
            BinaryPrimitives.WriteUInt64LittleEndian(destination[(FixedSize + i * sizeof(ulong))..], active[i].Value);
        }
        return size;
    }

    public static Parsed Read(ReadOnlySpan<byte> payload)
    {
        int count = BinaryPrimitives.ReadInt32LittleEndian(payload[12..]);
        var active = new Xid[count];
        for (int i = 0; i < count; i++)
        {
            active[i] = new Xid(BinaryPrimitives.ReadUInt64LittleEndian(payload[(FixedSize + i * sizeof(ulong))..]));
        }
        return new Parsed(
            new Lsn(BinaryPrimitives.ReadUInt64LittleEndian(payload)),
            BinaryPrimitives.ReadInt32LittleEndian(payload[8..]),
            active,
            new Xid(BinaryPrimitives.ReadUInt64LittleEndian(payload[16..])),
            BinaryPrimitives.ReadInt64LittleEndian(payload[24..]));
    }
}
