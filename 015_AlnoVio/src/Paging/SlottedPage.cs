using System.Buffers.Binary;
using AlnoVio.Primitives;

namespace AlnoVio.Paging;

/// <summary>
/// The slotted page layout that tuples are stored in: a header, a slot directory that grows up
/// from the front, and a tuple area that grows down from the back.
///
/// <para>
/// A slot is an indirection <i>within</i> the page. Its offset entry names a tuple body's
/// position within this page, or zero when the slot is dead. Callers translate a reference —
/// a page id plus a slot number — into the page in a single step.
/// </para>
///
/// <para>
/// A dead slot's offset entry is zeroed and the slot stays in the directory; the next insert
/// reuses the lowest dead slot. New slots go to the end of the directory only when every
/// existing slot is live.
/// </para>
///
/// <para>
/// Inserts that need contiguous space compact first when the free space exists in aggregate
/// but no single run is big enough, so a reported "does not fit" verdict means the tuple
/// genuinely does not fit even after reclaiming every dead byte.
/// </para>
/// </summary>
public readonly ref struct SlottedPage
{
    /// <summary>Size in bytes of one slot entry. See <see cref="PageHeader.Lower"/>.</summary>
    public const int SlotSize = 4;

    /// <summary>
    /// Largest page this layout accepts: 65535 bytes, the most the header's 16-bit
    /// <see cref="PageHeader.Upper"/> can point at as the page end.
    /// </summary>
    public const int MaxPageSize = ushort.MaxValue;

    private readonly Span<byte> _page;

    /// <summary>
    /// Largest tuple <c>pageSize</c>'s slotted pages can hold — a whole page less the page
    /// header and one slot entry.
    /// </summary>
    public static int MaxRecordBytes(int pageSize)
    {
        // The literal 4 is SlotSize. For an 8192-byte page the result is 8192 − 64 − 4 = 8124.
        if (pageSize < PageHeader.Size + 4)
        {
            throw new ArgumentOutOfRangeException(nameof(pageSize), pageSize,
                $"page size must be at least {PageHeader.Size + 4} bytes");
        }

        return pageSize - PageHeader.Size - SlotSize;
    }

    /// <summary>Wraps a whole page of memory.</summary>
    /// <param name="page">
    /// A page large enough for a header and one slot, at most <see cref="MaxPageSize"/> bytes.
    /// </param>
    public SlottedPage(Span<byte> page)
    {
        if (page.Length < PageHeader.Size + SlotSize || page.Length > MaxPageSize)
        {
            throw new ArgumentException(
                $"page size must be between {PageHeader.Size + SlotSize} and {MaxPageSize} bytes, got {page.Length}",
                nameof(page));
        }

        _page = page;
    }

    /// <summary>The page header, as a view over the first <see cref="PageHeader.Size"/> bytes.</summary>
    public PageHeader Header => new(_page);

    /// <summary>Number of slot entries, including dead ones.</summary>
    public int SlotCount => Header.SlotCount;

    /// <summary>
    /// <see cref="PageHeader.Upper"/> − <see cref="PageHeader.Lower"/>, less one slot entry:
    /// the space a new tuple can use without compaction.
    /// </summary>
    public int ContiguousFreeBytes
    {
        get
        {
            var header = Header;
            // With Upper 8000 and Lower 72 (two slots), the gap is 7928 and the property reports
            // 7924.
            int contiguous = header.Upper - header.Lower;

            // Reserve a slot entry too, so a page whose contiguous gap is exactly tuple-sized
            // does not count as having room. When a dead slot will be reused the answer is
            // conservative by one entry, which is the safe direction.
            return Math.Max(0, contiguous - SlotSize);
        }
    }

    /// <summary>
    /// Total bytes the tuple and slot areas could hold once every dead slot's bytes are
    /// reclaimed: the page, less the slot directory, less the live tuples, less one slot entry.
    /// </summary>
    public int FreeBytesAfterCompaction
    {
        get
        {
            var header = Header;
            int liveTupleBytes = 0;
            for (int slot = 0; slot < header.SlotCount; slot++)
            {
                if (TryGetSlot(slot, out _, out int length))
                {
                    liveTupleBytes += length;
                }
            }

            // Dead tuple bytes are not subtracted, so they count as free. On an 8192-byte page
            // with Lower 72 and 150 live bytes: 8192 − 72 − 150 − 4 = 7966.
            int available = _page.Length - header.Lower;
            return Math.Max(0, available - liveTupleBytes - SlotSize);
        }
    }

    /// <summary>Initialises a page as an empty slotted page and wraps it.</summary>
    public static SlottedPage Initialise(Span<byte> page, PageId pageId, ObjectId objectId, PageType pageType)
    {
        PageHeader.Initialise(page, pageId, objectId, pageType);
        return new SlottedPage(page);
    }

    /// <summary>
    /// Stores a tuple and returns its slot number, reusing the lowest dead slot when one
    /// exists and otherwise appending a new one.
    /// </summary>
    /// <param name="payload">The tuple bytes. Must not be empty.</param>
    /// <returns>The slot number, or <c>-1</c> when the page cannot hold the tuple even after
    /// compaction — so the heap should try another page.</returns>
    /// <exception cref="ArgumentException">
    /// The tuple is empty. An empty payload is rejected because the encoding reserves a zero
    /// offset to mark a dead slot; no caller has a legitimate use for a zero-length tuple.
    /// </exception>
    public int TryInsert(ReadOnlySpan<byte> payload)
    {
        if (payload.IsEmpty)
        {
            throw new ArgumentException(
                "a slotted page cannot store an empty record; the encoding reserves a zero offset to mark a dead slot, " +
                "and no caller has a use for a zero-length tuple", nameof(payload));
        }

        if (payload.Length > ushort.MaxValue)
        {
            // A length the slot's 16-bit field cannot hold never fits.
            return -1;
        }

        var header = Header;

        // Look before counting anything: reusing a dead slot costs 4 bytes less.
        int reusableSlot = FindDeadSlot();
        // A reused slot already has its directory entry, so only a brand-new slot needs four more
        // bytes.
        int slotEntryBytes = reusableSlot >= 0 ? 0 : SlotSize;
        int contiguous = header.Upper - header.Lower;

        if (contiguous < payload.Length + slotEntryBytes)
        {
            // Adding SlotSize back cancels the reserve built into FreeBytesAfterCompaction. The
            // test then compares the raw reclaimable space with the tuple plus its entry, if one
            // is needed.
            if (FreeBytesAfterCompaction + SlotSize < payload.Length + slotEntryBytes)
            {
                return -1;
            }

            // Compact keeps dead slots dead and keeps their numbers, so the slot found before
            // compaction is still the lowest dead one afterwards.
            Compact();
            header = Header;

            // Re-check after compaction rather than assume.
            reusableSlot = FindDeadSlot();
            slotEntryBytes = reusableSlot >= 0 ? 0 : SlotSize;

            if (header.Upper - header.Lower < payload.Length + slotEntryBytes)
            {
                return -1;
            }
        }

        // The tuple area fills downward from the end of the page.
        int offset = header.Upper - payload.Length;
        // The space checks keep offset at or above Lower, and Lower is at least 64. A live offset
        // is therefore never zero and cannot be mistaken for a dead slot. Example: Upper 8192 with
        // a 100-byte tuple gives offset 8092.
        payload.CopyTo(_page.Slice(offset, payload.Length));
        header.Upper = (ushort)offset;

        int slot;
        if (reusableSlot >= 0)
        {
            slot = reusableSlot;
        }
        else
        {
            // Lower grows together with SlotCount, keeping Lower = 64 + 4 × SlotCount as Validate
            // expects, and the new entry lands just below the old Lower.
            slot = header.SlotCount;
            header.SlotCount = (ushort)(slot + 1);
            header.Lower = (ushort)(header.Lower + SlotSize);
        }

        WriteSlot(slot, (ushort)offset, (ushort)payload.Length);
        // FreeBytes is rebuilt by scanning every slot, not adjusted by the delta, so it always
        // matches the directory.
        RecalculateFreeBytes();
        return slot;
    }

    /// <summary>
    /// Reads a tuple's bytes in place. The span is a view into the page buffer, valid until
    /// the next mutation of this page.
    /// </summary>
    public bool TryRead(int slot, out ReadOnlySpan<byte> payload)
    {
        if (!TryGetSlot(slot, out int offset, out int length))
        {
            payload = default;
            return false;
        }

        payload = _page.Slice(offset, length);
        return true;
    }

    /// <summary>
    /// A view of a tuple's bytes in place, for writing through.
    /// </summary>
    /// <remarks>
    /// The span is stable only until the next mutation of this page (the tuple area compacts
    /// and can move a body).
    /// </remarks>
    public bool TryGetMutable(int slot, out Span<byte> payload)
    {
        if (!TryGetSlot(slot, out int offset, out int length))
        {
            payload = default;
            return false;
        }

        payload = _page.Slice(offset, length);
        return true;
    }

    /// <summary>
    /// Replaces a tuple's bytes in place, keeping its slot number.
    ///
    /// <para>
    /// An update that changes a tuple's length rewrites the tuple in the same slot rather
    /// than forcing a delete-and-insert at a new address, so every index entry and link that
    /// names this (page, slot) stays valid.
    /// </para>
    /// </summary>
    /// <returns>True on success. On failure the original tuple is restored and still reads.</returns>
    public bool TryReplace(int slot, ReadOnlySpan<byte> payload)
    {
        if (payload.IsEmpty)
        {
            throw new ArgumentException(
                "a slotted page cannot store an empty record; the encoding reserves a zero offset to mark a dead slot, " +
                "and no caller has a use for a zero-length tuple", nameof(payload));
        }

        if (payload.Length > ushort.MaxValue || !TryGetSlot(slot, out int offset, out int length))
        {
            return false;
        }

        // Capture the old bytes before touching the slot, so a failed placement can put the
        // tuple back.
        var stashed = _page.Slice(offset, length).ToArray();

        // Free the old bytes up front so the replacement can reuse them. The slot entry is zeroed
        // as well, so compaction inside this call sees the slot as dead and never copies the
        // stale bytes over the new ones.
        _page.Slice(offset, length).Clear();
        // The cleared bytes keep the Lower..Upper gap all-zero if Upper moves over them, which
        // Validate requires.
        WriteSlot(slot, 0, 0);

        var header = Header;
        // Only a tuple at the front of the tuple area gives its space back at once. Anywhere else
        // its bytes stay dead until Compact runs.
        if (offset == header.Upper)
        {
            header.Upper = (ushort)(offset + length);
        }

        // The slot already has its entry, so only the tuple bytes need room. The new tuple may
        // land at a different offset under the same slot number.
        if (TryPlaceInExistingSlot(slot, payload))
        {
            return true;
        }

        // The failed attempt may have compacted, which is harmless, but it kept the slot zeroed.
        // Restore the original tuple so a "does not fit" verdict keeps the row.
        var restored = TryPlaceInExistingSlot(slot, stashed);
        // Reaching the throw leaves the slot zeroed, so the original row no longer reads.
        if (!restored)
        {
            throw new InvalidOperationException("slotted page could not restore a record after a failed replace");
        }

        return false;
    }

    /// <summary>
    /// Writes <paramref name="payload"/> behind an existing (currently dead) slot entry, compacting
    /// when only aggregate free space is available. Returns false when the page genuinely cannot
    /// hold it.
    /// </summary>
    private bool TryPlaceInExistingSlot(int slot, ReadOnlySpan<byte> payload)
    {
        var header = Header;
        if (header.Upper - header.Lower < payload.Length)
        {
            // Adding SlotSize back cancels the entry reserve, because this slot already has one.
            if (FreeBytesAfterCompaction + SlotSize < payload.Length)
            {
                return false;
            }

            Compact();
            header = Header;

            // Re-check after compaction rather than assume.
            if (header.Upper - header.Lower < payload.Length)
            {
                return false;
            }
        }

        int offset = header.Upper - payload.Length;
        payload.CopyTo(_page.Slice(offset, payload.Length));
        header.Upper = (ushort)offset;

        WriteSlot(slot, (ushort)offset, (ushort)payload.Length);
        RecalculateFreeBytes();
        return true;
    }

    /// <summary>
    /// Marks a slot dead and releases its bytes.
    ///
    /// <para>
    /// The bytes are reclaimed immediately when the tuple happens to sit at the very front of
    /// the tuple area, and reclaimed in bulk by <see cref="Compact"/> otherwise — which happens
    /// transparently on the next insert that needs the space.
    /// </para>
    /// </summary>
    public bool TryDelete(int slot)
    {
        if (!TryGetSlot(slot, out int offset, out int length))
        {
            return false;
        }

        // The bytes are zeroed so that, once Upper moves over them, the gap stays all-zero as
        // Validate requires.
        _page.Slice(offset, length).Clear();
        WriteSlot(slot, 0, 0);

        var header = Header;
        // Upper moves only by this tuple's length. If dead bytes lie just above it, they stay in
        // the tuple area until Compact runs.
        if (offset == header.Upper)
        {
            // The tuple sat at the front of the tuple area, so `upper` moves past it.
            int newUpper = header.Upper + length;
            header.Upper = (ushort)newUpper;
        }

        RecalculateFreeBytes();
        return true;
    }

    /// <summary>True when <paramref name="slot"/> names a live tuple.</summary>
    public bool IsLive(int slot) => TryGetSlot(slot, out _, out _);

    /// <summary>
    /// Copies every live tuple to the end of the page, packed back to back, and zeroes
    /// everything between the slot directory and the tuples. Dead slots stay in the directory
    /// with offset zero, so their numbers remain reusable.
    ///
    /// <para>
    /// Safe to call at any time: it rewrites offsets and moves bytes, but never changes a
    /// slot number, a tuple's length or its contents.
    /// </para>
    /// </summary>
    public void Compact()
    {
        var header = Header;
        int slotCount = header.SlotCount;

        // With no slots nothing is live, so the whole area after the header becomes free. The
        // bytes themselves are not cleared on this path.
        if (slotCount == 0)
        {
            header.Upper = (ushort)_page.Length;
            RecalculateFreeBytes();
            return;
        }

        // Gather the live tuples before overwriting anything: the copies overlap.
        var tuples = new List<(int Slot, byte[] Bytes)>(slotCount);
        for (int slot = 0; slot < slotCount; slot++)
        {
            if (TryGetSlot(slot, out int offset, out int length))
            {
                tuples.Add((slot, _page.Slice(offset, length).ToArray()));
            }
        }

        // This wipes old tuple bodies and dead bytes alike. The live bytes are already held in the
        // copies.
        _page.Slice(header.Lower).Clear();

        int end = _page.Length;
        foreach (var (slot, bytes) in tuples)
        {
            // Tuples are packed in slot order, with slot 0 ending at the page end. On an 8192-byte
            // page with 100 bytes in slot 0 and 50 in slot 2, they land at 8092 and 8042, and
            // Upper becomes 8042.
            end -= bytes.Length;
            bytes.CopyTo(_page.Slice(end, bytes.Length));
            WriteSlot(slot, (ushort)end, (ushort)bytes.Length);
        }

        header.Upper = (ushort)end;
        RecalculateFreeBytes();
    }

    /// <summary>
    /// Checks the page's layout: coherent bounds, a slot directory that matches
    /// <see cref="PageHeader.Lower"/>, every live tuple inside the tuple area, no two live
    /// tuples overlapping, and an all-zero gap between <c>lower</c> and <c>upper</c>.
    /// </summary>
    public bool Validate(out string? failureReason)
    {
        var header = Header;

        if (header.Lower < PageHeader.Size || header.Upper > _page.Length || header.Lower > header.Upper)
        {
            failureReason = $"bounds are inconsistent: lower={header.Lower}, upper={header.Upper}, size={_page.Length}";
            return false;
        }

        // Three slots give 64 + 3 × 4 = 76.
        int expectedLower = PageHeader.Size + (header.SlotCount * SlotSize);
        if (header.Lower != expectedLower)
        {
            failureReason = $"lower={header.Lower} does not match {header.SlotCount} slot(s) (expected {expectedLower})";
            return false;
        }

        var ranges = new List<(int Start, int End)>();
        for (int slot = 0; slot < header.SlotCount; slot++)
        {
            if (!TryGetSlot(slot, out int offset, out int length))
            {
                continue;
            }

            // A live tuple must lie between Upper and the page end. One starting below Upper would
            // sit in the free gap or the directory.
            if (offset < header.Upper || offset + length > _page.Length)
            {
                failureReason = $"slot {slot} range [{offset}, {offset + length}) lies outside the tuple area";
                return false;
            }

            ranges.Add((offset, offset + length));
        }

        // Ranges are sorted by start, so checking neighbours is enough: any overlap forces an
        // overlap between some adjacent pair.
        ranges.Sort();
        for (int i = 1; i < ranges.Count; i++)
        {
            if (ranges[i].Start < ranges[i - 1].End)
            {
                failureReason = $"tuples overlap: [{ranges[i - 1].Start}, {ranges[i - 1].End}) and [{ranges[i].Start}, {ranges[i].End})";
                return false;
            }
        }

        // This check depends on delete, replace and Compact zeroing bytes before Upper passes over
        // them.
        Span<byte> gap = _page.Slice(header.Lower, header.Upper - header.Lower);
        for (int i = 0; i < gap.Length; i++)
        {
            if (gap[i] != 0)
            {
                failureReason = $"the gap between lower={header.Lower} and upper={header.Upper} contains non-zero bytes";
                return false;
            }
        }

        failureReason = null;
        return true;
    }

    // --- slot directory ----------------------------------------------------

    /// <summary>
    /// <paramref name="offset"/> is the tuple's first byte within this page; <paramref name="length"/>
    /// is the tuple body's byte count. The slot's 16-bit offset and length fields hold these
    /// directly.
    /// </summary>
    private bool TryGetSlot(int slot, out int offset, out int length)
    {
        offset = 0;
        length = 0;

        // The unsigned cast rejects negative slot numbers in the same comparison.
        if ((uint)slot >= Header.SlotCount)
        {
            return false;
        }

        // Slot 3's entry sits at 64 + 3 × 4 = 76. The offset is in its first two bytes and the
        // length in the next two.
        int entry = PageHeader.Size + (slot * SlotSize);
        offset = BinaryPrimitives.ReadUInt16LittleEndian(_page.Slice(entry));
        length = BinaryPrimitives.ReadUInt16LittleEndian(_page.Slice(entry + 2));
        // A zero offset alone marks a dead slot. The length is not consulted.
        return offset != 0;
    }

    private void WriteSlot(int slot, ushort offset, ushort length)
    {
        int entry = PageHeader.Size + (slot * SlotSize);
        BinaryPrimitives.WriteUInt16LittleEndian(_page.Slice(entry), offset);
        BinaryPrimitives.WriteUInt16LittleEndian(_page.Slice(entry + 2), length);
    }

    /// <summary>The lowest-numbered dead slot, or -1 when every slot is live.</summary>
    private int FindDeadSlot()
    {
        // This is a linear scan of the whole directory, run on every insert.
        for (int slot = 0; slot < Header.SlotCount; slot++)
        {
            if (!TryGetSlot(slot, out _, out _))
            {
                return slot;
            }
        }

        return -1;
    }

    private void RecalculateFreeBytes()
    {
        var header = Header;
        int liveTupleBytes = 0;
        for (int slot = 0; slot < header.SlotCount; slot++)
        {
            if (TryGetSlot(slot, out _, out int length))
            {
                liveTupleBytes += length;
            }
        }

        // Dead slots' bytes count as free: compaction is what reclaims them.
        header.FreeBytes = (ushort)(_page.Length - header.Lower - liveTupleBytes);
    }
}
