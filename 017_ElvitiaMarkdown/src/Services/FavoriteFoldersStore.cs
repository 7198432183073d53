namespace Elvitia.Markdown.Services;

/// <summary>
/// The user's favorite folders (the folder tree's roots), kept as full paths in a settings file.
/// </summary>
public sealed class FavoriteFoldersStore : IFavoriteFolderRoots
{
    private readonly string _file;
    private readonly object _lock = new();
    private List<string> _paths;

    public FavoriteFoldersStore(string? filePath = null)
    {
        _file = filePath ?? AppDataPaths.For("favorite-folders.json");
        _paths = AppDataPaths.Read<List<string>>(_file) ?? new List<string>();
    }

    public event Action? Changed;

    public IReadOnlyList<string> GetAll()
    {
        // Callers get a copy, so they can enumerate it while another thread adds or removes
        // favorites.
        lock (_lock) return _paths.ToList();
    }

    public bool Add(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        string full;
        // GetFullPath throws on malformed input; such a path counts as not added.
        try { full = Path.GetFullPath(path); }
        catch { return false; }
        if (!Directory.Exists(full)) return false;
        lock (_lock)
        {
            // Duplicates are judged by PathsEqual, not by ordinal string equality.
            if (_paths.Any(p => MarkdownLinkResolver.PathsEqual(p, full))) return false;
            _paths.Add(full);
            Save();
        }
        // Raised after the lock is released, so handlers run without holding it.
        Changed?.Invoke();
        return true;
    }

    public void Remove(string path)
    {
        bool removed;
        lock (_lock)
        {
            // Every entry equal under PathsEqual is removed; nothing is saved or raised when none
            // match.
            removed = _paths.RemoveAll(p => MarkdownLinkResolver.PathsEqual(p, path)) > 0;
            if (removed) Save();
        }
        if (removed) Changed?.Invoke();
    }

    /// <summary>After a folder rename: favorites at or under the old path move to the new one.</summary>
    public void ReplacePath(string oldPath, string newPath)
    {
        bool changed = false;
        lock (_lock)
        {
            for (var i = 0; i < _paths.Count; i++)
            {
                var mapped = FolderItemActions.MapTabPath(_paths[i], oldPath, newPath, isDirectory: true);
                // MapTabPath hands unaffected paths back unchanged, so only real moves trigger a
                // save and Changed.
                if (mapped is not null && !string.Equals(mapped, _paths[i], StringComparison.Ordinal))
                {
                    _paths[i] = mapped;
                    changed = true;
                }
            }
            if (changed) Save();
        }
        if (changed) Changed?.Invoke();
    }

    private void Save() => AppDataPaths.Write(_file, _paths);
}
