using System.Buffers.Binary;
using AlnoVio.Primitives;

namespace AlnoVio.Wal;

/// <summary>
/// Payload of <see cref="WalRecordType.XactCommit"/> and <see cref="WalRecordType.XactAbort"/>:
/// the commit time (zero for an abort) and the subtransactions that end with it.
/// </summary>
/// <remarks>Little-endian: commit ticks 8, subtransaction count 4, then the xids, 8 bytes each.</remarks>
public static class XactCommitPayload
{
    private const int FixedSize = 12;

    public static int SizeFor(int subtransactionCount)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(subtransactionCount);
        return FixedSize + subtransactionCount * sizeof(ulong);
    }

    public static int Write(Span<byte> destination, long commitTicks, IReadOnlyList<Xid> subtransactions)
    {
        ArgumentNullException.ThrowIfNull(subtransactions);
        BinaryPrimitives.WriteInt64LittleEndian(destination, commitTicks);
        BinaryPrimitives.WriteInt32LittleEndian(destination[8..], subtransactions.Count);
        for (int i = 0; i < subtransactions.Count; i++)
        {
            BinaryPrimitives.WriteUInt64LittleEndian(destination[(FixedSize + i * sizeof(ulong))..], subtransactions[i].Value);
        }
        return SizeFor(subtransactions.Count);
    }

    public static long ReadCommitTicks(ReadOnlySpan<byte> payload) =>
        BinaryPrimitives.ReadInt64LittleEndian(payload);

    public static Xid[] ReadSubXids(ReadOnlySpan<byte> payload)
    {
        int count = BinaryPrimitives.ReadInt32LittleEndian(payload[8..]);
        var xids = new Xid[count];
        for (int i = 0; i < count; i++)
        {
            xids[i] = new Xid(BinaryPrimitives.ReadUInt64LittleEndian(payload[(FixedSize + i * sizeof(ulong))..]));
        }
        return xids;
    }
}
