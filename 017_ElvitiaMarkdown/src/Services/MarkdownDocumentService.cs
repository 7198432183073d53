using Markdig;
using Microsoft.Maui.Storage;

namespace Elvitia.Markdown.Services;

/// <summary>
/// The editor's document model: the open tabs, which one is active, its text and view mode, and
/// the file operations on them (open, navigate, save, create, close, retarget after a rename) plus
/// the session kept between runs. There is always at least one tab; an untitled empty one stands in
/// when nothing is open.
/// </summary>
public sealed class MarkdownDocumentService
{
    private static readonly MarkdownPipeline Pipeline =
        new MarkdownPipelineBuilder().UseAdvancedExtensions().Build();

    private readonly RecentFilesStore _recents;
    private readonly string _sessionFile;
    private readonly List<MarkdownTab> _tabs = new();
    private MarkdownTab _active;
    private string? _pendingOpenPath;

    public MarkdownDocumentService(RecentFilesStore recents, string? sessionFile = null)
    {
        ArgumentNullException.ThrowIfNull(recents);
        _recents = recents;
        _sessionFile = sessionFile ?? AppDataPaths.For("session.json");
        _active = new MarkdownTab();
        _tabs.Add(_active);
    }

    /// <summary>Raised after any change of tabs, active tab, content or view mode.</summary>
    public event Action? Changed;

    /// <summary>Raised when the window is asked to close while files are unsaved.</summary>
    public event Action? AppClosePromptRequested;

    public IReadOnlyList<MarkdownTab> Tabs => _tabs;
    public MarkdownTab Active => _active;
    public string ActiveId => _active.Id;
    public string Content => _active.Content;
    public string? FilePath => _active.FilePath;
    public bool IsFormattedView { get; private set; }
    public bool HasAnyDirty => _tabs.Any(t => t.IsDirty);
    public bool CanGoBack => _active.BackStack.Count > 0;

    /// <summary>Set once every file is saved or discarded for exit; the next window close goes through.</summary>
    public bool AllowAppClose { get; set; }

    /// <summary>Saves a FenbeTix tab (commit to its branch); set by the page that can sign in.</summary>
    public Func<MarkdownTab, CancellationToken, Task>? RemoteSaver { get; set; }

    public void Activate(string tabId)
    {
        var tab = _tabs.FirstOrDefault(t => t.Id == tabId);
        if (tab is null || ReferenceEquals(tab, _active)) return;
        _active = tab;
        Changed?.Invoke();
    }

    public void SetContent(string content)
    {
        content ??= string.Empty;
        if (string.Equals(_active.Content, content, StringComparison.Ordinal)) return;
        _active.Content = content;
        _active.IsDirty = true;
        Changed?.Invoke();
    }

    public void SetViewMode(bool formatted)
    {
        if (IsFormattedView == formatted) return;
        IsFormattedView = formatted;
        Changed?.Invoke();
    }

    public string RenderHtml() => Markdig.Markdown.ToHtml(_active.Content, Pipeline);

    /// <summary>Wraps the selection [start, start+length) of the active text in the two markers.</summary>
    public void InsertAroundSelection(string before, string after, int start, int length)
    {
        var text = _active.Content;
        start = Math.Clamp(start, 0, text.Length);
        length = Math.Clamp(length, 0, text.Length - start);
        SetContent(text[..start] + before + text.Substring(start, length) + after + text[(start + length)..]);
    }

    /// <summary>Asks the user for a file and opens it.</summary>
    public async Task OpenAsync()
    {
        var picked = await FilePicker.Default.PickAsync(new PickOptions { PickerTitle = "Open markdown" });
        if (picked is not null)
            await OpenPathAsync(picked.FullPath);
    }

    /// <summary>
    /// Opens a local file in a tab: an already open file is activated, otherwise it gets a new tab,
    /// or takes over the active tab when that one is blank.
    /// </summary>
    public async Task OpenPathAsync(string path)
    {
        var full = Path.GetFullPath(path);
        var open = _tabs.FirstOrDefault(t => t.FilePath is not null && MarkdownLinkResolver.PathsEqual(t.FilePath, full));
        if (open is not null)
        {
            _active = open;
            Changed?.Invoke();
            return;
        }

        var text = await File.ReadAllTextAsync(full);
        var tab = _active.IsBlank ? _active : new MarkdownTab();
        tab.FilePath = full;
        tab.Content = text;
        tab.IsDirty = false;
        if (!ReferenceEquals(tab, _active))
        {
            _tabs.Insert(_tabs.IndexOf(_active) + 1, tab);
            _active = tab;
        }
        _recents.Touch(full);
        Changed?.Invoke();
    }

