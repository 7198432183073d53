using System.Buffers.Binary;
using AlnoVio.Primitives;

namespace AlnoVio.Records;

/// <summary>
/// The constant header of a physical record: <c>xmin, schema_id, flags, column_count</c>
/// (bytes 0-16), plus the <see cref="RecordFlags.HasXmax"/> variable suffix. A superseding
/// transaction stamps only <c>XMAX</c>; the rest never changes.
/// </summary>
/// <remarks>
/// <para>Layout, little-endian:</para>
/// <list type="bullet">
/// <item><description><c>0..8</c> &#160; <see cref="Xid"/> <c>xmin</c> - the birth tx;</description></item>
/// <item><description><c>8..12</c> &#160; <c>uint32</c> schema_id;</description></item>
/// <item><description><c>12..14</c> &#160; <see cref="RecordFlags"/> (ushort);</description></item>
/// <item><description><c>14..16</c> &#160; <c>uint16</c> column_count;</description></item>
/// <item><description><c>16..24</c> &#160; <see cref="Xid"/> <c>xmax</c>, present iff <see cref="RecordFlags.HasXmax"/>.</description></item>
/// </list>
/// </remarks>
public readonly ref struct RecordHeader
{
    /// <summary>
    /// The byte length of a record header with no <c>xmax</c> - the constant header only,
    /// 16 bytes. A header grows past this only when a superseding version needs an
    /// <c>xmax</c> field (<see cref="RecordFlags.HasXmax"/>).
    /// </summary>
    public const int Size = 16;

    /// <summary>
    /// The byte length of a record header that carries an <c>xmax</c> - <see cref="Size"/> plus
    /// the 8-byte xmax; present once <see cref="RecordFlags.HasXmax"/> is set.
    /// </summary>
    public const int ExpandedSize = 24;

    /// <summary>
    /// The byte length of a forwarder stub's target: the 32-bit page number followed by a
    /// 16-bit slot.
    /// </summary>
    public const int ForwardTargetSize = 6;

    /// <summary>
    /// The byte length of a forwarder stub: the 16-byte header (flags =
    /// <see cref="RecordFlags.HasXmax"/> | <see cref="RecordFlags.Forwarded"/>,
    /// column_count = 0), the 8-byte xmax and the <see cref="ForwardTargetSize"/>-byte target.
    /// </summary>
    public const int ForwarderSize = 30;

    /// <summary>
    /// Offsets follow the layout in the remarks. The forward target starts at 24, which is
    /// ExpandedSize, so it sits right after xmax. Its slot ends at 28 + 2 = 30, which is
    /// ForwarderSize.
    /// </summary>
    private const int XminOffset = 0;
    private const int SchemaIdOffset = 8;
    private const int FlagsOffset = 12;
    private const int ColumnCountOffset = 14;
    private const int XmaxOffset = 16;
    private const int ForwardPageOffset = 24;
    private const int ForwardSlotOffset = 28;

    private readonly Span<byte> _record;

    // ---- document-independent queries of raw record bytes ---------------------

    /// <summary>The byte length of a record header from its <paramref name="flags"/> - 16, or 24 once <see cref="RecordFlags.HasXmax"/> is set.</summary>
    public static int SizeOf(RecordFlags flags)
    {
        // Only HasXmax changes the header length; other flags never move the body.
        return (flags & RecordFlags.HasXmax) == 0 ? Size : ExpandedSize;
    }

    /// <summary>
    /// The byte length of the header of the record in <paramref name="record"/>, or <c>0</c>
    /// when the span is too short to hold one.
    /// </summary>
    public static int SizeOf(ReadOnlySpan<byte> record)
    {
        // A span under 16 bytes reports 0 rather than throwing, because FlagsOf reads bytes 12..14
        // without a length check.
        return record.Length >= Size ? SizeOf(FlagsOf(record)) : 0;
    }

    /// <summary>The offset at which the body begins, in a record of the given <paramref name="flags"/> - 16, or 24 once <see cref="RecordFlags.HasXmax"/> is set.</summary>
    public static int BodyOffset(RecordFlags flags)
    {
        return SizeOf(flags);
    }

    /// <summary>The offset at which the body of the record in <paramref name="record"/> begins.</summary>
    public static int BodyOffset(ReadOnlySpan<byte> record)
    {
        return SizeOf(record);
    }

    /// <summary>The record-level flags of the record in <paramref name="record"/>.</summary>
    public static RecordFlags FlagsOf(ReadOnlySpan<byte> record)
    {
        // There is no length check here, so a span shorter than 14 bytes throws from the slice or
        // the read.
        return (RecordFlags)BinaryPrimitives.ReadUInt16LittleEndian(record.Slice(FlagsOffset));
    }

    /// <summary>The column count of the record in <paramref name="record"/>.</summary>
    public static ushort ColumnCountOf(ReadOnlySpan<byte> record)
    {
        return BinaryPrimitives.ReadUInt16LittleEndian(record.Slice(ColumnCountOffset));
    }

    /// <summary>The <c>xmin</c> of the record in <paramref name="record"/>.</summary>
    public static Xid XminOf(ReadOnlySpan<byte> record)
    {
        return new Xid(BinaryPrimitives.ReadUInt64LittleEndian(record.Slice(XminOffset)));
    }

    /// <summary>The schema version of the record in <paramref name="record"/>.</summary>
    public static uint SchemaIdOf(ReadOnlySpan<byte> record)
    {
        return BinaryPrimitives.ReadUInt32LittleEndian(record.Slice(SchemaIdOffset));
    }

    /// <summary>The <c>xmax</c> of the record in <paramref name="record"/> - <see cref="Xid.Invalid"/> when the record carries no xmax field.</summary>
    public static Xid XmaxOf(ReadOnlySpan<byte> record)
    {
        // A span under 16 bytes, or a header without HasXmax, reads as Invalid rather than
        // throwing.
        return record.Length >= Size && (FlagsOf(record) & RecordFlags.HasXmax) != 0
            ? new Xid(BinaryPrimitives.ReadUInt64LittleEndian(record.Slice(XmaxOffset)))
            : Xid.Invalid;
    }

    /// <summary>
    /// Stamps <paramref name="xmax"/> onto the record bytes in <paramref name="record"/>,
    /// in place, without rewriting any other byte. The record must already carry an xmax
    /// field - <see cref="RecordFlags.HasXmax"/>, expanded from 16 to 24 bytes by
    /// <see cref="ExpandWithXmax"/> - so stamping is a pure eight-byte overwrite of the
    /// xmax field at its fixed offset, never a record move.
    /// </summary>
    /// <param name="record">The record bytes.</param>
    /// <param name="xmax">The transaction that superseded this record.</param>
    /// <exception cref="InvalidOperationException"><paramref name="record"/> has no xmax field - expand it first, then stamp the result.</exception>
    public static void WriteXmax(Span<byte> record, Xid xmax)
    {
        // Stamping never widens the record. The flag must already be set so that bytes 16..24 are
        // xmax and not body.
        if ((FlagsOf(record) & RecordFlags.HasXmax) == 0)
        {
            throw new InvalidOperationException(
                "this record has no xmax field; expand it before stamping");
        }

        BinaryPrimitives.WriteUInt64LittleEndian(record.Slice(XmaxOffset), xmax.Value);
    }

    /// <summary>
    /// Returns a record's bytes with an <c>xmax</c> field present - the layout
    /// <see cref="WriteXmax"/> stamps a superseding transaction into. When
    /// <paramref name="record"/> already carries an xmax field it is returned as a copy with
    /// the xmax stamped in place (never changing length); otherwise a new buffer 8 bytes
    /// longer is built - the same first 16 bytes with <see cref="RecordFlags.HasXmax"/> set,
    /// the xmax written at its fixed offset, and the body copied wholesale after it. The
    /// result is returned as a detached <c>byte[]</c>.
    /// </summary>
    /// <param name="record">The record to expand; at least <see cref="Size"/> bytes.</param>
    /// <param name="xmax">The transaction that superseded (or deleted) this row.</param>
    /// <exception cref="ArgumentException"><paramref name="record"/> is shorter than <see cref="Size"/>.</exception>
    public static byte[] ExpandWithXmax(ReadOnlySpan<byte> record, Xid xmax)
    {
        if (record.Length < Size)
        {
            throw new ArgumentException(
                $"a record must be at least {Size} bytes, got {record.Length}",
                nameof(record));
        }

        RecordFlags flags = FlagsOf(record);
        if ((flags & RecordFlags.HasXmax) != 0)
        {
            // An already expanded record is copied, so the caller's span is never written and the
            // length stays the same.
            byte[] stampedAsIs = record.ToArray();
            WriteXmax(stampedAsIs, xmax);
            return stampedAsIs;
        }

        // The body starts at 16 in the short form and at 24 in the result. For example, a 40-byte
        // record has a 24-byte body and expands to 48 bytes.
        int shorterBody = Size;
        int bodyLength = record.Length - shorterBody;
        byte[] expanded = new byte[ExpandedSize + bodyLength];
        record.Slice(0, Size).CopyTo(expanded);
        // The copied header still has the old flags. HasXmax is ORed into the new buffer only, and
        // every other flag bit is kept.
        BinaryPrimitives.WriteUInt16LittleEndian(
            expanded.AsSpan(FlagsOffset),
            (ushort)((ushort)flags | (ushort)RecordFlags.HasXmax));
        BinaryPrimitives.WriteUInt64LittleEndian(expanded.AsSpan(XmaxOffset), xmax.Value);
        // The body lands after the 8-byte xmax gap, so every body byte shifts by exactly 8.
        record.Slice(shorterBody).CopyTo(expanded.AsSpan(ExpandedSize));
        return expanded;
    }

    /// <summary>Returns <see langword="true"/> when the record in <paramref name="record"/> is a forwarding stub.</summary>
    public static bool IsForwarded(ReadOnlySpan<byte> record)
    {
        return record.Length >= Size && (FlagsOf(record) & RecordFlags.Forwarded) != 0;
    }

    /// <summary>Returns <see langword="true"/> when the record in <paramref name="record"/> is a relocation stub.</summary>
    public static bool IsRelocation(ReadOnlySpan<byte> record)
    {
        return record.Length >= Size && (FlagsOf(record) & RecordFlags.Relocation) != 0;
    }

    /// <summary>
    /// Reads a forwarder stub's <paramref name="pageId"/> and <paramref name="slot"/> out
    /// of <paramref name="record"/>. Returns <see langword="false"/> when the record is not
    /// a forwarder carrying an xmax field, is shorter than <see cref="ForwarderSize"/>, or
    /// names no page.
    /// </summary>
    public static bool TryReadForwardTarget(ReadOnlySpan<byte> record, out PageId pageId, out ushort slot)
    {
        pageId = default;
        slot = 0;
        // The target is read at 24..30, which lies after xmax. Without HasXmax those bytes would
        // be body, so a forwarder must carry both flags.
        if (!IsForwarded(record) || (FlagsOf(record) & RecordFlags.HasXmax) == 0 || record.Length < ForwarderSize)
        {
            return false;
        }

        pageId = new PageId(BinaryPrimitives.ReadUInt32LittleEndian(record.Slice(ForwardPageOffset)));
        slot = BinaryPrimitives.ReadUInt16LittleEndian(record.Slice(ForwardSlotOffset));
        // pageId is still filled in, but page 0 is the None sentinel, so a stub naming it reports
        // false.
        return !pageId.IsNone;
    }

    /// <summary>
    /// Builds a forwarder stub's bytes: the 30-byte record (<see cref="ForwarderSize"/>)
    /// whose flags carry <see cref="RecordFlags.HasXmax"/> | <see cref="RecordFlags.Forwarded"/>,
    /// whose xmin and schema_id are the given ones, whose xmax field stamps
    /// <paramref name="xmax"/>, and whose body is the 6 bytes of
    /// <paramref name="targetPage"/> + <paramref name="targetSlot"/>. The result is a
    /// detached <c>byte[]</c> (same discipline as <see cref="ExpandWithXmax"/>).
    /// </summary>
    public static byte[] BuildForwarder(Xid xmin, Xid xmax, uint schemaId, PageId targetPage, ushort targetSlot)
    {
        var forwarder = new byte[ForwarderSize];
        // Initializers run in order. Flags must carry HasXmax before Xmax is assigned, or a
        // non-zero xmax would throw from the setter.
        var header = new RecordHeader(forwarder)
        {
            Xmin = xmin,
            SchemaId = schemaId,
            Flags = RecordFlags.HasXmax | RecordFlags.Forwarded,
            ColumnCount = 0,
            Xmax = xmax,
        };
        BinaryPrimitives.WriteUInt32LittleEndian(forwarder.AsSpan(ForwardPageOffset), targetPage.Value);
        BinaryPrimitives.WriteUInt16LittleEndian(forwarder.AsSpan(ForwardSlotOffset), targetSlot);
        return forwarder;
    }

    /// <summary>Stamps <see cref="RecordFlags.Relocation"/> onto a record's bytes in place.</summary>
    public static void MarkRelocation(Span<byte> record)
    {
        if (record.Length < Size)
        {
            throw new ArgumentException(
                $"a record must be at least {Size} bytes, got {record.Length}",
                nameof(record));
        }

        // The flag is ORed into the existing bits, so other flags survive, and marking twice
        // changes nothing.
        RecordFlags flags = FlagsOf(record) | RecordFlags.Relocation;
        BinaryPrimitives.WriteUInt16LittleEndian(record.Slice(FlagsOffset), (ushort)flags);
    }

    public RecordHeader(Span<byte> record)
    {
        // Only the 16-byte constant header is required. The xmax form is recognised later from
        // Flags.
        if (record.Length < Size)
        {
            throw new ArgumentException(
                $"a record must be at least {Size} bytes to hold a header, got {record.Length}",
                nameof(record));
        }

        _record = record;
    }

    /// <summary>The transaction id of the <c>INSERT</c> that created this record.</summary>
    public Xid Xmin
    {
        get => new(BinaryPrimitives.ReadUInt64LittleEndian(_record[XminOffset..]));
        set => BinaryPrimitives.WriteUInt64LittleEndian(_record[XminOffset..], value.Value);
    }

    /// <summary>
    /// The transaction id that superseded this record - <see cref="Xid.Invalid"/> when never
    /// superseded. Reading when <see cref="RecordFlags.HasXmax"/> is clear yields
    /// <see cref="Xid.Invalid"/>; writing a non-zero value to a record without the flag throws
    /// <see cref="InvalidOperationException"/>.
    /// </summary>
    public Xid Xmax
    {
        get => XmaxOf(_record);
        set
        {
            if ((Flags & RecordFlags.HasXmax) == 0)
            {
                // Zero is the Invalid value, and a record without the field already reads as
                // Invalid. Storing it is therefore a no-op rather than an error.
                if (value.IsInvalid || value.Value == 0)
                {
                    // A record without an xmax field already reads as invalid; nothing to record.
                    return;
                }

                throw new InvalidOperationException(
                    $"this record has no xmax field; expand it before stamping a non-zero xmax");
            }

            BinaryPrimitives.WriteUInt64LittleEndian(_record[XmaxOffset..], value.Value);
        }
    }

    /// <summary>
    /// The schema version this record was written under, at bytes 8..12 of the 16-byte
    /// constant header.
    /// </summary>
    public uint SchemaId
    {
        get => BinaryPrimitives.ReadUInt32LittleEndian(_record[SchemaIdOffset..]);
        set => BinaryPrimitives.WriteUInt32LittleEndian(_record[SchemaIdOffset..], value);
    }

    public RecordFlags Flags
    {
        get => (RecordFlags)BinaryPrimitives.ReadUInt16LittleEndian(_record[FlagsOffset..]);
        set => BinaryPrimitives.WriteUInt16LittleEndian(_record[FlagsOffset..], (ushort)value);
    }

    public ushort ColumnCount
    {
        get => BinaryPrimitives.ReadUInt16LittleEndian(_record[ColumnCountOffset..]);
        set => BinaryPrimitives.WriteUInt16LittleEndian(_record[ColumnCountOffset..], value);
    }

    /// <summary>Returns <see langword="true"/> when <see cref="RecordFlags.HasColumns"/> is set.</summary>
    public bool HasColumns => (Flags & RecordFlags.HasColumns) != 0;

    /// <summary>Returns <see langword="true"/> when <see cref="RecordFlags.HasPayload"/> is set.</summary>
    public bool HasPayload => (Flags & RecordFlags.HasPayload) != 0;

    /// <summary>Returns <see langword="true"/> when this record has been superseded by a later transaction (<see cref="Xmax"/> is not <see cref="Xid.Invalid"/>).</summary>
    public bool IsSuperseded => !Xmax.IsInvalid;

    /// <summary>The record's body - the bytes after the header, regardless of which xmax form the header takes.</summary>
    public Span<byte> Body => _record[SizeOf(Flags)..];
}
