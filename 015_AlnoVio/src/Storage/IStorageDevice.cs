namespace AlnoVio.Storage;

/// <summary>
/// One volume: a byte-addressed range the engine reads and writes at explicit offsets.
/// </summary>
public interface IStorageDevice : IAsyncDisposable
{
    /// <summary>The name fault messages carry.</summary>
    string Name { get; }

    /// <summary>What this device can promise.</summary>
    StorageCapabilities Capabilities { get; }

    /// <summary>The device's sector size in bytes.</summary>
    int SectorSize { get; }

    /// <summary>The device length in bytes.</summary>
    ValueTask<long> GetLengthAsync(CancellationToken cancellationToken = default);

    /// <summary>Grows or truncates the device to <paramref name="length"/> bytes.</summary>
    ValueTask SetLengthAsync(long length, CancellationToken cancellationToken = default);

    /// <summary>Fills <paramref name="destination"/> from <paramref name="offset"/>; a short read is a fault.</summary>
    ValueTask ReadExactAsync(long offset, Memory<byte> destination, CancellationToken cancellationToken = default);

    /// <summary>Writes <paramref name="source"/> at <paramref name="offset"/>.</summary>
    ValueTask WriteAsync(long offset, ReadOnlyMemory<byte> source, CancellationToken cancellationToken = default);

    /// <summary>Writes the buffers back to back from <paramref name="offset"/>.</summary>
    ValueTask WriteGatherAsync(long offset, IReadOnlyList<ReadOnlyMemory<byte>> sources,
        CancellationToken cancellationToken = default);

    /// <summary>Makes every completed write durable.</summary>
    ValueTask FlushAsync(CancellationToken cancellationToken = default);
}
