/*
 * Converts between table rows and member lists keyed by path, and encodes such lists as heap
 * records. Existing merges a row's document-column object with its typed columns into one list.
 * Set, Add and Lookup read and edit that list by linear search, so each path should appear at most
 * once. Validate checks NOT NULL columns. Build and BuildPooled then encode the list through Fill,
 * which puts each member either in a typed slot or in a loose payload object, and moves large
 * columns into the payload until the record is estimated to fit a page.
 */
using AlnoVio.Json;
using AlnoVio.Heap;
using AlnoVio.Paging;
using AlnoVio.Primitives;
using AlnoVio.Records;
using AlnoVio.Sql.Catalog;
using AlnoVio.Transactions;
using AlnoVio.Values;

namespace AlnoVio.Execution;

/// <summary>Reading and writing DJON-shaped rows against a table's record schema.</summary>
internal static class RecordShape
{
    /// <summary>
    /// Starts from a list made by ToList over the document column's object, then overlays each
    /// typed column with Set. A typed value therefore replaces a payload member at the same path,
    /// while an undefined typed value leaves the payload member in place. The offset shifts every
    /// column ordinal when the row carries more than this table's columns.
    /// </summary>
    public static List<KeyValuePair<PathId, ElvitiaValue>> Existing(CatalogTable table, Row row, int offset)
    {
        List<KeyValuePair<PathId, ElvitiaValue>> members;
        var document = table.DocumentColumn;
        // With no document column, or a payload that is not an object, the list starts empty,
        // sized for the typed columns.
        var payload = document == null ? ElvitiaValue.Undefined : row[offset + document.Ordinal];
        if (payload.TypeCode == ElvitiaTypeCode.Object)
            members = payload.AsObject.ToList();
        else
            members = new List<KeyValuePair<PathId, ElvitiaValue>>(table.Columns.Count);

        foreach (var column in table.Columns)
        {
            // The document column was already expanded above, so it is not added again as a member
            // of its own.
            if (column == table.DocumentColumn) continue;
            var value = row[offset + column.Ordinal];
            if (!value.IsUndefined)
                Set(members, column.Path, value);
        }
        return members;
    }

    /// <summary>
    /// Output follows the order of the requested columns, not the order of the members. A path
    /// missing from the members yields Null.
    /// </summary>
    public static Row ProjectReturning(IReadOnlyList<CatalogColumn> columns, List<KeyValuePair<PathId, ElvitiaValue>> members)
    {
        if (columns.Count == 1)
            return Row.Single(Lookup(members, columns[0].Path));

        var values = new ElvitiaValue[columns.Count];
        for (var index = 0; index < columns.Count; index++)
            values[index] = Lookup(members, columns[index].Path);
        return new Row(values);
    }

    /// <summary>
    /// Linear scan in which the first match wins. An absent path gives Null rather than Undefined.
    /// </summary>
    private static ElvitiaValue Lookup(List<KeyValuePair<PathId, ElvitiaValue>> members, PathId path)
    {
        for (var index = 0; index < members.Count; index++)
            if (members[index].Key == path)
                return members[index].Value;
        return ElvitiaValue.Null;
    }

    /// <summary>
    /// An existing path is replaced in place, so its position in the list is kept. A new path is
    /// appended at the end.
    /// </summary>
    public static void Set(List<KeyValuePair<PathId, ElvitiaValue>> members, PathId path, ElvitiaValue value)
    {
        for (var index = 0; index < members.Count; index++)
        {
            if (members[index].Key != path) continue;
            members[index] = new KeyValuePair<PathId, ElvitiaValue>(path, value);
            return;
        }
        members.Add(new KeyValuePair<PathId, ElvitiaValue>(path, value));
    }

    /// <summary>
    /// Adds a member known to be absent, without the search that Set does.
    /// </summary>
    public static void Add(List<KeyValuePair<PathId, ElvitiaValue>> members, PathId path, ElvitiaValue value)
    {
        // No search is made, so calling this for a path already present leaves a duplicate, and
        // Lookup, Set and ValidateRequired then see only the earlier entry.
        members.Add(new KeyValuePair<PathId, ElvitiaValue>(path, value));
    }

    public static void Validate(CatalogTable table, List<KeyValuePair<PathId, ElvitiaValue>> members)
    {
        ValidateRequired(table.RequiredColumns, members, table.QualifiedName);
    }

