using AlnoVio.Primitives;
using System.Buffers.Binary;

namespace AlnoVio.Transactions;

/// <summary>
/// One commit-timestamp page: 16 bytes per xid - the
/// 64-bit engine commit timestamp followed by the commit record's 64-bit
/// LSN. Same 64-byte page envelope; pure byte functions like
/// the commit-log page.
/// </summary>
public static class CommitTimestampPage
{
    /// <summary>Bytes per xid (8 timestamp + 8 commit LSN).</summary>
    public const int BytesPerXid = 16;

    /// <summary>Xids one timestamp page holds.</summary>
    public static long XidsPerPage(int pageSize)
        => (pageSize - 64) / BytesPerXid;

    /// <summary>The page index holding this xid's timestamp.</summary>
    public static long PageIndexOf(ulong xid, int pageSize)
        => (long)(xid / (ulong)XidsPerPage(pageSize));

    /// <summary>The xid's (timestamp, lsn) from a fixed commit
    /// timestamp page; entries never written hold 0.</summary>
    public static (long Ticks, Lsn CommitLsn) Get(ReadOnlySpan<byte> page, ulong xid)
    {
        var offset = OffsetOf(page.Length, xid);
        // Ticks are signed and the LSN unsigned, each 8 bytes, little-endian. A never-written slot
        // on an initialised page reads (0, 0).
        return (BinaryPrimitives.ReadInt64LittleEndian(page.Slice(offset)),
            new Lsn(BinaryPrimitives.ReadUInt64LittleEndian(page.Slice(offset + sizeof(long)))));
    }

    /// <summary>Records the xid's timestamp and commit LSN (redo applies
    /// through <see cref="CommitTimestampSetPayload"/>); 0/Invalid is "none".</summary>
    public static void Set(Span<byte> page, ulong xid, long ticks, Lsn commitLsn)
    {
        var offset = OffsetOf(page.Length, xid);
        BinaryPrimitives.WriteInt64LittleEndian(page.Slice(offset), ticks);
        BinaryPrimitives.WriteUInt64LittleEndian(page.Slice(offset + sizeof(long)), commitLsn.Value);
    }

    /// <summary>
    /// For example, 8192-byte pages hold 8128 / 16 = 508 xids; xid 1020 is slot 4, at byte 64 + 64
    /// = 128. The span must be the whole page.
    /// </summary>
    private static int OffsetOf(int pageSize, ulong xid)
        => 64 + (int)(xid % (ulong)XidsPerPage(pageSize)) * BytesPerXid;
}
