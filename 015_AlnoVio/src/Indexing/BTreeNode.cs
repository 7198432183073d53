using System;
using System.Buffers.Binary;
using AlnoVio.Paging;
using AlnoVio.Primitives;

namespace AlnoVio.Indexing;

/// <summary>
/// A B+Tree node over a raw page — the same wrap-a-byte-range pattern as
/// <see cref="SlottedPage"/>, but with an ordered, search-friendly entry layout instead of
/// an append-only heap. One type serves both inner and leaf nodes, distinguished by
/// <see cref="Level"/>.
/// </summary>
/// <remarks>
/// <para>
/// <b>Layout after the 64-byte page header</b>: the slot array grows up and the entry
/// data grows down until they would meet.
/// </para>
/// <code>
/// [slots]     10 bytes each, packed from byte 64 up to Lower — ordered by key ascending.
///                 each slot: offset:u16, keyLength:u16, valueLength:u16,
///                            normalised:u32 — key then value bytes at offset
///             A slot's position IS its tree index; shifting a slot on insert /
///             remove is the set-this-keys-position operation
///             (<see cref="TryInsertAt"/> / <see cref="RemoveAt"/>)
/// [free]      between Lower and Upper (page header)
/// [entries]   packed down from Upper: key bytes followed by value bytes
/// [trailer]   12 bytes at the end of the page:
///                 level (0 = leaf)        : u16
///                 rightmostChild          : PageId — inner nodes only
///                 rightSibling            : PageId — leaves only; links
///                                            the leaf level into a scannable chain
/// </code>
/// <para>
/// <b>The 4-byte normalised key.</b> Each slot carries the first four key bytes (zero-
/// padded right) as a big-endian u32. Comparing those u32s as unsigned integers gives
/// exactly the unsigned byte-wise order <see cref="PropertyIndex"/> documents — so the
/// overwhelming majority of binary-searches resolve on the slot alone, before touching
/// full keys in the entry area. It is *derived* data:
/// <see cref="Validate"/> recomputes it from the keys, so it never risks drifting.
/// </para>
/// <para>
/// <b>Node capacity</b> needs no fixed branching factor — the slotted page is
/// variable-width, so the fan-out is however many keys fit. <see cref="HasRoomFor"/> is
/// the capacity test: a node is full once an insert no longer fits (a node can be full by
/// bytes while not at any count limit).
/// </para>
/// </remarks>
public readonly ref struct BTreeNode
{
    /// <summary>
    /// The node owns no memory. Every read and write goes straight to this page, so spans returned
    /// by KeyAt/ValueAt alias it.
    /// </summary>
    private readonly Span<byte> _page;

    /// <summary>The fixed slot entry size, in bytes.</summary>
    public const int SlotSize = 10;

    /// <summary>The trailer occupying the last <see cref="TrailerSize"/> bytes of the page.</summary>
    public const int TrailerSize = 12;

    /// <summary>
    /// Trailer bytes 2–3, between level and rightmostChild, are neither read nor written here.
    /// </summary>
    private const int LevelOffset = 0;        // u16, relative to the trailer start
    private const int RightmostChildOffset = 4; // u32 PageId, relative to the trailer start
    private const int RightSiblingOffset = 8;   // u32 PageId, relative to the trailer start

    /// <summary>Wraps an existing initialised page.</summary>
    /// <exception cref="ArgumentException">The page is too small to hold a node.</exception>
    public BTreeNode(Span<byte> page)
    {
        // This is the smallest page that holds the header, the trailer and a single slot.
        if (page.Length < PageHeader.Size + TrailerSize + SlotSize)
        {
            throw new ArgumentException(
                $"page is too small to hold a B+Tree node: {page.Length}", nameof(page));
        }

        _page = page;
    }

    /// <summary>The underlying page header.</summary>
    public PageHeader Header => new(_page);

    /// <summary>The number of slots in the node.</summary>
    public int Count => Header.SlotCount;

    /// <summary>The node's level — 0 for a leaf.</summary>
    public int Level
    {
        // Level is stored as a u16, so a level above 65535 wraps on write.
        get => BinaryPrimitives.ReadUInt16LittleEndian(Trailer.Slice(LevelOffset));
        set => BinaryPrimitives.WriteUInt16LittleEndian(Trailer.Slice(LevelOffset), (ushort)value);
    }

    /// <summary>Whether this node is a leaf (level 0). Only leaves carry values.</summary>
    public bool IsLeaf => Level == 0;

    /// <summary>The rightmost child of an inner node (unused on leaves).</summary>
    public PageId RightmostChild
    {
        get => new(BinaryPrimitives.ReadUInt32LittleEndian(Trailer.Slice(RightmostChildOffset)));
        set => BinaryPrimitives.WriteUInt32LittleEndian(Trailer.Slice(RightmostChildOffset), value.Value);
    }

    /// <summary>The right sibling of a leaf — the chain range scans walk. <see cref="PageId.None"/> at the end or on inner nodes.</summary>
    public PageId RightSibling
    {
        get => new(BinaryPrimitives.ReadUInt32LittleEndian(Trailer.Slice(RightSiblingOffset)));
        set => BinaryPrimitives.WriteUInt32LittleEndian(Trailer.Slice(RightSiblingOffset), value.Value);
    }

    /// <summary>Contiguous free bytes between the slot array and the entry data.</summary>
    public int FreeBytes
    {
        get
        {
            PageHeader header = Header;
            // One slot's bytes are reserved because every insert also adds a slot at Lower. A gap
            // narrower than one slot reports 0, never a negative number. Example: Upper 200 and
            // Lower 94 give 96.
            return Math.Max(0, header.Upper - header.Lower - SlotSize);
        }
    }

    /// <summary>
    /// The trailer is always the last 12 bytes, whatever the page size.
    /// </summary>
    private Span<byte> Trailer => _page.Slice(_page.Length - TrailerSize);

    // ------------------------------------------------------------ lifecycle

    /// <summary>
    /// Initialises <paramref name="page"/> as a node of <paramref name="level"/> (0 for a
    /// leaf) and returns it wrapped.
    /// </summary>
    public static BTreeNode Initialise(Span<byte> page, PageId pageId, ObjectId objectId, int level)
    {
        PageType type = level == 0 ? PageType.BTreeLeaf : PageType.BTreeInner;
        PageHeader header = PageHeader.Initialise(page, pageId, objectId, type);
        // Entries grow down from the trailer start, so entry data never overwrites the trailer.
        header.Upper = (ushort)(page.Length - TrailerSize);
        header.Special = (ushort)(page.Length - TrailerSize);

        BTreeNode node = new(page)
        {
            Level = level,
            RightmostChild = PageId.None,
            RightSibling = PageId.None,
        };
        // This runs after the trailer writes, so none of them happen after the checksum is taken.
        header.UpdateChecksum();
        return node;
    }

    // ------------------------------------------------------------ reads

    /// <summary>Returns the key of the entry at <paramref name="index"/> — valid until the page is next modified.</summary>
    public ReadOnlySpan<byte> KeyAt(int index)
    {
        (int offset, int keyLength, _) = ReadSlot(index);
        return _page.Slice(offset, keyLength);
    }

    /// <summary>Returns the value of the entry at <paramref name="index"/> (leaf value bytes, or a 4-byte child id on an inner node) — valid until the page is next modified.</summary>
    public ReadOnlySpan<byte> ValueAt(int index)
    {
        (int offset, int keyLength, int valueLength) = ReadSlot(index);
        return _page.Slice(offset + keyLength, valueLength);
    }

    /// <summary>Returns the child page an inner-node entry at <paramref name="index"/> points to.</summary>
    public PageId ChildAt(int index) => new(BinaryPrimitives.ReadUInt32LittleEndian(ValueAt(index)));

    /// <summary>
    /// Binary-searches the node for <paramref name="key"/>: returns the index of the
    /// exact match (when <paramref name="found"/> is true) or the index where the key
    /// <i>would</i> be inserted to keep order (when false). The u32 normalized-key
    /// pre-check resolves most comparisons without reading the full key.
    /// </summary>
    public int Search(ReadOnlySpan<byte> key, out bool found)
    {
        // This is computed once. Each probe compares it with the slot's cached value and reads the
        // full key only on a tie.
        uint normalised = Normalise(key);
        int low = 0;
        int high = Count - 1;
        found = false;
        while (low <= high)
        {
            // Counts come from a u16, so low + high cannot overflow.
            int mid = (low + high) >> 1;
            (int entryOffset, int entryKeyLength, _) = ReadSlot(mid);
            uint midNormalised = ReadNormalised(mid);

            // Unequal normalised keys already decide the order of the full keys. Equal ones fall
            // back to a byte-wise compare, where the shorter key sorts first: {0x01, 0x02} and
            // {0x01, 0x02, 0x00} both normalise to 0x01020000.
            int cmp = midNormalised != normalised
                ? (midNormalised < normalised ? -1 : 1)
                : _page.Slice(entryOffset, entryKeyLength).SequenceCompareTo(key);

            if (cmp == 0)
            {
                found = true;
                return mid;
            }

            if (cmp < 0)
            {
                low = mid + 1;
            }
            else
            {
                high = mid - 1;
            }
        }

        // The insertion point is in 0..Count, and Count means after the last entry.
        return low;
    }

    /// <summary>
    /// The child of an inner node that <paramref name="key"/> routes to. The child in
    /// slot <c>i</c> owns keys below key <c>i</c>; keys at or above the last key route to
    /// <see cref="RightmostChild"/>.
    /// </summary>
    public PageId FindChild(ReadOnlySpan<byte> key)
    {
        if (IsLeaf)
        {
            throw new InvalidOperationException("a leaf has no children");
        }

        // Example with keys [10, 20]: 15 searches to 1 and routes to slot 1's child. 20 is found
        // at 1, moves to 2 and routes to RightmostChild.
        int index = Search(key, out bool found);
        if (found)
        {
            index++; // the equal keys live in the right subtree
        }

        return index < Count ? ChildAt(index) : RightmostChild;
    }

    // ------------------------------------------------------------ writes

    /// <summary>Whether an entry of these sizes (plus its slot) fits in the free area — the node's capacity test.</summary>
    public bool HasRoomFor(int keyLength, int valueLength) =>
        FreeBytes >= keyLength + valueLength;

    /// <summary>
    /// Inserts an entry at slot <paramref name="index"/> — the caller has positioned
    /// <paramref name="index"/> via <see cref="Search"/> and checked
    /// <see cref="HasRoomFor"/>. Returns false when the free region is too small for the
    /// entry and its slot (the page is treated as full).
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="index"/> is past the end of the slots.</exception>
    public bool TryInsertAt(int index, ReadOnlySpan<byte> key, ReadOnlySpan<byte> value)
    {
        // The unsigned cast also rejects negative indexes. index == Count is allowed and appends.
        if ((uint)index > (uint)Count)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        int payload = key.Length + value.Length;
        PageHeader header = Header;
        // The slot is counted with the payload because the new slot also claims 10 bytes at Lower.
        if (header.Upper - header.Lower < payload + SlotSize)
        {
            return false;
        }

        // Offsets and lengths are stored as u16, so this layout relies on the page and every entry
        // staying below 65536 bytes.
        ushort entryOffset = (ushort)(header.Upper - payload);
        key.CopyTo(_page.Slice(entryOffset));
        value.CopyTo(_page.Slice(entryOffset + key.Length));
        header.Upper = entryOffset;

        // Shift the slot directory up by one from the end down to the insertion point.
        int slotDirectoryStart = PageHeader.Size;
        // Going from the top down moves each slot into the position just vacated above it, so no
        // slot is overwritten before it moves. Example: inserting at 1 with 3 slots moves 2→3,
        // then 1→2.
        for (int i = Count; i > index; i--)
        {
            int from = slotDirectoryStart + (i - 1) * SlotSize;
            int to = slotDirectoryStart + i * SlotSize;
            _page.Slice(from, SlotSize).CopyTo(_page.Slice(to));
        }

        WriteSlot(index, entryOffset, (ushort)key.Length, (ushort)value.Length, Normalise(key));
        // SlotCount must be bumped before Lower is derived, because Count reads it back. Example:
        // a third entry gives Lower = 64 + 3 * 10 = 94.
        header.SlotCount = (ushort)(Count + 1);
        header.Lower = (ushort)(slotDirectoryStart + (Count) * SlotSize);
        return true;
    }

    /// <summary>
    /// Removes the entry at slot <paramref name="index"/>: the slots above shift down by
    /// one (their positions are their tree indexes), freeing one slot. The entry's
    /// payload bytes stay as an orphaned gap <see cref="Compact"/> must reclaim before
    /// promising the page the space again.
    /// </summary>
    public void RemoveAt(int index)
    {
        if ((uint)index >= (uint)Count)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        int slotDirectoryStart = PageHeader.Size;
        // Copies ascend, so each slot moves into the one just freed below it.
        for (int i = index; i < Count - 1; i++)
        {
            int from = slotDirectoryStart + (i + 1) * SlotSize;
            int to = slotDirectoryStart + i * SlotSize;
            _page.Slice(from, SlotSize).CopyTo(_page.Slice(to));
        }

        PageHeader header = Header;
        // The order is the same as in TryInsertAt: decrement first, then derive Lower from the new
        // Count. Upper is left alone, so FreeBytes does not grow until Compact runs.
        header.SlotCount = (ushort)(Count - 1);
        header.Lower = (ushort)(slotDirectoryStart + (Count) * SlotSize);
    }

    /// <summary>
    /// Rewrites the entry area contiguously, reclaiming the gaps <see cref="RemoveAt"/>
    /// leaves. Slot order is preserved — only the payload offsets move.
    /// </summary>
    public void Compact()
    {
        int count = Count;
        // An empty node needs no copying. Everything between header and trailer is wiped and both
        // bounds are reset; SlotCount is already 0.
        if (count == 0)
        {
            // Payload occupies byte 64 through the free upper boundary.
            PageHeader emptyHeader = Header;
            Span<byte> empty = _page;
            empty.Slice(PageHeader.Size, _page.Length - TrailerSize - PageHeader.Size).Clear();
            emptyHeader.Upper = (ushort)(_page.Length - TrailerSize);
            emptyHeader.Lower = PageHeader.Size;
            return;
        }

        // Rebuild in key order into a scratch copy of the entry area, then write it back.
        (byte[] Key, byte[] Value)[] entries = new (byte[] Key, byte[] Value)[count];
        for (int i = 0; i < count; i++)
        {
            // Keys and values are copied to arrays because the spans from KeyAt/ValueAt point into
            // the area cleared below.
            entries[i] = (KeyAt(i).ToArray(), ValueAt(i).ToArray());
        }

        PageHeader header = Header;
        Span<byte> area = _page;
        area.Slice(PageHeader.Size, _page.Length - TrailerSize - PageHeader.Size).Clear();
        header.SlotCount = 0;
        header.Lower = PageHeader.Size;
        header.Upper = (ushort)(_page.Length - TrailerSize);

        for (int i = 0; i < count; i++)
        {
            // Appending in stored order keeps key order, so TryInsertAt never has to shift a slot.
            // These entries and slots already fitted with gaps between them, so a failure here
            // means the slots or bounds were already inconsistent.
            if (!TryInsertAt(i, entries[i].Key, entries[i].Value))
            {
                throw new InvalidOperationException(
                    "compaction could not fit entries that already fitted; the layout is inconsistent");
            }
        }
    }

    /// <summary>
    /// Replaces the value of the entry at <paramref name="index"/> in place — only valid
    /// when <paramref name="value"/> has the same length as the entry's current value.
    /// Normalised key and every other entry are untouched.
    /// </summary>
    public void ReplaceValueAt(int index, ReadOnlySpan<byte> value)
    {
        (int offset, int keyLength, int valueLength) = ReadSlot(index);
        // An equal length keeps every offset valid. Only the value part is rewritten, so the key
        // bytes and the normalised key stay unchanged.
        if (value.Length != valueLength)
        {
            throw new ArgumentException(
                $"replacement value is {value.Length} bytes but the entry holds {valueLength}", nameof(value));
        }

        value.CopyTo(_page.Slice(offset + keyLength));
    }

    // ------------------------------------------------------------ validation

    /// <summary>
    /// Checks the node is structurally sound: bounds consistent, every slot's entry inside
    /// the entry area, keys in ascending order, and the cached normalised key matching a
    /// fresh computation.
    /// </summary>
    public bool Validate(out string? failureReason)
    {
        PageHeader header = Header;
        // This check comes first because the later checks rely on Count and Lower describing the
        // slot array.
        if (header.Lower != PageHeader.Size + (Count) * SlotSize)
        {
            failureReason = $"lower={header.Lower} does not match {Count} slot(s)";
            return false;
        }

        if (header.Upper > _page.Length - TrailerSize || header.Lower > header.Upper)
        {
            failureReason = $"bounds are inconsistent: lower={header.Lower}, upper={header.Upper}";
            return false;
        }

        for (int i = 0; i < Count; i++)
        {
            (int offset, int keyLength, int valueLength) = ReadSlot(i);
            // An entry must start at or above Upper and end before the trailer.
            if (offset < header.Upper || offset + keyLength + valueLength > _page.Length - TrailerSize)
            {
                failureReason = $"entry {i} lies outside the entry area";
                return false;
            }

            if (ReadNormalised(i) != Normalise(_page.Slice(offset, keyLength)))
            {
                failureReason = $"entry {i} has a stale normalised key";
                return false;
            }

            // The comparison is strict, so duplicate keys fail validation: a node holds each key
            // at most once.
            if (i > 0 && KeyAt(i - 1).SequenceCompareTo(KeyAt(i)) >= 0)
            {
                failureReason = $"keys are out of order at {i}";
                return false;
            }
        }

        failureReason = null;
        return true;
    }

    // ------------------------------------------------------------ helpers

    private static uint Normalise(ReadOnlySpan<byte> key)
    {
        uint value = 0;
        int take = Math.Min(4, key.Length);
        // There are always four shifts, so short keys are padded on the right with zeros. {0x01,
        // 0x02} gives 0x01020000, and an empty key gives 0.
        for (int i = 0; i < 4; i++)
        {
            value <<= 8;
            if (i < take)
            {
                value |= key[i];
            }
        }

        return value;
    }

    private (int Offset, int KeyLength, int ValueLength) ReadSlot(int index)
    {
        if ((uint)index >= (uint)Count)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        // Slot fields are offset at +0, keyLength at +2, valueLength at +4 and normalised at +6.
        int at = PageHeader.Size + index * SlotSize;
        ushort offset = BinaryPrimitives.ReadUInt16LittleEndian(_page.Slice(at));
        ushort keyLength = BinaryPrimitives.ReadUInt16LittleEndian(_page.Slice(at + 2));
        ushort valueLength = BinaryPrimitives.ReadUInt16LittleEndian(_page.Slice(at + 4));
        return (offset, keyLength, valueLength);
    }

    private uint ReadNormalised(int index)
    {
        int at = PageHeader.Size + index * SlotSize + 6;
        // There is no bounds check here; callers pass indexes below Count. The value is stored
        // little-endian like the other slot fields. The big-endian order comes from how Normalise
        // builds the value, not from the byte order on the page.
        return BinaryPrimitives.ReadUInt32LittleEndian(_page.Slice(at));
    }

    private void WriteSlot(int index, ushort offset, ushort keyLength, ushort valueLength, uint normalised)
    {
        int at = PageHeader.Size + index * SlotSize;
        BinaryPrimitives.WriteUInt16LittleEndian(_page.Slice(at), offset);
        BinaryPrimitives.WriteUInt16LittleEndian(_page.Slice(at + 2), keyLength);
        BinaryPrimitives.WriteUInt16LittleEndian(_page.Slice(at + 4), valueLength);
        BinaryPrimitives.WriteUInt32LittleEndian(_page.Slice(at + 6), normalised);
    }
}
