using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;
using AlnoVio.Json;
using AlnoVio.Primitives;
using AlnoVio.Values;

namespace AlnoVio.Records;

/// <summary>
/// Reads record fields and native-completion values (spec §5.2).
///
/// Algorithm: look the path up in the record's schema; a pinned path reads its
/// fixed slot (O(1)). Failing that, binary-search the payload's member directory
/// (O(log n)). Failing that, the answer is absent (spec §3.1).
///
/// Record bytes may come straight out of a caller-supplied buffer or a buffer-pool
/// lease, so the reader never retains them past a call; string values are copied to
/// a managed string and cannot alias the buffer (spec §3.1 "use-after-recycle").
/// </summary>
public static class RecordAccessor
{
    /// <summary>Gets a field's value, including native completions if added.</summary>
    /// <param name="record">The record's bytes. Not retained.</param>
    /// <param name="schema">The record's own schema version.</param>
    /// <param name="path">The field to read.</param>
    /// <param name="value">Receives the value when the return is true.</param>
    public static bool TryGetValue(ReadOnlySpan<byte> record, RecordSchema schema, PathId path, out ElvitiaValue value)
    {
        // All record-bound reads below are borrowed, so nothing is kept once the call returns. A
        // record shorter than its header answers absent rather than throwing.
        ArgumentNullException.ThrowIfNull(schema);
        value = ElvitiaValue.Undefined;
        if (record.Length < RecordHeader.Size)
            return false;

        // The flags and column count come from this record's own header, not the schema. A record
        // written under fewer columns keeps its smaller count, and the slot < columns test below
        // skips slots it never had.
        RecordFlags flags = RecordHeader.FlagsOf(record);
        ushort columns = RecordHeader.ColumnCountOf(record);

        // Pinned path: O(1) slot read. A null slot falls through to the payload.
        if ((flags & RecordFlags.HasColumns) != 0 && schema.TryGetSlot(path, out int slot) && slot < columns)
        {
            // False here only means the slot is null or its descriptor points outside the record.
            // The path may still be in the payload, so the lookup continues.
            if (TryReadColumn(record, schema, slot, out value)) return true;
        }

        if ((flags & RecordFlags.HasPayload) == 0) return false;
        // With the overflow flag set, the payload region holds a reference, not DJSON. Reading it
        // as DJSON would return garbage, so this throws before any payload read.
        ThrowIfOverflowed(flags);
        ReadOnlySpan<byte> payload = GetPayload(record, schema, columns);
        // An empty payload region, for example when the columns end exactly at the record end,
        // means absent.
        if (payload.IsEmpty) return false;

        // The member directory is shared with the native encoding: one
        // search, no Value materialization to look one field up.
        if (!DjsonReader.TryGetMember(payload, path, out ReadOnlySpan<byte> encoded)) return false;
        value = DjsonReader.Decode(encoded);
        return true;
    }

