using System.Buffers.Binary;
using AlnoVio.Paging;
using AlnoVio.Primitives;

namespace AlnoVio.Transactions;

/// <summary>
/// The page of <see cref="PageType.SubTransaction"/> data: after the 64-byte
/// page header, a flat array indexed by transaction identifier, each entry
/// holding that identifier's parent or <see cref="Xid.Invalid"/> when it has none.
/// </summary>
public static class SubTransactionPage
{
    public const int BytesPerXid = sizeof(ulong);

    /// <summary>
    /// An 8192-byte page holds 1016 entries. Identifier 5000 is on page 4 at byte offset 64 + 936*8
    /// = 7552.
    /// </summary>
    public static long XidsPerPage(int pageSize) => (pageSize - 64) / BytesPerXid;

    public static long PageIndexOf(ulong xid, int pageSize) => (long)(xid / (ulong)XidsPerPage(pageSize));

    public static Xid Get(ReadOnlySpan<byte> page, ulong xid)
        => new(BinaryPrimitives.ReadUInt64LittleEndian(page[OffsetOf(page.Length, xid)..]));

    public static void Set(Span<byte> page, ulong xid, Xid parent)
        => BinaryPrimitives.WriteUInt64LittleEndian(page[OffsetOf(page.Length, xid)..], parent.Value);

    /// <summary>
    /// The page size is taken from the span length, so the span must cover the whole page.
    /// </summary>
    private static int OffsetOf(int pageSize, ulong xid)
        => 64 + (int)(xid % (ulong)XidsPerPage(pageSize) * BytesPerXid);
}