    /// <summary>
    /// Rejects a row that leaves a NOT NULL column null or absent.
    /// </summary>
    public static void ValidateRequired(IReadOnlyList<CatalogColumn> required,
        List<KeyValuePair<PathId, ElvitiaValue>> members, string qualifiedName)
    {
        for (var index = 0; index < required.Count; index++)
        {
            var column = required[index];
            var found = false;
            // Only the first member with the column's path decides. A null-like or undefined value
            // counts the same as an absent member. The exception is thrown at the first required
            // column that fails.
            for (var member = 0; member < members.Count; member++)
            {
                if (members[member].Key != column.Path) continue;
                found = !members[member].Value.IsNullLike && !members[member].Value.IsUndefined;
                break;
            }
            if (!found)
                throw new ElvitiaQueryException(
                    $"column '{column.Name}' of '{qualifiedName}' does not allow nulls, and this " +
                    $"row leaves it null or absent");
        }
    }

    public static byte[] Build(List<KeyValuePair<PathId, ElvitiaValue>> members,
        ElvitiaTransaction transaction, HeapFile heap, RecordBuilder? builder = null,
        ReadOnlySpan<byte> previousRecord = default)
    {
        var schema = heap.Schema;
        builder ??= new RecordBuilder(schema);
        // The check uses reference identity, so a builder made for an equal but separate schema
        // object is still rejected.
        if (!ReferenceEquals(builder.Schema, schema))
            throw new ArgumentException($"builder is for schema {builder.Schema.SchemaId}, heap is {schema.SchemaId}", nameof(builder));

        // Fill clears the builder before use, so a caller can reuse one builder across rows.
        var hasPayload = Fill(builder, members, heap);
        // A record with no loose members is built without an overflow store.
        if (!hasPayload)
            return builder.Build(transaction.WriteXid, null);

        // A row whose payload had already overflowed hands its old reference to the builder.
        if (!previousRecord.IsEmpty && RecordAccessor.IsPayloadOverflowed(previousRecord))
            builder.SetPreviousOverflowReference(RecordAccessor.GetPayloadReference(previousRecord, schema));

        // The overflow store is chosen by the transaction's Xid, while the record is stamped with
        // its WriteXid.
        return builder.Build(transaction.WriteXid, heap.PayloadOverflowFor(transaction.Xid));
    }

    /// <summary>
    /// Like Build, but returns the record in a pooled buffer.
    /// </summary>
    public static ArraySegment<byte> BuildPooled(List<KeyValuePair<PathId, ElvitiaValue>> members,
        ElvitiaTransaction transaction, HeapFile heap, RecordBuilder? builder = null)
    {
        var schema = heap.Schema;
        builder ??= new RecordBuilder(schema);
        if (!ReferenceEquals(builder.Schema, schema))
            throw new ArgumentException($"builder is for schema {builder.Schema.SchemaId}, heap is {schema.SchemaId}", nameof(builder));

        // This path takes no previous record, so no earlier overflow reference is handed to the
        // builder.
        var hasPayload = Fill(builder, members, heap);
        return !hasPayload
            ? builder.BuildPooled(transaction.WriteXid, null)
            : builder.BuildPooled(transaction.WriteXid, heap.PayloadOverflowFor(transaction.Xid));
    }

