/*
 * Builds and maintains a lazily loaded tree of folders and Markdown files under each favorite
 * root, and keeps it current as folders and files change. Roots are taken from the favorites store
 * and cached by path. A directory's children are listed the first time it is expanded and kept
 * until it is invalidated. One FileSystemWatcher per existing root feeds a 250 ms debounce, which
 * then re-scans the expanded nodes on the synchronization context captured at construction. Every
 * change to the tree ends by raising Changed so the view can redraw.
 */
using Directory = System.IO.Directory;
using Path = System.IO.Path;

namespace Elvitia.Markdown.Services;

/// <summary>
/// In-memory folder tree for favorite workspace roots. Directories are loaded lazily.
/// File-system changes refresh the tree without restarting the app.
/// </summary>
public sealed class FolderTreeService : IDisposable
{
    /// <summary>
    /// Directory names to leave out, matched case-insensitively. Both the tree listing and the
    /// watcher filter use this set.
    /// </summary>
    private static readonly HashSet<string> SkipDirNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ".git", ".hg", ".svn", ".vs", ".idea", ".vscode",
        "node_modules", "bin", "obj", "packages", ".nuget",
        "dist", "build", "out", "target", "__pycache__",
        ".dart_tool",
    };

    private readonly IFavoriteFolderRoots _favorites;
    /// <summary>
    /// One root node per favorite path, keyed by the exact string the store returns.
    /// SyncRootsFromStore keeps it in step with the store.
    /// </summary>
    private readonly Dictionary<string, FolderTreeNode> _roots = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Watchers keyed by favorite path. They are guarded by _watchLock because watcher Error events
    /// can call SyncWatchers from another thread.
    /// </summary>
    private readonly Dictionary<string, FileSystemWatcher> _watchers = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _watchLock = new();
    private readonly bool _watchFileSystem;
    /// <summary>
    /// Token for the pending debounced refresh. ScheduleRefresh replaces it atomically, which
    /// cancels the one before.
    /// </summary>
    private CancellationTokenSource? _debounceCts;
    private readonly SynchronizationContext? _syncContext;
    private bool _disposed;

    public FolderTreeService(IFavoriteFolderRoots favorites, bool watchFileSystem = true)
    {
        ArgumentNullException.ThrowIfNull(favorites);
        _favorites = favorites;
        _watchFileSystem = watchFileSystem;
        // Captured so that refreshes started by watcher threads run back on the thread that built
        // the service. If there is no context, they run on a thread-pool thread.
        _syncContext = SynchronizationContext.Current;
        _favorites.Changed += OnFavoritesChanged;
        if (_watchFileSystem)
            SyncWatchers();
    }

    /// <summary>Raised when the tree should re-render (expand, refresh, or disk change).</summary>
    public event Action? Changed;

    public IReadOnlyList<FolderTreeNode> GetRoots()
    {
        SyncRootsFromStore();
        // SyncRootsFromStore has just added a node for every stored path, so the indexer cannot
        // miss. The order follows the store, not the dictionary.
        return _favorites.GetAll().Select(p => _roots[p]).ToList();
    }

    public void ToggleExpand(FolderTreeNode node)
    {
        ArgumentNullException.ThrowIfNull(node);
        if (!node.IsDirectory)
            return;

        // Collapsing keeps the cached children, so expanding again shows the old listing without
        // reading the disk.
        if (node.IsExpanded)
        {
            node.IsExpanded = false;
            Changed?.Invoke();
            return;
        }

        ExpandDirectory(node);
        Changed?.Invoke();
    }

    /// <summary>
    /// Expands ancestor folders under the workspace so <paramref name="filePath"/> is visible.
    /// Does not change the open document.
    /// </summary>
    public bool TryRevealFile(string? filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            return false;
        try
        {
            filePath = Path.GetFullPath(filePath);
        }
        catch
        {
            return false;
        }

        // Only an existing file is revealed. Its parent folder is then the deepest node that gets
        // expanded.
        if (!File.Exists(filePath))
            return false;

        var dir = Path.GetDirectoryName(filePath);
        if (string.IsNullOrEmpty(dir))
            return false;

        return TryRevealDirectory(dir);
    }

    /// <summary>Expand the directory tree to reveal a folder path (added as a root if needed).</summary>
    public bool TryRevealDirectory(string? directoryPath)
    {
        if (string.IsNullOrWhiteSpace(directoryPath))
            return false;

        try
        {
            directoryPath = Path.GetFullPath(directoryPath);
        }
        catch
        {
            return false;
        }

        if (!Directory.Exists(directoryPath))
            return false;

        SyncRootsFromStore();

        string? rootPath = null;
        // Takes the first favorite that equals or contains the target. With nested favorites, the
        // one listed earlier wins.
        foreach (var candidate in _favorites.GetAll())
        {
            if (IsUnder(directoryPath, candidate) || PathsEqual(directoryPath, candidate))
            {
                rootPath = candidate;
                break;
            }
        }

        if (rootPath is null)
        {
            // A folder outside every favorite becomes a new favorite root. If the store then keeps
            // it under a string other than the full path, the lookup below misses and the method
            // returns false.
            _favorites.Add(directoryPath);
            rootPath = Path.GetFullPath(directoryPath);
            SyncRootsFromStore();
        }

        if (!_roots.TryGetValue(rootPath, out var node))
            return false;

        ExpandDirectory(node);
        if (PathsEqual(node.FullPath, directoryPath))
        {
            Changed?.Invoke();
            return true;
        }

        // Walks down one segment at a time. Each level is expanded, which loads its listing if
        // needed, before the matching child folder is searched for by name.
        foreach (var segment in GetRelativeSegments(node.FullPath, directoryPath))
        {
            ExpandDirectory(node);
            var child = node.Children?.FirstOrDefault(c =>
                c.IsDirectory && string.Equals(c.Name, segment, StringComparison.OrdinalIgnoreCase));

            // LoadChildren hides skipped folders and folders with no Markdown below them, so the
            // target can be absent from the listing even though it exists.
            if (child is null)
            {
                // Folder is missing from the cached listing; add it directly if it exists on disk.
                var path = Path.Combine(node.FullPath, segment);
                try { path = Path.GetFullPath(path); } catch { Changed?.Invoke(); return false; }
                if (!Directory.Exists(path))
                {
                    Changed?.Invoke();
                    return false;
                }

                child = new FolderTreeNode
                {
                    FullPath = path,
                    Name = Path.GetFileName(path),
                    IsDirectory = true,
                    IsFavoriteRoot = false,
                    RepoName = GitRepoName.TryResolve(path) ?? string.Empty,
                    IsExpanded = false,
                    Children = null,
                };
                // Splices the folder in while keeping the listing order: directories first, then
                // names compared case-insensitively.
                node.Children = (node.Children ?? Array.Empty<FolderTreeNode>())
                    .Concat(new[] { child })
                    .OrderBy(c => c.IsDirectory ? 0 : 1)
                    .ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }

            node = child;
        }

        ExpandDirectory(node);
        Changed?.Invoke();
        return true;
    }

    private static void ExpandDirectory(FolderTreeNode node)
    {
        if (!node.IsDirectory)
            return;
        // Reads the disk only when nothing is cached. A cached listing stays until Invalidate
        // clears or reloads it.
        node.Children ??= LoadChildren(node.FullPath);
        node.IsExpanded = true;
    }

    private static bool PathsEqual(string a, string b) =>
        MarkdownLinkResolver.PathsEqual(a, b);

    /// <summary>Path segments from <paramref name="root"/> to <paramref name="target"/> (exclusive of root).</summary>
    private static IEnumerable<string> GetRelativeSegments(string root, string target)
    {
        // Trailing separators are trimmed so that a path with and without one compare as equal.
        // Example: root C:\Notes\ and target C:\Notes\a\b give the segments a and b.
        root = Path.GetFullPath(root).TrimEnd('\\', '/');
        target = Path.GetFullPath(target).TrimEnd('\\', '/');
        if (string.Equals(root, target, StringComparison.OrdinalIgnoreCase))
            yield break;

        string rel;
        try
        {
            rel = Path.GetRelativePath(root, target);
        }
        catch
        {
            yield break;
        }

        // GetRelativePath returns "." for the same folder.
        if (string.IsNullOrEmpty(rel) || rel == ".")
            yield break;

        var parts = rel.Split(
            [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
            StringSplitOptions.RemoveEmptyEntries);
        foreach (var p in parts)
        {
            // A ".." means the target lies outside root, as in C:\Other relative to C:\Notes,
            // which gives ..\Other. Iteration stops there, so nothing is yielded.
            if (p is "." or "..")
                yield break;
            yield return p;
        }
    }

    /// <summary>Re-scan expanded nodes. Collapsed subtrees are dropped and reloaded on next expand.</summary>
    public void Refresh()
    {
        // Collapsed roots lose their cached listing. Expanded ones reload recursively through
        // MergeExpansion, keeping which folders are open.
        foreach (var root in _roots.Values)
            Invalidate(root);
        Changed?.Invoke();
    }

    /// <summary>Invalidate listing caches for paths under a root that contain/overlap <paramref name="path"/>.</summary>
    public void InvalidatePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;

        try
        {
            path = Path.GetFullPath(path);
        }
        catch
        {
            return;
        }

        foreach (var root in _roots.Values)
        {
            // The whole root is invalidated when the path lies inside it, or when the path is an
            // ancestor of it. Example: C:\Notes\a touches root C:\Notes, and so does C:\ .
            if (IsUnder(path, root.FullPath) || IsUnder(root.FullPath, path))
                Invalidate(root);
        }
        Changed?.Invoke();
    }

    private void OnFavoritesChanged()
    {
        SyncRootsFromStore();
        if (_watchFileSystem)
            SyncWatchers();
        Changed?.Invoke();
    }

    private void SyncRootsFromStore()
    {
        var paths = _favorites.GetAll();
        var set = new HashSet<string>(paths, StringComparer.OrdinalIgnoreCase);

        // The keys are copied with ToList because the dictionary is changed inside the loop.
        foreach (var key in _roots.Keys.ToList())
        {
            if (!set.Contains(key))
                _roots.Remove(key);
        }

        foreach (var path in paths)
        {
            // Existing nodes are kept, so the expansion state and cached children of roots that
            // stay survive a change of favorites.
            if (!_roots.ContainsKey(path))
                _roots[path] = CreateRoot(path);
        }
    }

    private static FolderTreeNode CreateRoot(string path)
    {
        // Trailing separators are removed first, because GetFileName of a path ending in a
        // separator is empty. For a drive root such as C:\ the trimmed C: still has no file name,
        // so the label falls back to C:.
        var trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var name = Path.GetFileName(trimmed);
        if (string.IsNullOrEmpty(name))
            name = trimmed;
        return new FolderTreeNode
        {
            FullPath = path,
            Name = name,
            IsDirectory = true,
            IsFavoriteRoot = true,
            RepoName = GitRepoName.TryResolve(path) ?? string.Empty,
            IsExpanded = false,
            Children = null,
        };
    }

    private static void Invalidate(FolderTreeNode node)
    {
        if (!node.IsDirectory)
            return;
        // A collapsed directory just drops its cache, and the next expand reloads it from disk.
        if (!node.IsExpanded)
        {
            node.Children = null;
            return;
        }

        var previous = node.Children;
        var fresh = LoadChildren(node.FullPath);
        // The fresh listing replaces the old one, and MergeExpansion carries the open state over
        // to it.
        node.Children = MergeExpansion(previous, fresh);
    }

    private static IReadOnlyList<FolderTreeNode> MergeExpansion(
        IReadOnlyList<FolderTreeNode>? previous,
        IReadOnlyList<FolderTreeNode> fresh)
    {
        if (previous is null || previous.Count == 0)
            return fresh;

        // Old nodes are matched to new ones by full path, case-insensitively. Directories that
        // vanished are dropped, and new ones start collapsed.
        var previousByPath = previous.ToDictionary(n => n.FullPath, StringComparer.OrdinalIgnoreCase);
        foreach (var node in fresh)
        {
            if (!node.IsDirectory)
                continue;
            if (!previousByPath.TryGetValue(node.FullPath, out var old) || !old.IsExpanded)
                continue;

            // A folder that was open stays open. Its old children are set only so that Invalidate
            // takes the expanded branch and reloads and merges them in turn. The recursion goes
            // only as deep as folders were expanded.
            node.IsExpanded = true;
            node.Children = old.Children;
            Invalidate(node);
        }

        return fresh;
    }

    private static IReadOnlyList<FolderTreeNode> LoadChildren(string dir)
    {
        var list = new List<FolderTreeNode>();
        try
        {
            // Subfolders are listed only if they are not skipped and have a Markdown file
            // somewhere below them. This can scan whole subtrees for every expand.
            foreach (var sub in SafeEnumerateDirectories(dir)
                         .Where(d => !IsSkippedDirectory(d) && ContainsMarkdown(d))
                         .OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
            {
                list.Add(new FolderTreeNode
                {
                    FullPath = sub,
                    Name = Path.GetFileName(sub),
                    IsDirectory = true,
                    IsFavoriteRoot = false,
                    RepoName = GitRepoName.TryResolve(sub) ?? string.Empty,
                    IsExpanded = false,
                    Children = null,
                });
            }

            // Markdown files follow all folders, and each group is sorted by name. File nodes
            // leave Children unset and are never expanded.
            foreach (var file in SafeEnumerateFiles(dir)
                         .Where(IsMarkdownFile)
                         .OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
            {
                list.Add(new FolderTreeNode
                {
                    FullPath = file,
                    Name = Path.GetFileName(file),
                    IsDirectory = false,
                    IsFavoriteRoot = false,
                    RepoName = GitRepoName.TryResolve(file) ?? string.Empty,
                });
            }
        }
        catch
        {
            // Ignore directories we cannot read.
        }

        return list;
    }

    /// <summary>
    /// Depth-first search that returns on the first .md or .markdown file. maxDepth counts the
    /// levels below dir: 0 looks only at dir's own files, 1 also looks at its immediate subfolders.
    /// Skipped folders are not entered.
    /// </summary>
    public static bool ContainsMarkdown(string dir, int maxDepth = 24)
    {
        if (string.IsNullOrWhiteSpace(dir) || maxDepth < 0)
            return false;

        try
        {
            foreach (var file in SafeEnumerateFiles(dir))
            {
                if (IsMarkdownFile(file))
                    return true;
            }

            if (maxDepth == 0)
                return false;

            foreach (var sub in SafeEnumerateDirectories(dir))
            {
                if (!IsSkippedDirectory(sub) && ContainsMarkdown(sub, maxDepth - 1))
                    return true;
            }
        }
        catch
        {
            // Covers errors raised while iterating, since the enumerations are lazy.
            return false;
        }

        return false;
    }

    public static bool IsMarkdownFile(string path)
    {
        var ext = Path.GetExtension(path);
        return ext.Equals(".md", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".markdown", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsSkippedDirectory(string path)
    {
        var name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        if (string.IsNullOrEmpty(name))
            return true;
        // Any name starting with a dot is skipped, except .github. So .github is kept, and every
        // other dot-folder is hidden whether or not it appears in the list.
        if (name.StartsWith('.') && !name.Equals(".github", StringComparison.OrdinalIgnoreCase))
        {
            // Skip tool folders on the explicit list.
            if (SkipDirNames.Contains(name))
                return true;
            // Skip any dot-directory except .github (workflows).
            if (!name.Equals(".github", StringComparison.OrdinalIgnoreCase))
                return true;
        }

        // Plain names such as bin or node_modules are caught here.
        return SkipDirNames.Contains(name);
    }

    private static IEnumerable<string> SafeEnumerateDirectories(string dir)
    {
        try
        {
            // Returns a lazy sequence. Errors that arise later, during iteration, reach the
            // caller's catch.
            return Directory.EnumerateDirectories(dir);
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    private static IEnumerable<string> SafeEnumerateFiles(string dir)
    {
        try
        {
            return Directory.EnumerateFiles(dir);
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    private static bool IsUnder(string path, string root)
    {
        try
        {
            var full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (string.Equals(full, rootFull, StringComparison.OrdinalIgnoreCase))
                return true;
            // The separator is appended so that C:\Notes2 does not count as under C:\Notes. A path
            // equal to root counts as under it.
            var prefix = rootFull + Path.DirectorySeparatorChar;
            return full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private void SyncWatchers()
    {
        lock (_watchLock)
        {
            var wanted = new HashSet<string>(_favorites.GetAll(), StringComparer.OrdinalIgnoreCase);

            foreach (var key in _watchers.Keys.ToList())
            {
                if (!wanted.Contains(key))
                {
                    _watchers[key].Dispose();
                    _watchers.Remove(key);
                }
            }

            foreach (var root in wanted)
            {
                // Roots that already have a watcher, or whose folder does not exist, are skipped.
                // Such a root is tried again on the next sync.
                if (_watchers.ContainsKey(root) || !Directory.Exists(root))
                    continue;
                try
                {
                    var w = new FileSystemWatcher(root)
                    {
                        IncludeSubdirectories = true,
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite,
                        InternalBufferSize = 64 * 1024,
                    };
                    w.Created += OnFileSystemEvent;
                    w.Deleted += OnFileSystemEvent;
                    w.Changed += OnFileSystemEvent;
                    w.Renamed += OnFileSystemRenamed;
                    w.Error += OnFileSystemError;
                    // Events are turned on only after the handlers are attached, so none are lost.
                    w.EnableRaisingEvents = true;
                    _watchers[root] = w;
                }
                catch
                {
                    // Root may be on a volume that does not support watchers (network, etc.).
                }
            }
        }
    }

    private void OnFileSystemRenamed(object sender, RenamedEventArgs e)
    {
        // The event is ignored only when both names are ignored. Renaming notes.txt to notes.md,
        // or the other way round, still refreshes.
        if (ShouldIgnoreWatchPath(e.FullPath) && ShouldIgnoreWatchPath(e.OldFullPath))
            return;
        ScheduleRefresh();
    }

    private void OnFileSystemEvent(object sender, FileSystemEventArgs e)
    {
        if (ShouldIgnoreWatchPath(e.FullPath))
            return;
        ScheduleRefresh();
    }

    private void OnFileSystemError(object sender, ErrorEventArgs e)
    {
        // A watcher error, such as a buffer overflow, may mean events were lost. The watchers are
        // resynced and a full refresh is queued.
        try { SyncWatchers(); }
        catch { /* ignore */ }
        ScheduleRefresh();
    }

    private static bool ShouldIgnoreWatchPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return true;
        try
        {
            var full = Path.GetFullPath(path);
            // A path is ignored if any segment is in the skip set or is a dot-folder other than
            // .github. The segments checked include those of the root path itself.
            foreach (var seg in full.Split(
                         [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
                         StringSplitOptions.RemoveEmptyEntries))
            {
                if (SkipDirNames.Contains(seg))
                    return true;
                if (seg.StartsWith('.') && !seg.Equals(".github", StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            var ext = Path.GetExtension(full);
            // Names with no extension, usually folders, still count. Files with an extension other
            // than .md or .markdown are ignored.
            if (!string.IsNullOrEmpty(ext)
                && !ext.Equals(".md", StringComparison.OrdinalIgnoreCase)
                && !ext.Equals(".markdown", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        catch
        {
            return true;
        }

        return false;
    }

    private void ScheduleRefresh()
    {
        var next = new CancellationTokenSource();
        // Each new event cancels the wait before it, so a burst of events leads to a single
        // Refresh, 250 ms after the last one.
        var previous = Interlocked.Exchange(ref _debounceCts, next);
        try { previous?.Cancel(); }
        catch (ObjectDisposedException) { }
        previous?.Dispose();
        // The task is started without being awaited. Cancellation ends it quietly inside
        // DebouncedRefreshAsync.
        _ = DebouncedRefreshAsync(next.Token);
    }

    private async Task DebouncedRefreshAsync(CancellationToken ct)
    {
        try
        {
            await Task.Delay(250, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // The disposed flag is checked again inside the posted callback, because Dispose may run
        // between the Post and the callback.
        if (_disposed)
            return;
        if (_syncContext is null)
        {
            Refresh();
            return;
        }
        _syncContext.Post(_ =>
        {
            if (!_disposed)
                Refresh();
        }, null);
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        // The flag is set first, so that a refresh already queued sees it and does nothing.
        _disposed = true;
        _favorites.Changed -= OnFavoritesChanged;
        try { _debounceCts?.Cancel(); }
        catch (ObjectDisposedException) { /* ignore */ }
        _debounceCts?.Dispose();
        _debounceCts = null;

        // Taken under the same lock as SyncWatchers, so that an error handler that is resyncing
        // cannot add a watcher while they are being disposed.
        lock (_watchLock)
        {
            foreach (var w in _watchers.Values)
                w.Dispose();
            _watchers.Clear();
        }
    }
}
