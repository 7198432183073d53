using AlnoVio.Heap;
using AlnoVio.Json;
using AlnoVio.Primitives;
using AlnoVio.Records;
using AlnoVio.Sql.Catalog;
using AlnoVio.Values;

namespace AlnoVio.Execution;

/// <summary>
/// Rebuilds table rows from a stored record's bytes. Each table column gets one value.
/// The document column is decoded from the payload when asked, and is
/// <see cref="ElvitiaValue.Undefined"/> otherwise. Every other column is read as a member.
/// A payload that overflowed to the heap is pulled in once, when a needed member is not
/// held inline.
/// </summary>
internal static class SeekRow
{
    /// <summary>
    /// Allocates a fresh full-width row and fills it through <see cref="Fill"/>.
    /// </summary>
    public static ElvitiaValue[] Build(
        ReadOnlySpan<byte> record,
        RecordSchema schema,
        CatalogTable table,
        HeapFile heap,
        bool materialiseDocument,
        bool[]? columnMask,
        ref long membersRead)
    {
        var values = new ElvitiaValue[table.Columns.Count];
        Fill(values, record, schema, table, heap, materialiseDocument, columnMask, ref membersRead);
        return values;
    }

    /// <summary>
    /// Reads only the given column slots, one value per slot in slot order. An out-of-range
    /// slot throws.
    /// </summary>
    public static ElvitiaValue[] BuildProjected(
        ReadOnlySpan<int> slots, ReadOnlySpan<byte> record, RecordSchema schema,
        CatalogTable table, HeapFile heap, bool materialiseDocument, ref long membersRead)
    {
        var columns = table.Columns;
        var values = new ElvitiaValue[slots.Length];
        // The probe runs once, before any slot is read, so an overflowed payload is pulled from
        // the heap at most once per row and shared by every slot.
        byte[]? spilled = SpillIfNeeded(heap, record, schema, table, slots, materialiseDocument);
        for (int s = 0; s < slots.Length; s++)
        {
            values[s] = ReadProjectedSlot(
                slots[s], columns, table, record, schema, spilled, materialiseDocument, ref membersRead);
        }
        return values;
    }

    /// <summary>
    /// The single-slot form of <see cref="BuildProjected"/>.
    /// </summary>
    public static ElvitiaValue BuildProjectedOne(
        int slot, ReadOnlySpan<byte> record, RecordSchema schema,
        CatalogTable table, HeapFile heap, bool materialiseDocument, ref long membersRead)
    {
        int only = slot;
        // `only` is a local so a one-element span can point at it. This lets the single slot go
        // through the same spill probe as a slot list.
        byte[]? spilled = SpillIfNeeded(heap, record, schema, table, new ReadOnlySpan<int>(in only), materialiseDocument);
        return ReadProjectedSlot(slot, table.Columns, table, record, schema, spilled, materialiseDocument, ref membersRead);
    }

    /// <summary>Reads one slot for <see cref="BuildProjected"/>. The document column is
    /// Undefined when materialiseDocument is off, which is the same shape
    /// <see cref="Fill"/> applies. Every other slot is read as a member. An out-of-range
    /// index throws, with the slot index in the message.</summary>
    private static ElvitiaValue ReadProjectedSlot(
        int index, IReadOnlyList<CatalogColumn> columns, CatalogTable table,
        ReadOnlySpan<byte> record, RecordSchema schema, byte[]? spilled,
        bool materialiseDocument, ref long membersRead)
    {
        // The unsigned cast turns a negative index into a large value, so one comparison rejects
        // both ends.
        if ((uint)index >= (uint)columns.Count)
        {
            throw new ArgumentOutOfRangeException(
                nameof(index), $"slot {index} is outside table width {columns.Count}");
        }
        // The document column is found by reference to the catalog's column object, not by path or
        // name.
        if (ReferenceEquals(columns[index], table.DocumentColumn))
        {
            return materialiseDocument ? DecodePayload(record, schema, spilled) : ElvitiaValue.Undefined;
        }
        membersRead++;
        return ReadMember(record, schema, columns[index].Path, spilled);
    }

    /// <summary>
    /// Fills a full-width row. The document column holds the decoded payload when
    /// <paramref name="materialiseDocument"/> is set, and Undefined otherwise. Every other
    /// column is read as a member. When <paramref name="columnMask"/> is given, a column
    /// outside the mask gets Undefined and costs no read. A null mask means every column.
    /// </summary>
    public static void Fill(
        ElvitiaValue[] values,
        ReadOnlySpan<byte> record,
        RecordSchema schema,
        CatalogTable table,
        HeapFile heap,
        bool materialiseDocument,
        bool[]? columnMask,
        ref long membersRead)
    {
        ArgumentNullException.ThrowIfNull(values);
        var columns = table.Columns;
        byte[]? spilled = SpillIfNeeded(heap, record, schema, table, materialiseDocument, columnMask);
        for (int c = 0; c < columns.Count; c++)
        {
            if (ReferenceEquals(columns[c], table.DocumentColumn))
            {
                values[c] = materialiseDocument ? DecodePayload(record, schema, spilled) : ElvitiaValue.Undefined;
                continue;
            }
            // The mask is indexed by column position, so a non-null mask must be at least as long
            // as the table is wide. The document column is handled above, so the mask never blanks
            // it.
            if (columnMask is not null && !columnMask[c])
            {
                values[c] = ElvitiaValue.Undefined;
                continue;
            }
            values[c] = ReadMember(record, schema, columns[c].Path, spilled);
            membersRead++;
        }
    }

