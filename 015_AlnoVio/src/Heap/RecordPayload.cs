using AlnoVio.Records;

namespace AlnoVio.Heap;

/// <summary>
/// Materializes a record's payload, overflow included -- for a caller that
/// would rather hold a value than a page.
/// </summary>
public static class RecordPayload
{
    /// <returns>A detached copy -- the bytes outlive their page latch.</returns>
    public static byte[] Resolve(ReadOnlySpan<byte> record, RecordSchema schema, OverflowStore store)
    {
        ArgumentNullException.ThrowIfNull(schema);
        ArgumentNullException.ThrowIfNull(store);

        // Both branches return an array the caller owns: the overflow read allocates one, and
        // ToArray copies the inline bytes out of the page.
        if (RecordAccessor.IsPayloadOverflowed(record))
            return store.Read(BlobRef.Read(RecordAccessor.GetPayloadReference(record, schema)));

        return RecordAccessor.GetPayload(record, schema).ToArray();
    }
}