    /// <summary>
    /// Gets a field's value given an already-resolved payload of this record, for
    /// an overflowed payload (spec §5.5): no reconstruction, the reference is never
    /// decoded as a payload, the resolved bytes are read directly. For a
    /// non-overflowed record <paramref name="resolvedPayload"/> should be empty and
    /// this behaves like <see cref="TryGetValue"/>. <paramref name="resolvedPayload"/>
    /// is not retained.
    /// </summary>
    public static bool TryGetResolvedValue(ReadOnlySpan<byte> record, RecordSchema schema, PathId path, ReadOnlySpan<byte> resolvedPayload, out ElvitiaValue value)
    {
        ArgumentNullException.ThrowIfNull(schema);
        value = ElvitiaValue.Undefined;
        if (record.Length >= RecordHeader.Size)
        {
            RecordFlags flags = RecordHeader.FlagsOf(record);
            ushort columns = RecordHeader.ColumnCountOf(record);

            // A pinned slot read is independent of the resolved payload; try it
            // first, then the resolved payload.
            if ((flags & RecordFlags.HasColumns) != 0 && schema.TryGetSlot(path, out int slot) && slot < columns
                && TryReadColumn(record, schema, slot, out value))
                return true;

            // An overflowed record never has its own payload region read here. With no resolved
            // bytes the answer is absent, not an exception.
            if ((flags & RecordFlags.PayloadOverflow) != 0)
            {
                if (resolvedPayload.IsEmpty)
                    return false;
                if (!DjsonReader.TryGetMember(resolvedPayload, path, out ReadOnlySpan<byte> resolved))
                    return false;
                value = DjsonReader.Decode(resolved);
                return true;
            }
        }

        // For a non-overflowed record, or a record shorter than its header, non-empty resolved
        // bytes are read in place of the record's own payload.
        if (!resolvedPayload.IsEmpty)
        {
            if (!DjsonReader.TryGetMember(resolvedPayload, path, out ReadOnlySpan<byte> member))
                return false;
            value = DjsonReader.Decode(member);
            return true;
        }

        // TryGetValue repeats the column check. That costs one extra slot lookup but keeps the
        // payload path in a single place.
        return TryGetValue(record, schema, path, out value);
    }

    /// <summary>Gets a field's type code without decoding its value.</summary>
    public static ElvitiaTypeCode GetTypeCode(ReadOnlySpan<byte> record, RecordSchema schema, PathId path)
    {
        ArgumentNullException.ThrowIfNull(schema);
        if (record.Length < RecordHeader.Size)
            return ElvitiaTypeCode.Undefined;

        RecordFlags flags = RecordHeader.FlagsOf(record);
        ushort columns = RecordHeader.ColumnCountOf(record);
        // A non-null pinned slot reports the schema's declared column type, so the column data is
        // never decoded.
        if ((flags & RecordFlags.HasColumns) != 0 && schema.TryGetSlot(path, out int slot) && slot < columns
            && !IsColumnNull(record, schema, slot))
            return schema.Columns[slot].TypeCode;

        if ((flags & RecordFlags.HasPayload) == 0)
            return ElvitiaTypeCode.Undefined;
        ThrowIfOverflowed(flags);
        ReadOnlySpan<byte> payload = GetPayload(record, schema, columns);
        return payload.IsEmpty || !DjsonReader.TryGetMemberTypeCode(payload, path, out ElvitiaTypeCode type)
            ? ElvitiaTypeCode.Undefined
            : type;
    }

    /// <summary>
    /// True when the record's payload is in overflow pages and the reference occupies
    /// the payload region (not DJSON). The caller must reconstruct the payload (spec
    /// §5.5) before any DJSON read. A reference-read of an overflowed record's payload
    /// is a programming error and throws.
    /// </summary>
    public static bool IsPayloadOverflowed(ReadOnlySpan<byte> record) =>
        record.Length >= RecordHeader.Size && (RecordHeader.FlagsOf(record) & RecordFlags.PayloadOverflow) != 0;

    /// <summary>
    /// The record's DJSON payload (spec §5.1), or an empty span when the record has no
    /// payload. Throws when the payload is overflowed (the reference then occupies the
    /// payload region, not DJSON — use <see cref="GetPayloadReference"/> or reconstruct).
    /// </summary>
    public static ReadOnlySpan<byte> GetPayload(ReadOnlySpan<byte> record, RecordSchema schema)
    {
        ArgumentNullException.ThrowIfNull(schema);
        if (record.Length < RecordHeader.Size)
            return default;
        RecordFlags flags = RecordHeader.FlagsOf(record);
        if ((flags & RecordFlags.HasPayload) == 0)
            return default;
        ThrowIfOverflowed(flags);
        return GetPayload(record, schema, RecordHeader.ColumnCountOf(record));
    }

