namespace AlnoVio.Buffers;

/// <summary>How a fix should treat the buffer pool's replacement policy.</summary>
public enum BufferAccessStrategy
{
    /// <summary>An ordinary access: the page earns its place in the pool.</summary>
    Normal,
    /// <summary>A one-pass read of many pages that should not push the working set out.</summary>
    BulkRead,
}
