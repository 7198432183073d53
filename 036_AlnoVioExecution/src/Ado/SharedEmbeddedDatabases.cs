namespace AlnoVio.Execution.Ado;

/// <summary>
/// One open database per folder, no matter how many connections ask for it.
///
/// A file proves itself open with a lock, but those locks only stop <em>other
/// processes</em>: every connection of this one has to share the engine, or they end
/// up taking turns as if a second process had opened the file.
/// </summary>
internal static class SharedEmbeddedDatabases
{
    /// <summary>
    /// The critical sections await the open and the dispose, so the gate is a SemaphoreSlim rather
    /// than a lock. The plain Dictionary is only touched while it is held.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static readonly Dictionary<string, Entry> Open = new(StringComparer.Ordinal);

    public static async ValueTask<EmbeddedSessionTransport> AcquireAsync(
        string directory, ElvitiaDatabaseOptions options, CancellationToken cancellationToken)
    {
        var key = Key(directory);
        await Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (Open.TryGetValue(key, out var entry))
            {
                // The first opener's limit stands until the last connection releases it, and zero
                // is reported as "(none)".
                if (entry.MemoryLimit != options.MemoryLimit) {
                    throw new InvalidOperationException(
                        $"'{directory}' is already open in this process with Memory Limit=" +
                        $"{(entry.MemoryLimit == 0 ? "(none)" : entry.MemoryLimit.ToString(System.Globalization.CultureInfo.InvariantCulture))}; " +
                        "every connection to one database has to ask for the same one while any is open");
                }

                entry.References++;
                return new EmbeddedSessionTransport(entry.Database, () => ReleaseAsync(key));
            }

            // Opening under the gate keeps two first callers from both opening the folder. If the
            // open throws, no entry is recorded.
            var database = await ElvitiaDatabase.OpenOrCreateAsync(directory, options, cancellationToken)
                .ConfigureAwait(false);
            Open[key] = new Entry(database, options.MemoryLimit) { References = 1 };
            return new EmbeddedSessionTransport(database, () => ReleaseAsync(key));
        }
        finally
        {
            Gate.Release();
        }
    }

    private static async ValueTask ReleaseAsync(string key)
    {
        ElvitiaDatabase? closing = null;
        // There is no cancellation here, because a release that gave up would leave the count high
        // and the database open forever.
        await Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (Open.TryGetValue(key, out var entry) && --entry.References == 0)
            {
                Open.Remove(key);
                closing = entry.Database;
            }

            // Disposing while holding the gate makes a new acquire for the same folder wait until
            // the old engine has closed.
            if (closing is not null) {
                await closing.DisposeAsync().ConfigureAwait(false);
            }
        }
        finally
        {
            Gate.Release();
        }
    }

    private sealed class Entry(ElvitiaDatabase database, long memoryLimit)
    {
        public ElvitiaDatabase Database { get; } = database;
        public long MemoryLimit { get; } = memoryLimit;
        public int References { get; set; }
    }

    private static string Key(string directory)
    {
        // GetFullPath normalizes slashes and segments without touching the disk, so two
        // spellings of the same folder ("D:/dev/test" and "D:\dev\test") find the same
        // entry. Case only on systems whose paths are case-sensitive.
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        return OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? full.ToUpperInvariant()
            : full;
    }
}