    /// <summary>
    /// Places the members in their typed columns and gathers the rest into one payload object.
    /// A value too large to keep inline goes to the payload. If the record would still not fit
    /// on a page, the largest remaining column is moved to the payload, one at a time, until it
    /// fits or none are left. Returns whether a payload was set.
    /// </summary>
    private static bool Fill(RecordBuilder builder,
        List<KeyValuePair<PathId, ElvitiaValue>> members, HeapFile heap)
    {
        var schema = builder.Schema;
        var pageSize = heap.Pool.PageSize;
        var inlineLimit = OverflowStore.InlineThreshold(pageSize);
        var slotLimit = SlottedPage.MaxRecordBytes(pageSize);

        builder.Clear();
        List<KeyValuePair<PathId, ElvitiaValue>>? loose = null;
        var columnDataBytes = 0;
        var placedTypedColumn = false;

        for (var index = 0; index < members.Count; index++)
        {
            var member = members[index];
            // First pass: a member takes a typed slot only if the schema has a slot for its path
            // and its encoded size is below the inline limit. Every other member becomes loose.
            if (schema.TryGetSlot(member.Key, out var slot) && DjsonWriter.EncodedSize(member.Value) < inlineLimit)
            {
                builder.SetColumnAt(slot, member.Value);
                columnDataBytes += DjsonWriter.EncodedSize(member.Value);
                placedTypedColumn = true;
            }
            else
            {
                (loose ??= []).Add(member);
            }
        }

        // Fast path, used when the first layout is already estimated to fit a page slot.
        if (EstimateOnPage(schema, placedTypedColumn, columnDataBytes, loose, inlineLimit) <= slotLimit)
        {
            if (loose != null)
                builder.SetPayload(ElvitiaValue.FromObject(loose));
            return loose != null;
        }

        // Indexed by slot. Oversized values are marked first so that each rebuild below keeps them
        // loose, as the first pass did.
        var demoted = new bool[schema.ColumnCount];
        for (var index = 0; index < members.Count; index++)
        {
            var member = members[index];
            if (schema.TryGetSlot(member.Key, out var slot) && DjsonWriter.EncodedSize(member.Value) >= inlineLimit)
                demoted[slot] = true;
        }

        // Each iteration demotes one more column and rebuilds the layout from scratch. If no typed
        // column is left to demote, the last layout is kept even when its estimate is still over
        // the slot limit. If the loop never runs, the first-pass layout stays in the builder.
        while (TryDemoteLargest(members, schema, demoted))
        {
            builder.Clear();
            loose = null;
            columnDataBytes = 0;
            placedTypedColumn = false;
            for (var index = 0; index < members.Count; index++)
            {
                var member = members[index];
                if (schema.TryGetSlot(member.Key, out var slot) && !demoted[slot])
                {
                    builder.SetColumnAt(slot, member.Value);
                    columnDataBytes += DjsonWriter.EncodedSize(member.Value);
                    placedTypedColumn = true;
                }
                else
                {
                    (loose ??= []).Add(member);
                }
            }

            if (EstimateOnPage(schema, placedTypedColumn, columnDataBytes, loose, inlineLimit) <= slotLimit)
                break;
        }

        if (loose != null)
            builder.SetPayload(ElvitiaValue.FromObject(loose));
        return loose != null;
    }

    /// <summary>
    /// Estimates what the finished record will occupy on the page: a fixed header, the null
    /// bitmap and column offsets and data when any column is typed, and the payload object or,
    /// when it is too large to keep inline, its overflow reference.
    /// </summary>
    private static int EstimateOnPage(RecordSchema schema, bool hasColumns, int columnDataBytes,
        List<KeyValuePair<PathId, ElvitiaValue>>? loose, int inlineLimit)
    {
        var payloadBytes = 0;
        if (loose != null)
        {
            // The loose list is encoded once just to measure its size.
            var encoded = DjsonWriter.EncodedSize(ElvitiaValue.FromObject(loose));
            // A payload at or above the inline limit is counted as a fixed 24-byte reference.
            payloadBytes = encoded >= inlineLimit ? 24 : encoded;
        }

        // For example, with 3 typed columns, a 1-byte null bitmap, 40 bytes of column data and an
        // inline payload of 100 bytes, the estimate is 16 + 1 + 12 + 40 + 100 = 169.
        return 16 + (hasColumns ? schema.NullBitmapBytes + schema.ColumnCount * 4 : 0) + columnDataBytes + payloadBytes;
    }

    /// <summary>
    /// Chooses the typed, not yet demoted member with the largest encoded size. On a tie the
    /// earlier member is kept, because the comparison uses &lt;=. Returns false when no candidate
    /// remains, which ends the demotion loop in Fill.
    /// </summary>
    private static bool TryDemoteLargest(List<KeyValuePair<PathId, ElvitiaValue>> members, RecordSchema schema, bool[] demoted)
    {
        var largestSlot = -1;
        var largestSize = -1;
        for (var index = 0; index < members.Count; index++)
        {
            var member = members[index];
            if (!schema.TryGetSlot(member.Key, out var slot) || demoted[slot])
                continue;

            var encoded = DjsonWriter.EncodedSize(member.Value);
            if (encoded <= largestSize) continue;
            largestSize = encoded;
            largestSlot = slot;
        }

        if (largestSlot < 0)
            return false;

        demoted[largestSlot] = true;
        return true;
    }
}
