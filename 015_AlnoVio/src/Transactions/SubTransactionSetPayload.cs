/*
 * Encodes one sub-transaction's parent as a 16-byte write-ahead log payload, and replays that
 * record by writing the parent into the identifier's entry on its page and then restamping the
 * page checksum.
 */
using System.Buffers.Binary;
using AlnoVio.Paging;
using AlnoVio.Primitives;
using AlnoVio.Recovery;
using AlnoVio.Wal;

namespace AlnoVio.Transactions;

/// <remarks>
/// Payload of <see cref="WalRecordType.SubTransactionSet"/> — identifier, then who it belongs to.
/// </remarks>
public static class SubTransactionSetPayload
{
    /// <summary>
    /// The identifier sits at offset 0 and the parent at offset 8, both as little-endian 64-bit
    /// values.
    /// </summary>
    public const int Size = 2 * sizeof(ulong);

    public static int Write(Span<byte> destination, Xid subXid, Xid parent)
    {
        BinaryPrimitives.WriteUInt64LittleEndian(destination, subXid.Value);
        BinaryPrimitives.WriteUInt64LittleEndian(destination[8..], parent.Value);
        return Size;
    }

    public static (Xid SubXid, Xid Parent) Read(ReadOnlySpan<byte> payload)
        => (new Xid(BinaryPrimitives.ReadUInt64LittleEndian(payload)),
            new Xid(BinaryPrimitives.ReadUInt64LittleEndian(payload[8..])));
}

/// <summary>Writes one entry and stamps the page checksum.</summary>
public sealed class SubTransactionSetRedoHandler : IRedoHandler
{
    public WalRecordType Type => WalRecordType.SubTransactionSet;

    public void Apply(ReadOnlySpan<byte> payload, Span<byte> page)
    {
        var (subXid, parent) = SubTransactionSetPayload.Read(payload);
        // The slot is the identifier modulo the entries per page, so the page given must be the
        // one holding it. With 8192-byte pages there are (8192-64)/8 = 1016 entries, and
        // identifier 1020 lands at byte 64+4*8 = 96.
        SubTransactionPage.Set(page, subXid.Value, parent);
        // The checksum is stamped after the write so that it covers the new entry.
        new SlottedPage(page).Header.UpdateChecksum();
    }
}
