using System.Buffers.Binary;
using AlnoVio.Paging;
using AlnoVio.Primitives;
using AlnoVio.Recovery;
using AlnoVio.Wal;

namespace AlnoVio.Transactions;

/// <remarks>
/// Payload for <see cref="WalRecordType.MapDirectorySet"/>: the entry being made and what it now points at.
/// </remarks>
public static class MapDirectorySetPayload
{
    /// <summary>
    /// The payload is 8 bytes: the slot as an int32 at offset 0 and the target as a uint32 at
    /// offset 4. Write and Read must agree on these offsets.
    /// </summary>
    public const int Size = sizeof(int) + sizeof(uint);

    public static int Write(Span<byte> destination, int slot, PageId target)
    {
        BinaryPrimitives.WriteInt32LittleEndian(destination, slot);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[4..], target.Value);
        return Size;
    }

    public static (int Slot, PageId Target) Read(ReadOnlySpan<byte> payload)
        => (BinaryPrimitives.ReadInt32LittleEndian(payload), new PageId(BinaryPrimitives.ReadUInt32LittleEndian(payload[4..])));
}

/// <summary>Rewrites one directory entry and stamps the page checksum.</summary>
public sealed class MapDirectorySetRedoHandler : IRedoHandler
{
    public WalRecordType Type => WalRecordType.MapDirectorySet;

    public void Apply(ReadOnlySpan<byte> payload, Span<byte> page)
    {
        var (slot, target) = MapDirectorySetPayload.Read(payload);
        // The slot is overwritten unconditionally, so replaying the same record again leaves the
        // same bytes.
        MapDirectoryPage.Set(page, slot, target);
        new SlottedPage(page).Header.UpdateChecksum();
    }
}