    /// <summary>
    /// This has the same shape as Fill, but column c of the row is written into the batch at
    /// position `row`. The batch must be exactly as wide as the table.
    /// </summary>
    public static void FillBatchRow(
        Vectorized.RowBatch batch,
        int row,
        ReadOnlySpan<byte> record,
        RecordSchema schema,
        CatalogTable table,
        HeapFile heap,
        bool materialiseDocument,
        bool[]? columnMask,
        ref long membersRead)
    {
        ArgumentNullException.ThrowIfNull(batch);
        var columns = table.Columns;
        if (batch.Width != columns.Count)
        {
            throw new ArgumentException(
                $"batch width {batch.Width} does not match table width {columns.Count}", nameof(batch));
        }
        byte[]? spilled = SpillIfNeeded(heap, record, schema, table, materialiseDocument, columnMask);
        for (int c = 0; c < columns.Count; c++)
        {
            if (ReferenceEquals(columns[c], table.DocumentColumn))
            {
                batch.Set(c, row, materialiseDocument ? DecodePayload(record, schema, spilled) : ElvitiaValue.Undefined);
                continue;
            }
            if (columnMask is not null && !columnMask[c])
            {
                batch.Set(c, row, ElvitiaValue.Undefined);
                continue;
            }
            batch.Set(c, row, ReadMember(record, schema, columns[c].Path, spilled));
            membersRead++;
        }
    }

    private static ElvitiaValue DecodePayload(ReadOnlySpan<byte> record, RecordSchema schema, byte[]? spilled)
    {
        // An empty spilled array means the heap returned no payload bytes, so the document is
        // Undefined. Pinned members are still applied.
        if (spilled is not null)
        {
            return RecordAccessor.WithPinnedMembers(
                spilled.Length == 0
                    ? ElvitiaValue.Undefined
                    : DjsonReader.Decode(spilled),
                record, schema);
        }
        // The record overflowed, but no payload was pulled or the heap returned none. The document
        // is then only its pinned members over Undefined.
        if (RecordAccessor.IsPayloadOverflowed(record))
        {
            return RecordAccessor.WithPinnedMembers(ElvitiaValue.Undefined, record, schema);
        }
        var payload = RecordAccessor.GetPayload(record, schema);
        return RecordAccessor.WithPinnedMembers(
            payload.IsEmpty ? ElvitiaValue.Undefined : DjsonReader.Decode(payload),
            record, schema);
    }

    private static byte[]? SpillIfNeeded(
        HeapFile heap,
        ReadOnlySpan<byte> record,
        RecordSchema schema,
        CatalogTable table,
        bool materialiseDocument,
        bool[]? columnMask)
    {
        // A record held fully inline never touches the heap.
        if (!RecordAccessor.IsPayloadOverflowed(record))
            return null;
        // A materialised document needs the whole payload, so the member probing is skipped.
        if (materialiseDocument)
            return heap.TryResolvePayload(record, schema);
        var columns = table.Columns;
        for (int c = 0; c < columns.Count; c++)
        {
            if (ReferenceEquals(columns[c], table.DocumentColumn))
                continue;
            if (columnMask is not null && !columnMask[c])
                continue;
            // The default spill makes this ask whether the member can be read from the inline
            // bytes alone. The first miss pulls the payload and ends the probe.
            if (!RecordAccessor.TryGetResolvedValue(record, schema, columns[c].Path, default, out _))
                return heap.TryResolvePayload(record, schema);
        }

        return null;
    }

    /// <summary>The spill probe for a set of projected slots. Out-of-range slots are
    /// skipped. The document slot forces the heap pull only when it is to be materialised.
    /// Any other slot forces it when its member is not held inline.
    /// </summary>
    private static byte[]? SpillIfNeeded(
        HeapFile heap, ReadOnlySpan<byte> record, RecordSchema schema, CatalogTable table,
        ReadOnlySpan<int> slots, bool materialiseDocument)
    {
        if (!RecordAccessor.IsPayloadOverflowed(record))
            return null;
        var columns = table.Columns;
        for (int s = 0; s < slots.Length; s++)
        {
            var i = slots[s];
            // An out-of-range slot is skipped here. ReadProjectedSlot throws for it afterwards.
            if ((uint)i >= (uint)columns.Count)
                continue;
            if (ReferenceEquals(columns[i], table.DocumentColumn))
            {
                if (materialiseDocument)
                    return heap.TryResolvePayload(record, schema);
                continue;
            }

            if (!RecordAccessor.TryGetResolvedValue(record, schema, columns[i].Path, default, out _))
                return heap.TryResolvePayload(record, schema);
        }

        return null;
    }

    /// <summary>Reads one member, using the spilled payload when there is one. A member
    /// that cannot be resolved reads as Undefined.</summary>
    private static ElvitiaValue ReadMember(
        ReadOnlySpan<byte> record, RecordSchema schema, PathId path, byte[]? spilled)
    {
        // With no spill, an empty array is passed, so only inline bytes are read.
        if (!RecordAccessor.TryGetResolvedValue(record, schema, path, spilled ?? Array.Empty<byte>(), out var value))
            return ElvitiaValue.Undefined;
        return value;
    }
}