    /// <summary>The overflow reference occupying an overflowed payload's region (spec §5.5).</summary>
    public static ReadOnlySpan<byte> GetPayloadReference(ReadOnlySpan<byte> record, RecordSchema schema)
    {
        ArgumentNullException.ThrowIfNull(schema);
        if (!IsPayloadOverflowed(record))
            return default;
        return GetPayload(record, schema, RecordHeader.ColumnCountOf(record));
    }

    private static void ThrowIfOverflowed(RecordFlags flags)
    {
        if ((flags & RecordFlags.PayloadOverflow) != 0)
            throw new InvalidOperationException("the payload is in overflow pages; resolve it through the store rather than reading the record's blob reference as DJSON");
    }

    /// <summary>
    /// Merges pinned column values into a resolved payload's map, so a caller replacing
    /// the payload (e.g. <c>$set</c>) does not silently drop pinned columns. Pinned
    /// columns take precedence on conflict; members are emitted in path order.
    /// Returns the payload unchanged when the record has no pinned columns.
    /// </summary>
    public static ElvitiaValue WithPinnedMembers(ElvitiaValue payload, ReadOnlySpan<byte> record, RecordSchema schema)
    {
        ArgumentNullException.ThrowIfNull(schema);
        if (schema.ColumnCount == 0 || record.Length < RecordHeader.Size)
            return payload;
        if ((RecordHeader.FlagsOf(record) & RecordFlags.HasColumns) == 0)
            return payload;
        ushort columnCount = RecordHeader.ColumnCountOf(record);
        bool anyPinned = false;
        // Scanning for any non-null slot first means a record whose pinned columns are all null
        // returns the payload as is, with no list or object allocated.
        for (int slot = 0; slot < columnCount && slot < schema.ColumnCount; slot++)
            if (!IsColumnNull(record, schema, slot)) { anyPinned = true; break; }
        if (!anyPinned)
            return payload;

        List<KeyValuePair<PathId, ElvitiaValue>> members = new(schema.ColumnCount);
        if (payload.TypeCode == ElvitiaTypeCode.Object)
            members.AddRange(payload.AsObject);

        foreach (PinnedColumn column in schema.Columns)
        {
            if (!schema.TryGetSlot(column.Path, out int columnSlot) || columnSlot >= columnCount
                || !TryReadColumn(record, schema, columnSlot, out ElvitiaValue value) || value.IsUndefined)
                continue;
            // A linear search is acceptable because only pinned paths are merged. The column value
            // overwrites a payload member of the same path.
            int existing = members.FindIndex(member => member.Key == column.Path);
            if (existing >= 0)
                members[existing] = new KeyValuePair<PathId, ElvitiaValue>(column.Path, value);
            else
                members.Add(new KeyValuePair<PathId, ElvitiaValue>(column.Path, value));
        }

        if (members.Count == 0)
            return payload;
        // Sorting by path value restores the path order that the object encoding expects after
        // appends.
        members.Sort(static (left, right) => left.Key.Value.CompareTo(right.Key.Value));
        return ElvitiaValue.FromObject(members);
    }

    /// <summary>All paths the record carries: pinned columns plus payload members.</summary>
    public static PathId[] GetBoundPaths(ReadOnlySpan<byte> record, RecordSchema schema)
    {
        ArgumentNullException.ThrowIfNull(schema);
        if (record.Length < RecordHeader.Size)
            return Array.Empty<PathId>();

        RecordFlags flags = RecordHeader.FlagsOf(record);
        ushort columns = RecordHeader.ColumnCountOf(record);
        List<PathId> paths = new();

        if ((flags & RecordFlags.HasColumns) != 0)
            for (int slot = 0; slot < columns && slot < schema.ColumnCount; slot++)
                if (!IsColumnNull(record, schema, slot))
                    paths.Add(schema.Columns[slot].Path);

        if ((flags & RecordFlags.HasPayload) != 0)
        {
            ThrowIfOverflowed(flags);
            ReadOnlySpan<byte> payload = GetPayload(record, schema, columns);
            if (!payload.IsEmpty)
                paths.AddRange(DjsonReader.GetMemberPaths(payload));
        }

        // Column paths and payload paths are gathered separately, so they are sorted together here
        // to return one path-ordered array.
        paths.Sort(static (a, b) => a.Value.CompareTo(b.Value));
        return paths.ToArray();
    }

