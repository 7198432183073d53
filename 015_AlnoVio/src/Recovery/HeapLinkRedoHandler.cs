using System.Buffers.Binary;
using AlnoVio.Paging;
using AlnoVio.Primitives;
using AlnoVio.Wal;

namespace AlnoVio.Recovery;

/// <summary>
/// Encodes and decodes the <see cref="WalRecordType.HeapLink"/> payload.
/// </summary>
/// <remarks>
/// Both neighbours are logged: the previous page and the next one.
/// </remarks>
public static class HeapLinkPayload
{
    /// <summary>The two page ids the record carries.</summary>
    public const int Size = 8;

    /// <summary>Writes the payload into <paramref name="destination"/>.</summary>
    public static int Write(Span<byte> destination, PageId previous, PageId next)
    {
        // The previous id goes at offset 0 and the next at offset 4, four little-endian bytes
        // each.
        BinaryPrimitives.WriteUInt32LittleEndian(destination, previous.Value);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[4..], next.Value);
        return Size;
    }

    /// <summary>Reads a payload back.</summary>
    public static (PageId Previous, PageId Next) Read(ReadOnlySpan<byte> payload) =>
        (new PageId(BinaryPrimitives.ReadUInt32LittleEndian(payload)),
         new PageId(BinaryPrimitives.ReadUInt32LittleEndian(payload[4..])));
}

/// <summary>
/// Redoes a <see cref="WalRecordType.HeapLink"/> record.
/// </summary>
public sealed class HeapLinkRedoHandler : IRedoHandler
{
    /// <inheritdoc/>
    public WalRecordType Type => WalRecordType.HeapLink;

    /// <inheritdoc/>
    public void Apply(ReadOnlySpan<byte> payload, Span<byte> page)
    {
        // Only the successor is applied to this page.
        var (_, next) = HeapLinkPayload.Read(payload);
        // The initializer sets NextPage before UpdateChecksum runs, so the restamped checksum
        // covers the new link.
        new PageHeader(page) { NextPage = next }.UpdateChecksum();
    }
}