    /// <summary>
    /// Follows a link in the active tab, remembering the current file for Back. A tab with unsaved
    /// or remote content keeps it and the file opens in its own tab instead.
    /// </summary>
    public async Task NavigateInActiveTabAsync(string path)
    {
        var tab = _active;
        if (tab.IsDirty || tab.IsRemote || tab.FilePath is null)
        {
            await OpenPathAsync(path);
            return;
        }

        var full = Path.GetFullPath(path);
        var text = await File.ReadAllTextAsync(full);
        tab.BackStack.Push(tab.FilePath);
        tab.FilePath = full;
        tab.Content = text;
        tab.IsDirty = false;
        _recents.Touch(full);
        Changed?.Invoke();
    }

    public void GoBack()
    {
        var tab = _active;
        if (tab.BackStack.Count == 0) return;
        var previous = tab.BackStack.Pop();
        tab.Content = File.ReadAllText(previous);
        tab.FilePath = previous;
        tab.IsDirty = false;
        Changed?.Invoke();
    }

    /// <summary>
    /// Saves the active tab: a remote tab commits through <see cref="RemoteSaver"/>, a local file is
    /// written, and an untitled note is written as a new file in a folder the user picks.
    /// </summary>
    public async Task SaveAsync(CancellationToken ct = default)
    {
        var tab = _active;
        if (tab.IsRemote)
        {
            var saver = RemoteSaver ?? throw new InvalidOperationException("Sign in to save to ELVITIA Git.");
            await saver(tab, ct);
            Changed?.Invoke();
            return;
        }

        if (tab.FilePath is null)
        {
            var folder = await PickFolderAsync();
            if (string.IsNullOrWhiteSpace(folder)) return;
            tab.FilePath = MarkdownNewFile.ResolvePath(folder, MarkdownNewFile.SuggestFileName(folder));
        }

        await File.WriteAllTextAsync(tab.FilePath, tab.Content, ct);
        tab.IsDirty = false;
        _recents.Touch(tab.FilePath);
        Changed?.Invoke();
    }

    /// <summary>Creates an empty file in the folder and opens it.</summary>
    public Task CreateNewFileAsync(string folder, string fileName) =>
        OpenPathAsync(MarkdownNewFile.CreateEmpty(folder, fileName));

    public void CloseTab(string tabId)
    {
        var index = _tabs.FindIndex(t => t.Id == tabId);
        if (index < 0) return;
        var closing = _tabs[index];
        _tabs.RemoveAt(index);
        if (_tabs.Count == 0)
            _tabs.Add(new MarkdownTab());
        if (ReferenceEquals(closing, _active))
            _active = _tabs[Math.Min(index, _tabs.Count - 1)];
        Changed?.Invoke();
    }

    /// <summary>Closes the tabs of a deleted file, or of every file under a deleted folder.</summary>
    public void CloseTabsForDiskPath(string path, bool isDirectory)
    {
        foreach (var tab in _tabs.Where(t => t.FilePath is not null
                     && FolderItemActions.MapTabPath(t.FilePath, path, null, isDirectory) is null).ToList())
            CloseTab(tab.Id);
    }

    /// <summary>Points the tabs of a renamed file, or of files under a renamed folder, at the new path.</summary>
    public void RetargetDiskPath(string oldPath, string newPath, bool isDirectory)
    {
        var changed = false;
        foreach (var tab in _tabs.Where(t => t.FilePath is not null))
        {
            var mapped = FolderItemActions.MapTabPath(tab.FilePath!, oldPath, newPath, isDirectory);
            if (mapped is not null && !string.Equals(mapped, tab.FilePath, StringComparison.Ordinal))
            {
                tab.FilePath = mapped;
                changed = true;
            }
        }
        if (changed) Changed?.Invoke();
    }

    /// <summary>Drops unsaved edits: files go back to their text on disk, other tabs to clean.</summary>
    public void DiscardAllDirty()
    {
        foreach (var tab in _tabs.Where(t => t.IsDirty))
        {
            if (tab.FilePath is not null && File.Exists(tab.FilePath))
                tab.Content = File.ReadAllText(tab.FilePath);
            tab.IsDirty = false;
        }
        AllowAppClose = true;
        Changed?.Invoke();
    }

