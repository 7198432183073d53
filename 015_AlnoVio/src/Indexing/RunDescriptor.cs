using System.Buffers.Binary;
using AlnoVio.Heap;
using AlnoVio.Primitives;

namespace AlnoVio.Indexing;

/// <summary>
/// One run of consecutive pages: the first page and how many pages the run covers.
/// </summary>
public readonly record struct Extent(PageId First, int Count)
{
    /// <summary>The encoded size of one run, in bytes.</summary>
    public const int Size = 8;

    /// <summary>Encodes this run into <paramref name="destination"/>.</summary>
    public void Write(Span<byte> destination)
    {
        // Each extent takes eight bytes: the first page at offset 0 and the page count at offset
        // 4, both little-endian.
        BinaryPrimitives.WriteUInt32LittleEndian(destination, First.Value);
        BinaryPrimitives.WriteInt32LittleEndian(destination[4..], Count);
    }

    /// <summary>Reads a run back from <paramref name="source"/>.</summary>
    public static Extent Read(ReadOnlySpan<byte> source)
        => new(new PageId(BinaryPrimitives.ReadUInt32LittleEndian(source)),
               BinaryPrimitives.ReadInt32LittleEndian(source[4..]));

    /// <summary>Every page the run covers, in ascending order.</summary>
    public IEnumerable<PageId> Pages
    {
        get
        {
            for (var i = 0; i < Count; i++)
                yield return new PageId(unchecked(First.Value + (uint)i));
        }
    }
}

/// <summary>Helpers between the two representations, so nothing outside the index relearns it.</summary>
public static class Extents
{
    /// <summary>
    /// Compresses an ascending page list into maximal runs, in order.
    /// </summary>
    /// <remarks>
    /// Ascending order is trusted rather than checked: collapsing an unsorted list still yields
    /// runs, but they only describe the list faithfully when it is sorted.
    /// </remarks>
    public static IReadOnlyList<Extent> Of(IReadOnlyList<PageId> pages)
    {
        ArgumentNullException.ThrowIfNull(pages);

        var runs = new List<Extent>();
        var i = 0;
        while (i < pages.Count)
        {
            var length = 1;
            // A page extends the run only when it is exactly length past the run's first page. For
            // example, [5, 6, 7, 10] gives (5, 3) and (10, 1); a repeated page starts a new run,
            // and an empty list gives no runs.
            while (i + length < pages.Count
                   && pages[i + length].Value == unchecked(pages[i].Value + (uint)length))
                length++;

            runs.Add(new Extent(pages[i], length));
            i += length;
        }

        return runs;
    }

    /// <summary>Expands runs back into the ascending page list that produced them.</summary>
    public static List<PageId> Expand(IReadOnlyList<Extent> extents)
    {
        ArgumentNullException.ThrowIfNull(extents);
        var pages = new List<PageId>();
        foreach (var extent in extents) pages.AddRange(extent.Pages);
        return pages;
    }
}

