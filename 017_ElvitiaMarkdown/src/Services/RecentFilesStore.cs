namespace Elvitia.Markdown.Services;

/// <summary>Most recently opened files, newest first, kept in a settings file.</summary>
public sealed class RecentFilesStore
{
    public const int MaxEntries = 20;

    private readonly string _file;
    private readonly object _lock = new();
    private List<RecentFileEntry> _entries;

    public RecentFilesStore(string? filePath = null)
    {
        _file = filePath ?? AppDataPaths.For("recent-files.json");
        _entries = AppDataPaths.Read<List<RecentFileEntry>>(_file) ?? new List<RecentFileEntry>();
    }

    public event Action? Changed;

    public IReadOnlyList<RecentFileEntry> GetAll()
    {
        lock (_lock) return _entries.ToList();
    }

    /// <summary>Moves the file to the top of the list (adding it when new).</summary>
    public void Touch(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        var full = Path.GetFullPath(path);
        lock (_lock)
        {
            _entries.RemoveAll(e => MarkdownLinkResolver.PathsEqual(e.FullPath, full));
            _entries.Insert(0, new RecentFileEntry(full, DateTime.UtcNow));
            if (_entries.Count > MaxEntries)
                _entries.RemoveRange(MaxEntries, _entries.Count - MaxEntries);
            AppDataPaths.Write(_file, _entries);
        }
        Changed?.Invoke();
    }

    public void Remove(string path)
    {
        bool removed;
        lock (_lock)
        {
            removed = _entries.RemoveAll(e => MarkdownLinkResolver.PathsEqual(e.FullPath, path)) > 0;
            if (removed) AppDataPaths.Write(_file, _entries);
        }
        if (removed) Changed?.Invoke();
    }

    public static string? TryResolveRepoName(string? path) => GitRepoName.TryResolve(path);
}
