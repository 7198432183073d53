using AlnoVio.Primitives;

namespace AlnoVio.Paging;

/// <summary>
/// The layout of the 64-byte header at the front of every page on disk.
///
/// <para>
/// This is a fixed byte layout, not an object graph: <see cref="PageHeader"/> is a small
/// <c>ref struct</c> that carries a <see cref="Span{T}"/> and reads and writes fields in
/// place. There is no "deserialise the header" step and no allocation here, so reading the
/// header off the front of 10,000 pages allocates nothing.
/// </para>
///
/// <para>
/// <b>Why reserve <c>prev_page</c> and <c>next_page</c> on every page type?</b> They belong to
/// the heap and the B+Tree, which sit in the layers above this one. Reserving the fields here,
/// in the common header, keeps the page format uniform: a slotted page does not have to know
/// which structure it is part of to be written out, split or verified.
/// </para>
///
/// <para>
/// <b>A checksum on its own cannot catch a misdirected write.</b> A checksum over a page that a
/// buggy write put somewhere else is still a valid checksum — the page is internally consistent
/// and just in the wrong place. The stored <see cref="PageId"/> is the defence: it records where
/// the page belongs, and <see cref="Validate"/> checks it against the id the page was read from,
/// so a page read at id 412 that identifies itself as page 411 is caught at read time rather
/// than being decoded into garbage.
/// </para>
/// </summary>
public readonly ref struct PageHeader
{
    /// <summary>Length in bytes of the header.</summary>
    public const int Size = 64;

    /// <summary>The format version this build reads and writes. Changing any header offset requires bumping this.</summary>
    public const byte CurrentFormatVersion = 4;

    // All multi-byte fields are little-endian. Little-endian is what every machine a database
    // realistically runs on uses natively, so the conversion is free and the bytes on disk can
    // be read directly rather than byte-swapped.
    private const int ChecksumOffset = 0;
    /// <summary>
    /// The checksum takes bytes 0..7 and is left out of its own hash. Every field from here to the
    /// end of the page is covered, including the reserved tail and the body.
    /// </summary>
    private const int PageLsnOffset = 8;
    private const int PageIdOffset = 16;
    private const int ObjectIdOffset = 20;
    private const int PageTypeOffset = 24;
    private const int FormatVersionOffset = 25;
    private const int FlagsOffset = 26;
    /// <summary>
    /// SlotCount, Lower, Upper, Special and FreeBytes are 16-bit, so every in-page offset, bound
    /// and length they hold is capped at 65535.
    /// </summary>
    private const int SlotCountOffset = 28;
    private const int LowerOffset = 30;
    private const int UpperOffset = 32;
    private const int SpecialOffset = 34;
    private const int FreeBytesOffset = 36;
    private const int PrevPageOffset = 40;
    private const int NextPageOffset = 44;
    /// <summary>
    /// PageVersion is eight bytes and ends at 56, where the reserved tail begins.
    /// </summary>
    private const int PageVersionOffset = 48;
    // Bytes 56..64 are reserved and must be zero. They are written as zero by
    // Initialise/SlottedPage.Initialise and are not checked on read, so a future field can be
    // placed there without breaking an open database.

    private readonly Span<byte> _page;

    /// <summary>Wraps a whole page of memory so its header can be read and written in place.</summary>
    /// <param name="page">The page, which must be at least <see cref="Size"/> bytes long.</param>
    /// <exception cref="ArgumentException">The span is shorter than a page header.</exception>
    public PageHeader(Span<byte> page)
    {
        // Every field sits at a fixed offset below 56. Checking the length once here means no
        // property access has to check it again.
        if (page.Length < Size)
        {
            throw new ArgumentException(
                $"a page must be at least {Size} bytes to hold a header, got {page.Length}", nameof(page));
        }

        _page = page;
    }

    /// <summary>The underlying page buffer.</summary>
    public Span<byte> Page => _page;

    /// <summary>The page body: everything after the <see cref="Size"/>-byte header.</summary>
    public Span<byte> Body => _page.Slice(Size);

    /// <summary>
    /// xxHash3 of everything after the checksum, seeded with <see cref="PageId"/>.
    ///
    /// <para>
    /// Folding the page id into the seed is deliberate: a page valid at one position fails its
    /// own checksum when it is found at another. Do not change the algorithm, the seed or the
    /// range it covers without bumping <see cref="CurrentFormatVersion"/>.
    /// </para>
    /// </summary>
    public ulong Checksum
    {
        get => System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(_page.Slice(ChecksumOffset));
        set => System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(_page.Slice(ChecksumOffset), value);
    }

    /// <summary>The WAL position of the record that last wrote this page.</summary>
    public Lsn PageLsn
    {
        get => new(System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(_page.Slice(PageLsnOffset)));
        set => System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(_page.Slice(PageLsnOffset), value.Value);
    }

    /// <summary>This page's own identity. Checked against the read position by <see cref="Validate"/>.</summary>
    public PageId PageId
    {
        get => new(System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(_page.Slice(PageIdOffset)));
        set => System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(_page.Slice(PageIdOffset), value.Value);
    }

    /// <summary>The object this page belongs to.</summary>
    public ObjectId ObjectId
    {
        get => new(System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(_page.Slice(ObjectIdOffset)));
        set => System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(_page.Slice(ObjectIdOffset), value.Value);
    }

    /// <summary>What kind of page this is, stored as one byte.</summary>
    public PageType PageType
    {
        get => (PageType)_page[PageTypeOffset];
        set => _page[PageTypeOffset] = (byte)value;
    }

    /// <summary>The on-disk format version. Compared with <see cref="CurrentFormatVersion"/> on read.</summary>
    public byte FormatVersion
    {
        get => _page[FormatVersionOffset];
        set => _page[FormatVersionOffset] = value;
    }

    /// <summary>The page's flag bits. See <see cref="PageFlags"/>.</summary>
    public PageFlags Flags
    {
        get => (PageFlags)System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(_page.Slice(FlagsOffset));
        set => System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(_page.Slice(FlagsOffset), (ushort)value);
    }

    /// <summary>Number of entries in the slot directory, including dead ones. See <see cref="SlottedPage"/>.</summary>
    public ushort SlotCount
    {
        get => System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(_page.Slice(SlotCountOffset));
        set => System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(_page.Slice(SlotCountOffset), value);
    }

    /// <summary>End of the slot directory: <see cref="Size"/> plus four bytes per slot.</summary>
    public ushort Lower
    {
        get => System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(_page.Slice(LowerOffset));
        set => System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(_page.Slice(LowerOffset), value);
    }

    /// <summary>Start of the tuple area, which grows down toward <see cref="Lower"/>.</summary>
    public ushort Upper
    {
        get => System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(_page.Slice(UpperOffset));
        set => System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(_page.Slice(UpperOffset), value);
    }

    /// <summary>
    /// Start of the special area — the region reserved at the end of a page for a computed index
    /// structure. <c>0</c> on pages with no special area.
    /// </summary>
    public ushort Special
    {
        get => System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(_page.Slice(SpecialOffset));
        set => System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(_page.Slice(SpecialOffset), value);
    }

    /// <summary>Cached free space, so an inserter can rule a page in or out without counting slots.</summary>
    public ushort FreeBytes
    {
        get => System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(_page.Slice(FreeBytesOffset));
        set => System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(_page.Slice(FreeBytesOffset), value);
    }

    /// <summary>The preceding page in this page's structure, or <see cref="PageId.Invalid"/>.</summary>
    public PageId PrevPage
    {
        get => new(System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(_page.Slice(PrevPageOffset)));
        set => System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(_page.Slice(PrevPageOffset), value.Value);
    }

    /// <summary>The following page in this page's structure, or <see cref="PageId.Invalid"/>.</summary>
    public PageId NextPage
    {
        get => new(System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(_page.Slice(NextPageOffset)));
        set => System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(_page.Slice(NextPageOffset), value.Value);
    }

    /// <summary>
    /// A per-page version stamp, bumped by writers that mutate the page in place so that a
    /// concurrent reader can tell whether the page changed under it. A fresh page reads 0.
    /// </summary>
    public ulong PageVersion
    {
        get => System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(_page.Slice(PageVersionOffset));
        set => System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(_page.Slice(PageVersionOffset), value);
    }

    /// <summary>
    /// Stamps a page's header for the start of its use and returns a header view over it.
    ///
    /// <para>
    /// Clears the full page first, because a page recycled off the free list or freshly
    /// allocated must not carry the previous occupant's slots, tuples or links.
    /// </para>
    /// </summary>
    public static PageHeader Initialise(Span<byte> page, PageId pageId, ObjectId objectId, PageType pageType)
    {
        // Clearing also zeroes the fields the initialiser below leaves alone: Checksum, PageLsn,
        // Flags, SlotCount, Special, PrevPage, NextPage, PageVersion and the reserved bytes.
        page.Clear();
        var header = new PageHeader(page)
        {
            PageId = pageId,
            ObjectId = objectId,
            PageType = pageType,
            FormatVersion = CurrentFormatVersion,
            Lower = Size,
            Upper = (ushort)page.Length,
            FreeBytes = (ushort)(page.Length - Size),
        };

        // The checksum is sealed last, after every field is set, so a freshly initialised page
        // passes Validate straight away.
        header.UpdateChecksum();
        return header;
    }

    /// <summary>Computes what <see cref="Checksum"/> should hold for this page as it currently stands.</summary>
    public ulong ComputeChecksum()
    {
        uint seed = PageId.Value;
        // The seed is the id stored in the page, not the id it was read from. A whole page found
        // at the wrong position therefore still hashes correctly, and only the PageId comparison
        // in Validate tells it apart.
        return System.IO.Hashing.XxHash3.HashToUInt64(_page.Slice(ChecksumOffset + 8), seed);
    }

    /// <summary>Recomputes and stores the checksum. Call after every modification, before writing the page.</summary>
    public void UpdateChecksum() => Checksum = ComputeChecksum();

    /// <summary>True when the stored checksum matches the page contents.</summary>
    public bool VerifyChecksum() => Checksum == ComputeChecksum();

    /// <summary>
    /// Checks that this page is a well-formed page of the structure that asked for it.
    /// </summary>
    /// <param name="expectedPageId">The page id the page was read from.</param>
    /// <param name="failureReason">Why validation failed, or <c>null</c> when it passed.</param>
    /// <returns><c>true</c> when the page may be handed to the caller.</returns>
    /// <remarks>
    /// This is the check that makes a page a page: that it has been written, that it is the
    /// version this build understands, that it identifies itself as where it was found, that its
    /// bytes are intact, and that its bounds are coherent enough that the slot directory cannot
    /// point outside it. None of these are recoverable by retrying, so callers surface them
    /// rather than retry.
    /// </remarks>
    public bool Validate(PageId expectedPageId, out string? failureReason)
    {
        // This is checked first so a never-written page gets its own reason rather than a version
        // or checksum mismatch.
        if (PageType == PageType.Unknown)
        {
            failureReason = $"page {expectedPageId.Value} is uninitialised (zeroed or never written)";
            return false;
        }

        // The version is checked before any other field is trusted, because a page in another
        // format may keep different fields at these offsets.
        if (FormatVersion != CurrentFormatVersion)
        {
            failureReason = $"page {expectedPageId.Value} has format version {FormatVersion}, " +
                            $"expected {CurrentFormatVersion}";
            return false;
        }

        // This runs before the checksum, because a misplaced page is internally consistent and
        // would pass the checksum.
        if (PageId != expectedPageId)
        {
            failureReason = $"page read at {expectedPageId.Value} identifies itself as {PageId.Value} " +
                            "(misdirected write)";
            return false;
        }

        if (!VerifyChecksum())
        {
            failureReason = $"page {expectedPageId.Value} failed its checksum " +
                            $"(stored 0x{Checksum:X16}, computed 0x{ComputeChecksum():X16})";
            return false;
        }

        // Bounds are trusted only once the checksum passes. They keep slot-directory reads and the
        // Lower..Upper gap inside the page.
        if (Lower < Size || Upper > _page.Length || Lower > Upper)
        {
            failureReason = $"page {expectedPageId.Value} has inconsistent bounds: " +
                            $"lower={Lower}, upper={Upper}, size={_page.Length}";
            return false;
        }

        failureReason = null;
        return true;
    }
}