/// <summary>
/// Everything needed to reopen one sorted run: where its pages live, which key range it
/// covers, and the generation number that decides which value wins for a given key.
/// </summary>
public sealed record LsmRunDescriptor(
    long Sequence,
    int Level,
    int EntryCount,
    long SizeInBytes,
    // The data pages, compressed into runs of consecutive pages; the page order is
    // reconstructed by walking each run in turn.
    IReadOnlyList<Extent> DataExtents,
    // The index pages, same representation as DataExtents.
    IReadOnlyList<Extent> IndexExtents,
    // The serialised Bloom filter, as a heap reference.
    BlobRef Filter,
    int FilterHashCount,
    byte[] FirstKey,
    byte[] LastKey)
{
    /// <summary>
    /// The page lists are expanded on first access and then reused.
    /// </summary>
    private IReadOnlyList<PageId>? _dataPages;
    private IReadOnlyList<PageId>? _indexPages;

    // A copy starts with empty page caches, because a with-expression may replace either extent list.
    private LsmRunDescriptor(LsmRunDescriptor original)
    {
        Sequence = original.Sequence;
        Level = original.Level;
        EntryCount = original.EntryCount;
        SizeInBytes = original.SizeInBytes;
        DataExtents = original.DataExtents;
        IndexExtents = original.IndexExtents;
        Filter = original.Filter;
        FilterHashCount = original.FilterHashCount;
        FirstKey = original.FirstKey;
        LastKey = original.LastKey;
    }

    /// <summary>The data pages in entry order.</summary>
    public IReadOnlyList<PageId> DataPages => _dataPages ??= Extents.Expand(DataExtents);

    /// <summary>The index pages in entry order.</summary>
    public IReadOnlyList<PageId> IndexPages => _indexPages ??= Extents.Expand(IndexExtents);

    /// <summary>Every page the run owns.</summary>
    public IEnumerable<PageId> Pages => DataPages.Concat(IndexPages);

    // sequence 8, level 4, entry count 4, size 8, extent counts 2+2, filter ref 24, hash count 4,
    // key lengths 2+2, then the runs and both keys
    private const int FixedSize = 8 + 4 + 4 + 8 + 2 + 2 + 24 + 4 + 2 + 2;

    /// <summary>Bytes this descriptor occupies when encoded, so callers can size their budget.</summary>
    public int EncodedSize => FixedSize + (DataExtents.Count + IndexExtents.Count) * Extent.Size + FirstKey.Length + LastKey.Length;

    /// <summary>Encodes this descriptor into <paramref name="destination"/> and returns the bytes written.</summary>
    public int Write(Span<byte> destination)
    {
        // Sequence at offset 0 and level at offset 8 let SequenceOf and LevelOf read one field
        // without decoding the rest.
        BinaryPrimitives.WriteInt64LittleEndian(destination, Sequence);
        BinaryPrimitives.WriteInt32LittleEndian(destination[8..], Level);
        BinaryPrimitives.WriteInt32LittleEndian(destination[12..], EntryCount);
        BinaryPrimitives.WriteInt64LittleEndian(destination[16..], SizeInBytes);
        // Extent counts and key lengths are stored in 16 bits, so each must stay at or below 65535
        // to read back as written.
        BinaryPrimitives.WriteUInt16LittleEndian(destination[24..], (ushort)DataExtents.Count);
        BinaryPrimitives.WriteUInt16LittleEndian(destination[26..], (ushort)IndexExtents.Count);
        // The filter reference fills bytes 28 to 51, and the hash count follows at 52.
        Filter.Write(destination[28..]);
        BinaryPrimitives.WriteInt32LittleEndian(destination[52..], FilterHashCount);
        BinaryPrimitives.WriteUInt16LittleEndian(destination[56..], (ushort)FirstKey.Length);
        BinaryPrimitives.WriteUInt16LittleEndian(destination[58..], (ushort)LastKey.Length);

        // Data extents come first, then index extents, back to back with no separator; Read splits
        // them using the two counts.
        var offset = 60;
        foreach (var extent in DataExtents.Concat(IndexExtents))
        {
            extent.Write(destination[offset..]);
            offset += Extent.Size;
        }
        // Keys follow the extents, first key then last key, delimited only by the lengths in the
        // header.
        FirstKey.CopyTo(destination[offset..]);
        offset += FirstKey.Length;
        LastKey.CopyTo(destination[offset..]);
        offset += LastKey.Length;
        // This equals EncodedSize, and destination must be at least that long.
        return offset;
    }

    /// <summary>Reads a descriptor previously written by <see cref="Write"/>.</summary>
    public static LsmRunDescriptor Read(ReadOnlySpan<byte> source)
    {
        // The counts and key lengths are read first because they locate the variable part. The
        // fixed fields are read while constructing the descriptor.
        var dataExtentCount = BinaryPrimitives.ReadUInt16LittleEndian(source[24..]);
        var indexExtentCount = BinaryPrimitives.ReadUInt16LittleEndian(source[26..]);
        var filter = BlobRef.Read(source[28..]);
        var hashCount = BinaryPrimitives.ReadInt32LittleEndian(source[52..]);
        var firstKeyLength = BinaryPrimitives.ReadUInt16LittleEndian(source[56..]);
        var lastKeyLength = BinaryPrimitives.ReadUInt16LittleEndian(source[58..]);

        var offset = 60;
        var dataExtents = new Extent[dataExtentCount];
        var indexExtents = new Extent[indexExtentCount];
        // This must match the order in Write: all data extents, then all index extents.
        for (var i = 0; i < dataExtentCount; i++) { dataExtents[i] = Extent.Read(source[offset..]); offset += Extent.Size; }
        for (var i = 0; i < indexExtentCount; i++) { indexExtents[i] = Extent.Read(source[offset..]); offset += Extent.Size; }

        // ToArray copies the bytes, so the descriptor does not keep the source buffer.
        var firstKey = source.Slice(offset, firstKeyLength).ToArray();
        var lastKey = source.Slice(offset + firstKeyLength, lastKeyLength).ToArray();

        return new LsmRunDescriptor(
            BinaryPrimitives.ReadInt64LittleEndian(source),
            BinaryPrimitives.ReadInt32LittleEndian(source[8..]),
            BinaryPrimitives.ReadInt32LittleEndian(source[12..]),
            BinaryPrimitives.ReadInt64LittleEndian(source[16..]),
            dataExtents,
            indexExtents,
            filter,
            hashCount,
            firstKey,
            lastKey);
    }

    /// <summary>Reads just the sequence number, which orders runs within a level.</summary>
    public static long SequenceOf(ReadOnlySpan<byte> source) => BinaryPrimitives.ReadInt64LittleEndian(source);

    /// <summary>Reads just the level, which decides where the run sits in the tree.</summary>
    public static int LevelOf(ReadOnlySpan<byte> source) => BinaryPrimitives.ReadInt32LittleEndian(source[8..]);
}
