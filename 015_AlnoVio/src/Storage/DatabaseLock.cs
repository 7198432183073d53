namespace AlnoVio.Storage;

/// <summary>
/// The directory's claim on itself: a lock file, held open and locked for as long as the process has
/// the database open.
///
/// A database is opened by one process at a time — the whole design rests on exactly one writer
/// per directory, and nothing inside the files can know they are already open. The lock is what
/// makes the second <c>Open</c> fail fast instead of corrupting what the first one wrote.
///
/// The OS releases the lock when the handle closes, including when the process is killed — so a
/// crash never leaves a directory that the next open cannot take. The file itself stays: it is the
/// thing locked, and a file exists independently of whether any process holds it.
/// </summary>
public sealed class DatabaseLock : IDisposable
{
    /// <summary>The lock file's name inside the database directory.</summary>
    public const string FileName = "elvitia.lock";

    /// <summary>
    /// Nullable so that Dispose can take the handle exactly once; a second Dispose swaps out null
    /// and does nothing.
    /// </summary>
    private FileStream? _handle;

    private DatabaseLock(FileStream handle, string directoryPath, string path)
    {
        _handle = handle;
        DirectoryPath = directoryPath;
        Path = path;
    }

    /// <summary>The directory the lock guards.</summary>
    public string DirectoryPath { get; }

    /// <summary>The lock file's full path.</summary>
    public string Path { get; }

    /// <summary>
    /// Acquires the lock.
    /// </summary>
    /// <exception cref="StorageDeviceException">
    /// Another process holds it — almost always a second <c>Open</c> on the same directory, which
    /// this surfaces as a typed fault rather than letting two writers interleave on the log.
    /// </exception>
    public static DatabaseLock Acquire(string directoryPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directoryPath);
        // Creates the directory if it is missing, so the first open of a new database can make the
        // lock file; when the directory already exists this does nothing.
        Directory.CreateDirectory(directoryPath);

        // A fixed name, so every process contends for the same file in the directory.
        var path = System.IO.Path.Combine(directoryPath, FileName);
        try
        {
            // Exclusive share is the lock: the OS refuses this open if any other handle is open, and
            // this handle refuses any other — this process included, which is what rules out
            // in-process as well as cross-process opens.
            var handle = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            return new DatabaseLock(handle, directoryPath, path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Both a sharing violation and denied access are reported as Locked; any other failure
            // propagates unchanged.
            throw new StorageDeviceException(
                StorageFaultKind.Locked, FileName,
                $"another process has '{directoryPath}' open; a database is opened by one process at a time", ex);
        }
    }

    /// <inheritdoc />
    public void Dispose() => Interlocked.Exchange(ref _handle, null)?.Dispose();
}
