using System.Buffers.Binary;
using AlnoVio.Primitives;

namespace AlnoVio.Indexing;

/// <summary>
/// The index's own copy of the transaction data a visibility decision needs.
/// </summary>
public readonly record struct PathIndexEntry(Xid Xmin, bool IsTombstone)
{
    /// <summary>
    /// Eight bytes of little-endian Xmin, then one flag byte; Read takes any nonzero flag as a
    /// tombstone.
    /// </summary>
    public const int Size = 9;

    public void Write(Span<byte> destination)
    {
        BinaryPrimitives.WriteUInt64LittleEndian(destination, Xmin.Value);
        destination[8] = IsTombstone ? (byte)1 : (byte)0;
    }

    public static PathIndexEntry Read(ReadOnlySpan<byte> source) =>
        new(new Xid(BinaryPrimitives.ReadUInt64LittleEndian(source)), source[8] != 0);
}