    /// <summary>
    /// Saves every unsaved tab before the app exits. False when one could not be saved (cancelled,
    /// conflict or error); the tab that failed is left active.
    /// </summary>
    public async Task<bool> TrySaveAllForExitAsync()
    {
        foreach (var tab in _tabs.Where(t => t.IsDirty).ToList())
        {
            _active = tab;
            try
            {
                await SaveAsync();
            }
            catch
            {
                Changed?.Invoke();
                return false;
            }
            if (tab.IsDirty) return false;
        }
        AllowAppClose = true;
        return true;
    }

    /// <summary>
    /// The window's close request: true when it may close now, else the unsaved-changes prompt is
    /// raised.
    /// </summary>
    public bool RequestAppClose()
    {
        if (AllowAppClose || !HasAnyDirty) return true;
        AppClosePromptRequested?.Invoke();
        return false;
    }

    /// <summary>Remembers the open local files, the active one and the view mode for the next run.</summary>
    public void PersistSession()
    {
        var paths = _tabs.Where(t => t.FilePath is not null).Select(t => t.FilePath!).ToList();
        AppDataPaths.Write(_sessionFile, new Session(paths, _active.FilePath, IsFormattedView));
    }

    public async Task RestoreSessionAsync()
    {
        var session = AppDataPaths.Read<Session>(_sessionFile);
        if (session is null) return;
        IsFormattedView = session.Formatted;
        foreach (var path in session.Paths.Where(File.Exists))
            await OpenPathAsync(path);
        var active = _tabs.FirstOrDefault(t => t.FilePath is not null
            && session.ActivePath is not null && MarkdownLinkResolver.PathsEqual(t.FilePath, session.ActivePath));
        if (active is not null) _active = active;
        Changed?.Invoke();
    }

    /// <summary>Opens a file read from a FenbeTix branch; an open tab of the same file is reused.</summary>
    public void OpenRemote(FenbeTixFileRef file, FenbeTixFile content)
    {
        var tab = _tabs.FirstOrDefault(t => t.Remote == file);
        if (tab is null)
        {
            tab = _active.IsBlank ? _active : new MarkdownTab();
            if (!ReferenceEquals(tab, _active))
                _tabs.Insert(_tabs.IndexOf(_active) + 1, tab);
            tab.Remote = file;
            tab.Content = content.Text;
            tab.RemoteSha = content.Sha;
            tab.IsDirty = false;
        }
        _active = tab;
        Changed?.Invoke();
    }

    /// <summary>Replaces a remote tab's text with the branch's latest, dropping its edits.</summary>
    public void ReloadRemote(string tabId, FenbeTixFile latest)
    {
        var tab = _tabs.FirstOrDefault(t => t.Id == tabId);
        if (tab is null) return;
        tab.Content = latest.Text;
        tab.RemoteSha = latest.Sha;
        tab.IsDirty = false;
        Changed?.Invoke();
    }

    public void NotifyRemoteSaved() => Changed?.Invoke();

    public Task<string?> PickFolderAsync() => FolderPicker.Default.PickAsync();

    /// <summary>The active file's folder, else the user's documents folder.</summary>
    public string SuggestedNewDirectory()
    {
        var dir = _active.FilePath is not null ? Path.GetDirectoryName(_active.FilePath) : null;
        if (!string.IsNullOrWhiteSpace(dir)) return dir;
        var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        return string.IsNullOrWhiteSpace(docs) ? Environment.CurrentDirectory : docs;
    }

    /// <summary>Keeps the file named on the command line for the page to open once it is up.</summary>
    public void CaptureLaunchArgs(string[] args) => _pendingOpenPath = MarkdownLaunchArgs.ResolveOpenPath(args);

    /// <summary>A file handed over by a second launch; the page opens it on the next change.</summary>
    public void RequestOpenPathOrActivate(string path)
    {
        _pendingOpenPath = path;
        Changed?.Invoke();
    }

    public bool TryTakePendingOpenPath(out string path)
    {
        path = _pendingOpenPath ?? string.Empty;
        _pendingOpenPath = null;
        return path.Length > 0;
    }

    private sealed record Session(List<string> Paths, string? ActivePath, bool Formatted);
}
