namespace AlnoVio.Storage;

/// <summary>A device that also offers blocking calls, for callers that cannot await.</summary>
public interface ISyncStorageDevice : IStorageDevice
{
    /// <summary>The device length in bytes.</summary>
    long Length { get; }

    /// <summary>The device length in bytes.</summary>
    long GetLength();

    /// <summary>Grows or truncates the device to <paramref name="length"/> bytes.</summary>
    void SetLength(long length);

    /// <summary>Fills <paramref name="destination"/> from <paramref name="offset"/>; a short read is a fault.</summary>
    void ReadExact(long offset, Span<byte> destination);

    /// <summary>Writes <paramref name="source"/> at <paramref name="offset"/>.</summary>
    void Write(long offset, ReadOnlySpan<byte> source);

    /// <summary>Makes every completed write durable.</summary>
    void Flush();
}