    /// <summary>Size in bytes of one column slot descriptor (data offset and length).</summary>
    public const int SlotDescriptorSize = 4;

    /// <summary>
    /// Returns a borrow into the record buffer for the path's DJSON value.
    /// </summary>
    public static bool TryGetValueSpan(ReadOnlySpan<byte> record, RecordSchema schema, PathId path,
        out ReadOnlySpan<byte> valueSpan)
    {
        ArgumentNullException.ThrowIfNull(schema);
        valueSpan = default;
        if (record.Length < RecordHeader.Size)
            return false;
        RecordFlags flags = RecordHeader.FlagsOf(record);
        ushort columns = RecordHeader.ColumnCountOf(record);
        // The span borrows the record buffer and is valid only while that buffer is. Copy it
        // before the buffer is returned or reused.
        if ((flags & RecordFlags.HasColumns) != 0 && schema.TryGetSlot(path, out int slot) && slot < columns
            && TryGetColumnSpan(record, schema, slot, out valueSpan))
            return true;
        if ((flags & RecordFlags.HasPayload) == 0)
            return false;
        ThrowIfOverflowed(flags);
        ReadOnlySpan<byte> payload = GetPayload(record, schema, columns);
        return !payload.IsEmpty && DjsonReader.TryGetMember(payload, path, out valueSpan);
    }

    /// <summary>Returns the string payload inside the record without allocating.</summary>
    public static bool TryGetUtf8Payload(ReadOnlySpan<byte> record, RecordSchema schema, PathId path,
        out ReadOnlySpan<byte> utf8)
    {
        utf8 = default;
        return TryGetValueSpan(record, schema, path, out ReadOnlySpan<byte> vs) &&
               DjsonReader.TryGetUtf8Payload(vs, out utf8);
    }

    /// <summary>Returns an Int64 column at <paramref name="slot"/>.</summary>
    public static bool TryGetInt64AtSlot(ReadOnlySpan<byte> record, RecordSchema schema, int slot, out long value)
    {
        value = 0;
        // Nine bytes means one tag byte followed by an 8-byte little-endian integer. Any other tag
        // or a shorter slot is rejected.
        if (!TryGetColumnSpan(record, schema, slot, out ReadOnlySpan<byte> data) || data.Length < 9 || data[0] != 0x30)
            return false;
        value = BinaryPrimitives.ReadInt64LittleEndian(data[1..]);
        return true;
    }

    /// <summary>Returns a string column as a new managed string.</summary>
    public static bool TryGetStringAtSlot(ReadOnlySpan<byte> record, RecordSchema schema, int slot, out string text)
    {
        text = "";
        if (!TryGetColumnUtf8(record, schema, slot, out ReadOnlySpan<byte> u8))
            return false;
        // An empty string is returned without calling the decoder.
        text = u8.Length == 0 ? "" : Encoding.UTF8.GetString(u8);
        return true;
    }

    /// <summary>Returns a column's string payload as a span into the record (no allocation, no copy).</summary>
    public static bool TryGetColumnUtf8(ReadOnlySpan<byte> record, RecordSchema schema, int slot,
        out ReadOnlySpan<byte> utf8)
    {
        utf8 = default;
        return TryGetColumnSpan(record, schema, slot, out ReadOnlySpan<byte> data) &&
               DjsonReader.TryGetUtf8Payload(data, out utf8);
    }

    /// <summary>Decodes the slot value from the record bytes (native completion §5.2).</summary>
    private static bool TryReadColumn(ReadOnlySpan<byte> record, RecordSchema schema, int slot, out ElvitiaValue value)
    {
        value = ElvitiaValue.Undefined;
        if (!TryGetColumnSpan(record, schema, slot, out ReadOnlySpan<byte> data))
            return false;
        value = DjsonReader.Decode(data);
        return true;
    }

