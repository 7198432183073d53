using System.Buffers.Binary;
using AlnoVio.Primitives;

namespace AlnoVio.Transactions;

/// <summary>
/// Layout of a map directory page: after the 64-byte page header, one
/// little-endian page identifier per slot.
/// </summary>
public static class MapDirectoryPage
{
    public const int SlotSize = sizeof(uint);

    /// <summary>
    /// A 4096-byte page gives (4096-64)/4 = 1008 slots. Any bytes left over by the division are
    /// unused.
    /// </summary>
    public static int SlotsPerPage(int pageSize) => (pageSize - 64) / SlotSize;

    public static PageId Get(ReadOnlySpan<byte> page, int slot)
        => new(BinaryPrimitives.ReadUInt32LittleEndian(page[(64 + slot * SlotSize)..]));

    public static void Set(Span<byte> page, int slot, PageId target)
        => BinaryPrimitives.WriteUInt32LittleEndian(page[(64 + slot * SlotSize)..], target.Value);
}
