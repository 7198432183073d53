namespace AlnoVio.Storage;

/// <summary>A named set of volumes: the directory a database lives in.</summary>
public interface IStorageEnvironment : IAsyncDisposable
{
    /// <summary>Opens the volume named <paramref name="name"/>.</summary>
    ValueTask<IStorageDevice> OpenAsync(string name, StorageOpenMode mode, CancellationToken cancellationToken = default);

    /// <summary>The volumes whose name starts with <paramref name="prefix"/>, sorted ordinally by name.</summary>
    ValueTask<IReadOnlyList<StorageEntry>> ListAsync(string prefix, CancellationToken cancellationToken = default);

    /// <summary>Deletes a volume; an absent name is not an error.</summary>
    ValueTask DeleteAsync(string name, CancellationToken cancellationToken = default);

    /// <summary>Renames <paramref name="from"/> onto <paramref name="to"/> atomically; false when it cannot.</summary>
    ValueTask<bool> TryAtomicRenameAsync(string from, string to, CancellationToken cancellationToken = default);

    /// <summary>Makes created, renamed and deleted names durable.</summary>
    ValueTask FlushDirectoryAsync(CancellationToken cancellationToken = default);
}
