using System.Buffers.Binary;
using AlnoVio.Primitives;

namespace AlnoVio.Recovery;

/// <summary>
/// Encodes and decodes the payloads of the heap delete and link records.
/// </summary>
/// <remarks>
/// Kept apart from the redo handlers so the payload is built in one place only, and the redone
/// bytes cannot drift from the ones that were stamped.
/// </remarks>
public static class HeapDeletePayload
{
    /// <summary>
    /// The slot and the xmax that was stamped into it.
    /// </summary>
    public const int Size = 2 + 8;

    /// <summary>
    /// Writes the payload into <paramref name="destination"/>.
    /// </summary>
    /// <returns>How many bytes were written.</returns>
    public static int Write(Span<byte> destination, int slot, Xid xmax)
    {
        // The slot is narrowed to 16 bits, so only slots below 65,536 round-trip through the
        // payload.
        BinaryPrimitives.WriteUInt16LittleEndian(destination, (ushort)slot);
        // The xmax follows at byte 2, making Size 10. For example, slot 3 and xmax 7 encode as 03
        // 00 07 00 00 00 00 00 00 00.
        BinaryPrimitives.WriteUInt64LittleEndian(destination[2..], xmax.Value);
        return Size;
    }

    /// <summary>
    /// Reads a payload back.
    /// </summary>
    public static (int Slot, Xid Xmax) Read(ReadOnlySpan<byte> payload) =>
        (BinaryPrimitives.ReadUInt16LittleEndian(payload), new Xid(BinaryPrimitives.ReadUInt64LittleEndian(payload[2..])));
}

/// <summary>
/// Redoes a <see cref="Wal.WalRecordType.HeapDelete"/> record.
/// </summary>
/// <remarks>
/// <para>
/// A committed delete has to survive a crash, and a dirty page does not reach the page file until
/// a checkpoint or an eviction, so this is what puts a committed delete back.
/// </para>
/// <para>
/// When the record already carries an xmax, redo stamps it in place. Otherwise it replaces the record
/// with one grown to hold the xmax, in the same slot; it never relocates, because a redone delete that
/// pushed another record off the page would leave recovery nowhere to record that. If the grown record
/// does not fit, redo throws.
/// </para>
/// </remarks>
public sealed class HeapDeleteRedoHandler : IRedoHandler
{
    /// <inheritdoc/>
    public Wal.WalRecordType Type => Wal.WalRecordType.HeapDelete;

    /// <inheritdoc/>
    public void Apply(ReadOnlySpan<byte> payload, Span<byte> page)
    {
        var (slot, xmax) = HeapDeletePayload.Read(payload);

        var target = new Paging.SlottedPage(page);
        // A slot that is empty or holds fewer than 16 bytes gets the same error, since there is no
        // live record to stamp.
        if (!target.TryRead(slot, out var existing) || existing.Length < 16)
        {
            throw new InvalidOperationException(
                $"redo of a heap delete found no live record in slot {slot}; the log and the page have diverged");
        }

        // The record already has room for an xmax, so it is overwritten in place and the record
        // keeps its length.
        if ((Records.RecordHeader.FlagsOf(existing) & Records.RecordFlags.HasXmax) != 0)
        {
            if (!target.TryGetMutable(slot, out var mutable))
            {
                // TryRead just succeeded on this slot, so a failure here means the page changed
                // underneath and redo stops.
                throw new InvalidOperationException($"redo of a heap delete lost slot {slot} between read and stamp");
            }

            Records.RecordHeader.WriteXmax(mutable, xmax);
        }
        else
        {
            // The grown record goes back into the same slot, so slot numbers held elsewhere stay
            // valid.
            var grown = Records.RecordHeader.ExpandWithXmax(existing, xmax);
            if (!target.TryReplace(slot, grown))
            {
                throw new InvalidOperationException(
                    $"redo of a heap delete could not expand slot {slot} for xmax; " +
                    "primary delete should relocate when the page has no room under denser packing");
            }
        }

        // The checksum is restamped after either path and must stay last, so it covers the stamped
        // bytes.
        target.Header.UpdateChecksum();
    }
}

/// <summary>
/// Encodes and decodes the payload of a heap prune.
/// </summary>
/// <remarks>
/// A count prefix and a list of slot numbers, and that is all. The records themselves are not carried:
/// redo works one slot at a time.
/// </remarks>
public static class HeapPrunePayload
{
    /// <summary>
    /// The most slot numbers a prune payload is meant to carry.
    /// </summary>
    public const int MaxSlots = 512;

    /// <summary>
    /// The size of a payload that names <paramref name="count"/> slots.
    /// </summary>
    public static int SizeFor(int count) => 2 + (count * 2);

    /// <summary>
    /// Writes the slot list into <paramref name="destination"/>.
    /// </summary>
    /// <returns>How many bytes were written.</returns>
    public static int Write(Span<byte> destination, ReadOnlySpan<int> slots)
    {
        // Layout: a count at offset 0, then slot i at offset 2 * (i + 1). Three slots take
        // SizeFor(3) = 8 bytes. Slots and the count are narrowed to 16 bits.
        BinaryPrimitives.WriteUInt16LittleEndian(destination, (ushort)slots.Length);
        for (var i = 0; i < slots.Length; i++)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(destination[(2 * (i + 1))..], (ushort)slots[i]);
        }

        return SizeFor(slots.Length);
    }

    /// <summary>Reads the slot list back.</summary>
    public static int[] Read(ReadOnlySpan<byte> payload)
    {
        // The count prefix alone decides how many slots are read, so the payload must hold
        // SizeFor(count) bytes or the slicing throws.
        var count = BinaryPrimitives.ReadUInt16LittleEndian(payload);
        var slots = new int[count];
        for (var i = 0; i < count; i++)
        {
            slots[i] = BinaryPrimitives.ReadUInt16LittleEndian(payload[(2 * (i + 1))..]);
        }

        return slots;
    }
}

/// <summary>
/// Redoes a <see cref="Wal.WalRecordType.HeapPrune"/> record.
/// </summary>
/// <remarks>
/// Deletes every logged slot, then compacts the page and restamps its checksum.
/// </remarks>
public sealed class HeapPruneRedoHandler : IRedoHandler
{
    /// <inheritdoc/>
    public Wal.WalRecordType Type => Wal.WalRecordType.HeapPrune;

    /// <inheritdoc/>
    public void Apply(ReadOnlySpan<byte> payload, Span<byte> page)
    {
        var page_ = new Paging.SlottedPage(page);

        foreach (var slot in HeapPrunePayload.Read(payload))
        {
            // The result is not checked, so a slot that cannot be deleted does not stop the rest
            // of the prune.
            page_.TryDelete(slot);
        }

        // Compaction runs once, after every logged slot is gone. The checksum comes after it so it
        // covers the compacted bytes.
        page_.Compact();
        page_.Header.UpdateChecksum();
    }
}