    private static bool TryGetColumnSpan(ReadOnlySpan<byte> record, RecordSchema schema, int slot,
        out ReadOnlySpan<byte> data)
    {
        data = default;
        ushort columnCount = RecordHeader.ColumnCountOf(record);
        if (slot >= columnCount || (RecordHeader.FlagsOf(record) & RecordFlags.HasColumns) == 0
            || IsColumnNull(record, schema, slot))
            return false;
        int nullBitmapBytes = NullBitmapBytesFor(columnCount);
        int bodyOffset = RecordHeader.BodyOffset(record);
        // Each slot has a 4-byte descriptor (SlotDescriptorSize) after the null bitmap. For
        // example, with 3 columns the bitmap is 1 byte, so slot 2's descriptor starts at body + 1
        // + 8.
        int slotOffset = bodyOffset + nullBitmapBytes + slot * 4;
        if (slotOffset + 4 > record.Length)
            return false;
        ushort rel = BinaryPrimitives.ReadUInt16LittleEndian(record.Slice(slotOffset));
        ushort len = BinaryPrimitives.ReadUInt16LittleEndian(record.Slice(slotOffset + 2));
        // The descriptor offset is relative to the start of column data, which follows every
        // descriptor. For example, with 3 columns and rel 9, data starts at body + 1 + 12 + 9.
        int start = bodyOffset + nullBitmapBytes + columnCount * 4 + rel;
        if (start + len > record.Length)
            return false;
        data = record.Slice(start, len);
        return true;
    }

    private static bool IsColumnNull(ReadOnlySpan<byte> record, RecordSchema schema, int slot)
    {
        // Bits are least-significant first. For example, slot 10 is bit 2 of bitmap byte 1. A set
        // bit means present.
        int bitmap = RecordHeader.BodyOffset(record) + slot / 8;
        // A bitmap byte past the record end counts as null, so a truncated record reads as having
        // no value there.
        if (bitmap >= record.Length)
            return true;
        return (record[bitmap] & (1 << (slot % 8))) == 0;
    }

    /// <summary>
    /// Rounds up to whole bytes. For example, 8 columns need 1 byte, 9 need 2, and 0 need none.
    /// </summary>
    private static int NullBitmapBytesFor(int columnCount) => (columnCount + 7) / 8;

    private static ReadOnlySpan<byte> GetPayload(ReadOnlySpan<byte> record, RecordSchema schema, ushort columnCount)
    {
        int bodyOffset = RecordHeader.BodyOffset(record);
        if (columnCount > 0)
        {
            int nullBitmapBytes = NullBitmapBytesFor(columnCount);
            int columnsStart = bodyOffset + nullBitmapBytes + columnCount * 4;
            int columnDataOffset = RecordHeader.BodyOffset(record);
            int maxColumnEnd = 0;
            for (int slot = 0; slot < columnCount; slot++)
            {
                int slotOffset = columnDataOffset + nullBitmapBytes + slot * 4;
                if (slotOffset + 4 > record.Length)
                    break;
                ushort rel = BinaryPrimitives.ReadUInt16LittleEndian(record.Slice(slotOffset));
                ushort len = BinaryPrimitives.ReadUInt16LittleEndian(record.Slice(slotOffset + 2));
                // The payload starts after the furthest column end, not after the sum of lengths.
                // Null slots have zeroed descriptors and add 0. For example, columns (rel 0, len
                // 9) and (rel 9, len 5) put the payload 14 bytes past the descriptors.
                maxColumnEnd = Math.Max(maxColumnEnd, rel + len);
            }
            bodyOffset = columnsStart + maxColumnEnd;
        }
        // An offset at or past the end yields an empty span, which callers treat as no payload.
        return bodyOffset < record.Length ? record.Slice(bodyOffset) : default;
    }
}
