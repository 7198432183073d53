using AlnoVio.Primitives;
using AlnoVio.Storage;

namespace AlnoVio.Wal;

/// <summary>
/// A second home for finished log segments, so the log can be replayed past what the live
/// directory still keeps (continuous archiving, point-in-time restore).
/// </summary>
/// <remarks>
/// Segments keep their live names (<c>wal-NNNNNNNNNN.log</c>) in the archive. A segment is
/// archived once the checkpoint's redo point has moved past its end, so no more records can
/// reach it.
/// </remarks>
public sealed class WalArchive
{
    private const int CopyChunk = 1 << 20;

    private readonly IStorageEnvironment _archive;
    private readonly Lock _gate = new();
    private readonly HashSet<long> _held = new();

    public WalArchive(IStorageEnvironment archive)
    {
        ArgumentNullException.ThrowIfNull(archive);
        _archive = archive;
    }

    /// <summary>Learns which segments the archive already holds.</summary>
    public async ValueTask LoadAsync(CancellationToken cancellationToken = default)
    {
        IReadOnlyList<StorageEntry> entries = await _archive.ListAsync("wal-", cancellationToken).ConfigureAwait(false);
        using (_gate.EnterScope())
        {
            foreach (StorageEntry entry in entries)
            {
                if (WalManager.NumberOf(entry.Name) is { } number)
                {
                    _held.Add(number);
                }
            }
        }
    }

    /// <summary>Whether segment <paramref name="segment"/> is safely in the archive.</summary>
    public bool Contains(long segment)
    {
        using (_gate.EnterScope())
        {
            return _held.Contains(segment);
        }
    }

    /// <summary>
    /// Copies every segment of <paramref name="source"/> that ends at or before
    /// <paramref name="through"/> and is not archived yet.
    /// </summary>
    /// <returns>How many segments were archived.</returns>
    public async ValueTask<int> ArchiveAsync(IStorageEnvironment source, long segmentSize, Lsn through,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(segmentSize);

        IReadOnlyList<StorageEntry> entries = await source.ListAsync("wal-", cancellationToken).ConfigureAwait(false);
        var copied = new List<long>();
        foreach (StorageEntry entry in entries)
        {
            if (WalManager.NumberOf(entry.Name) is not { } number || Contains(number))
            {
                continue;
            }
            if ((ulong)(number + 1) * (ulong)segmentSize > through.Value)
            {
                continue;
            }
            await CopyAsync(source, _archive, entry.Name, cancellationToken).ConfigureAwait(false);
            copied.Add(number);
        }
        if (copied.Count > 0)
        {
            // The names must be durable before recycling is told the segments are safe.
            await _archive.FlushDirectoryAsync(cancellationToken).ConfigureAwait(false);
            using (_gate.EnterScope())
            {
                _held.UnionWith(copied);
            }
        }
        return copied.Count;
    }

    /// <summary>Copies every archived segment into <paramref name="scratch"/>, where recovery reads the log.</summary>
    public async ValueTask StageAsync(IStorageEnvironment scratch, int chunkSize, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(scratch);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(chunkSize);

        IReadOnlyList<StorageEntry> entries = await _archive.ListAsync("wal-", cancellationToken).ConfigureAwait(false);
        foreach (StorageEntry entry in entries)
        {
            if (WalManager.NumberOf(entry.Name) is not null)
            {
                await CopyAsync(_archive, scratch, entry.Name, cancellationToken, chunkSize).ConfigureAwait(false);
            }
        }
        await scratch.FlushDirectoryAsync(cancellationToken).ConfigureAwait(false);
    }

    private static async ValueTask CopyAsync(IStorageEnvironment from, IStorageEnvironment to, string name,
        CancellationToken cancellationToken, int chunkSize = CopyChunk)
    {
        await using IStorageDevice source = await from.OpenAsync(name, StorageOpenMode.ReadOnly, cancellationToken)
            .ConfigureAwait(false);
        await using IStorageDevice target = await to.OpenAsync(name, StorageOpenMode.OpenOrCreate, cancellationToken)
            .ConfigureAwait(false);
        long length = await source.GetLengthAsync(cancellationToken).ConfigureAwait(false);
        await target.SetLengthAsync(length, cancellationToken).ConfigureAwait(false);
        var buffer = new byte[Math.Min(chunkSize, Math.Max(1, length))];
        for (long offset = 0; offset < length; offset += buffer.Length)
        {
            int take = (int)Math.Min(buffer.Length, length - offset);
            await source.ReadExactAsync(offset, buffer.AsMemory(0, take), cancellationToken).ConfigureAwait(false);
            await target.WriteAsync(offset, buffer.AsMemory(0, take), cancellationToken).ConfigureAwait(false);
        }
        await target.FlushAsync(cancellationToken).ConfigureAwait(false);
    }
}
