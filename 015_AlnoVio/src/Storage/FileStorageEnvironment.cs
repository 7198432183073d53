namespace AlnoVio.Storage;

/// <summary>
/// <see cref="IStorageEnvironment"/> whose volumes are plain files in a host directory — a database
/// is a file on the file system (I25), so this is the production environment and the default a user
/// gets without supplying one.
/// </summary>
public sealed class FileStorageEnvironment : IStorageEnvironment
{
    private readonly int _sectorSize;
    /// <summary>
    /// Every device handed out is tracked so that DisposeAsync can close it. The lock covers
    /// concurrent OpenAsync calls.
    /// </summary>
    private readonly List<FileStorageDevice> _opened = new();

    /// <summary>
    /// Creates an environment rooted at <paramref name="directoryPath"/>, which is created if it
    /// does not already exist.
    /// </summary>
    /// <param name="directoryPath">The host directory that holds the volume set.</param>
    /// <param name="sectorSize">The sector size the environment's devices report.</param>
    public FileStorageEnvironment(string directoryPath, int sectorSize = 4_096)
    {
        ArgumentException.ThrowIfNullOrEmpty(directoryPath);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sectorSize);
        // A relative directory is resolved once, against the current directory at construction.
        DirectoryPath = System.IO.Path.GetFullPath(directoryPath);
        _sectorSize = sectorSize;
        // This is a no-op when the directory already exists.
        Directory.CreateDirectory(DirectoryPath);
    }

    /// <summary>The absolute path of the host directory that holds this environment's volumes.</summary>
    public string DirectoryPath { get; }

    /// <summary>The capabilities of the file-backed devices this environment hands out.</summary>
    public StorageCapabilities EnvironmentCapabilities => FileStorageDevice.DetectCapabilities(readOnly: false);

    /// <summary>Opens the file-backed device named <paramref name="name"/> (a path within the environment directory).</summary>
    /// <param name="name">The device (volume) name — resolved within the environment directory.</param>
    /// <param name="mode">How the open treats an existing or missing volume.</param>
    /// <param name="cancellationToken">Propagates notification that the operation should be cancelled.</param>
    /// <returns>The opened <see cref="FileStorageDevice"/>.</returns>
    public ValueTask<IStorageDevice> OpenAsync(string name, StorageOpenMode mode, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Devices get the environment's sector size and no preallocation. If Open throws, the
        // device is never tracked.
        var device = FileStorageDevice.Open(ResolvePath(name), mode, _sectorSize);
        lock (_opened)
        {
            _opened.Add(device);
        }
        return ValueTask.FromResult<IStorageDevice>(device);
    }

    /// <summary>Lists the volumes whose name starts with <paramref name="prefix"/>, ordered by name.</summary>
    /// <param name="prefix">The name prefix to match (case-sensitive, on the file name itself).</param>
    /// <param name="cancellationToken">Propagates notification that the operation should be cancelled.</param>
    /// <returns>The matching volumes, ordered by name; empty when there are none.</returns>
    public ValueTask<IReadOnlyList<StorageEntry>> ListAsync(string prefix, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(prefix);
        cancellationToken.ThrowIfCancellationRequested();

        var entries = new List<StorageEntry>();
        // Only files directly in the directory are listed. Subdirectories and their contents are
        // ignored.
        foreach (var file in Directory.EnumerateFiles(DirectoryPath))
        {
            var name = System.IO.Path.GetFileName(file);
            // The match is ordinal and case-sensitive. An empty prefix matches every file.
            if (!name.StartsWith(prefix, StringComparison.Ordinal))
            {
                continue;
            }
            try
            {
                entries.Add(new StorageEntry(name, new FileInfo(file).Length));
            }
            catch (FileNotFoundException)
            {
                // Deleted between the directory scan and the length lookup; it is gone either way.
            }
            catch (DirectoryNotFoundException)
            {
                // Same race — the directory (not just the file) went away.
            }
        }
        // An ordinal sort makes the order independent of enumeration order and of the current
        // culture.
        entries.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
        return ValueTask.FromResult<IReadOnlyList<StorageEntry>>(entries);
    }

    /// <summary>Deletes the volume named <paramref name="name"/> — an absent name is not an error.</summary>
    /// <param name="name">The device (volume) name to delete.</param>
    /// <param name="cancellationToken">Propagates notification that the operation should be cancelled.</param>
    /// <returns>A task that completes once the volume is removed.</returns>
    /// <exception cref="StorageDeviceException">The volume could not be deleted.</exception>
    public ValueTask DeleteAsync(string name, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Resolving outside the try means an invalid name throws ArgumentException rather than a
        // storage fault.
        var path = ResolvePath(name);
        try
        {
            // File.Delete does not throw for a missing file in an existing directory, so only the
            // missing-directory case needs a handler.
            File.Delete(path);
        }
        catch (DirectoryNotFoundException)
        {
            // Already absent through a missing directory — deleting is still a success.
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Every delete failure is classed as DeviceError, whatever the cause. The volume name
            // stands in for the device name.
            throw new StorageDeviceException(StorageFaultKind.DeviceError, name,
                $"could not delete '{path}'", ex);
        }
        return ValueTask.CompletedTask;
    }

    /// <summary>Renames one volume onto another atomically, replacing the destination (renames/atomic swap).</summary>
    /// <param name="from">The current device (volume) name.</param>
    /// <param name="to">The new device (volume) name.</param>
    /// <param name="cancellationToken">Propagates notification that the operation should be cancelled.</param>
    /// <returns><c>true</c> after the rename; <c>false</c> when the host volume set cannot rename.</returns>
    public ValueTask<bool> TryAtomicRenameAsync(string from, string to, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            // An invalid name still throws ArgumentException, because only I/O and permission
            // errors are caught. With overwrite set, an existing destination is replaced.
            File.Move(ResolvePath(from), ResolvePath(to), overwrite: true);
            return ValueTask.FromResult(true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Any host failure becomes false, and the underlying exception is not kept.
            return ValueTask.FromResult(false);
        }
    }

    /// <summary>No-op: the host file system does not let callers carry directory metadata to media independently of file data.</summary>
    /// <param name="cancellationToken">Propagates notification that the operation should be cancelled.</param>
    /// <returns>A task that completes immediately, reporting directory state is host-owned rather than database-owned.</returns>
    public ValueTask FlushDirectoryAsync(CancellationToken cancellationToken = default)
    {
        // The host file system owns directory durability; Elvitia Db cannot carry directory metadata
        // to media independently of the file data, so this is a successful no-op.
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.CompletedTask;
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // Close the environment's own handles. This does not touch the host directory itself.
        FileStorageDevice[] toClose;
        // The list is snapshotted and cleared under the lock, and the devices are disposed outside
        // it, because await cannot appear inside a lock.
        lock (_opened)
        {
            toClose = _opened.ToArray();
            _opened.Clear();
        }
        foreach (var device in toClose)
        {
            await device.DisposeAsync().ConfigureAwait(false);
        }
    }

    private string ResolvePath(string name)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        // A name must be one path segment. "vol/1", a rooted path, "." and ".." are all rejected,
        // so a name cannot point outside DirectoryPath.
        var isUnsafe = name.AsSpan().ContainsAny(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            || Path.IsPathRooted(name)
            || name is "." or "..";
        if (isUnsafe)
        {
            throw new ArgumentException(
                $"device name '{name}' must be a single path segment within the environment directory", nameof(name));
        }
        return Path.Combine(DirectoryPath, name);
    }
}
