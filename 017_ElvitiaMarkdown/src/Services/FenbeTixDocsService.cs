using System.Linq;
using System.Runtime.CompilerServices;

namespace Elvitia.Markdown.Services;

/// <summary>
/// The shareable brain behind the FenbeTix flavor of the browse panel: repository, branch, and file
/// tree state plus tree lazy-loading, behind the small <see cref="IFenbeTixApi"/> seam so no page, and
/// no higher layer, touches HTTP, the SDK, or parsing. Unlike the local <see cref="FolderService"/>,
/// remote listing and reads are inherently async, so the load calls await and raise
/// <see cref="Changed"/>. One "current repo" and one "current branch" describe what the tree shows.
///
/// Scope margins, kept deliberately small:
/// - Read AND write: an edit commits back to the branch via <see cref="CommitAsync"/>, gated by a
///   <see cref="FenbeTixConflictException"/> optimistic check against the loaded blob sha. A folder is
///   a pure tree disclosure: selecting a loaded repo/branch shows its root level with folders
///   collapsed, and toggling one lazy-fetches that folder's level once via the seam.
/// - Noise control: the listing is capped at <see cref="MaxEntriesPerFolder"/> entries per folder
///   (excess entries are dropped), known dependency/build folders (<see cref="ShouldSkipDirectory"/>)
///   and dotfolders are hidden, files are down to the Markdown extensions
///   (<see cref="IsMarkdownPath"/>), and ordering is case-insensitive alphabetical, folders first.
/// </summary>
public sealed class FenbeTixDocsService
{
    /// <summary>Maximum number of entries kept from one folder's listing.</summary>
    public const int MaxEntriesPerFolder = 500;
    private readonly IFenbeTixApi _api;
    private readonly Func<bool> _isSignedIn;
    private int _loadGen;

    public FenbeTixDocsService(IFenbeTixApi api, Func<bool> isSignedIn)
    {
        ArgumentNullException.ThrowIfNull(api);
        ArgumentNullException.ThrowIfNull(isSignedIn);
        _api = api;
        _isSignedIn = isSignedIn;
    }

    /// <summary>Signed-in state as of now (not cached).</summary>
    public bool IsSignedIn => _isSignedIn();

    // ---- State consumed by the flavor's Razor ----

    /// <summary>Repositories readable by the signed-in account, sorted case-insensitively by full name.</summary>
    public IReadOnlyList<FenbeTixRepo> Repos { get; private set; } = Array.Empty<FenbeTixRepo>();

    /// <summary>Branches of <see cref="SelectedRepo"/>, default branch first then alphabetical.</summary>
    public IReadOnlyList<FenbeTixBranch> Branches { get; private set; } = Array.Empty<FenbeTixBranch>();

    /// <summary>The current repository (tree root).</summary>
    public FenbeTixRepo? SelectedRepo { get; private set; }

    /// <summary>The current branch: every file read/write targets it.</summary>
    public string? SelectedBranch { get; private set; }

    /// <summary>The repository root's directories then files, filtered and sorted (see class doc).</summary>
    public IReadOnlyList<FenbeTixTreeNode> RootChildren { get; private set; } = Array.Empty<FenbeTixTreeNode>();

    /// <summary>
    /// True while a RunAsync load is outstanding; folder toggles use the node's own loading flag
    /// instead.
    /// </summary>
    public bool IsLoading { get; private set; }

    /// <summary>Last failure, shown as inline status in the panel.</summary>
    public string? Error { get; private set; }

    /// <summary>
    /// Raised after every state change (loading flag, repos/branches, root, folder expansion) so the
    /// browser re-renders.
    /// </summary>
    public event Action? Changed;

    public void Reset()
    {
        // Bumping the generation makes every in-flight load and folder fetch drop its result on
        // return, so nothing repopulates the cleared state.
        _loadGen++;
        Repos = Array.Empty<FenbeTixRepo>();
        SelectedRepo = null;
        Branches = Array.Empty<FenbeTixBranch>();
        SelectedBranch = null;
        RootChildren = Array.Empty<FenbeTixTreeNode>();
        Error = null;
        IsLoading = false;
        Changed?.Invoke();
    }

    // ---- Loading ----

    /// <summary>
    /// Pull the repos readable with the signed-in account, then open a repository: the preferred one
    /// when named and present, else the previously selected one, else the first. Resets when signed
    /// out.
    /// </summary>
    public async Task LoadReposAsync(string? preferredRepo = null, CancellationToken ct = default)
    {
        if (!IsSignedIn)
        {
            Reset();
            return;
        }
        await RunAsync(async gen =>
        {
            var repos = (await _api.ListRepositoriesAsync(ct).ConfigureAwait(true))
                .OrderBy(r => r.FullName, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // A newer load started while the list was in flight; this call leaves Repos and the
            // selection to it.
            if (gen != _loadGen)
            {
                return;
            }
            Repos = repos;
            // An explicit preference wins over the current selection; when neither matches, the
            // first repo in full-name order is opened, and an empty list opens nothing.
            var want = preferredRepo ?? SelectedRepo?.FullName;
            var first = repos.FirstOrDefault(r => string.Equals(r.FullName, want, StringComparison.OrdinalIgnoreCase))
                        ?? repos.FirstOrDefault();
            await SelectRepoCoreAsync(first, preferredBranch: null, gen, ct).ConfigureAwait(true);
        }).ConfigureAwait(true);
    }

    /// <summary>
    /// Open a repository by its case-insensitive "owner/slug" full name: load its branches (default
    /// first, then alphabetical), choose <paramref name="preferredBranch"/> when the repo has it
    /// (else the default, else the first), and render that branch's root level. Unknown names clear
    /// the selection.
    /// </summary>
    public Task SelectRepoAsync(string fullName, string? preferredBranch = null, CancellationToken ct = default)
    {
        var repo = Repos.FirstOrDefault(r => string.Equals(r.FullName, fullName, StringComparison.OrdinalIgnoreCase));
        return RunAsync(gen => SelectRepoCoreAsync(repo, preferredBranch, gen, ct));
    }

    /// <summary>
    /// Switch the current branch of the open repository: every later file read/write targets it, and
    /// the tree re-renders at its root. Unknown branch names are rejected. No-op with no repo open.
    /// </summary>
    public Task SelectBranchAsync(string branch, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(branch);
        if (SelectedRepo == null)
        {
            return Task.CompletedTask;
        }
        // Branch names match case-sensitively here, unlike repo full names.
        if (!Branches.Any(b => b.Name == branch))
        {
            throw new ArgumentException($"Unknown branch '{branch}'.", nameof(branch));
        }
        return RunAsync(async gen =>
        {
            // Set before the fetch so RefFor targets the new branch at once; the tree stays empty
            // until the root arrives.
            SelectedBranch = branch;
            RootChildren = Array.Empty<FenbeTixTreeNode>();
            await LoadRootCoreAsync(gen, ct).ConfigureAwait(true);
        });
    }

    /// <summary>
    /// Reload the open repository/branch's root from the seam. No-op when nothing is open.
    /// </summary>
    public Task RefreshTreeAsync(CancellationToken ct = default)
    {
        return SelectedRepo != null && SelectedBranch != null
            ? RunAsync(gen => LoadRootCoreAsync(gen, ct))
            : Task.CompletedTask;
    }

    /// <summary>
    /// Disclose or collapse a folder. Collapsed: expand it (children loaded once via the seam, then
    /// kept: re-expanding a tree you are walking must not refetch). Expanded: collapse only, keeping
    /// the loaded children.
    /// </summary>
    public async Task ToggleFolderAsync(FenbeTixTreeNode node, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(node);
        if (!node.IsDirectory)
        {
            return;
        }
        if (node.IsExpanded)
        {
            node.IsExpanded = false;
            Changed?.Invoke();
            return;
        }
        if (node.IsLoaded)
        {
            node.IsExpanded = true;
            Changed?.Invoke();
            return;
        }
        // Checked only once a fetch is needed, so collapsing or re-expanding loaded nodes works
        // even with nothing open.
        if (SelectedRepo == null || SelectedBranch == null)
        {
            return; // nothing open to disclose
        }

        // Captured without bumping, so a folder toggle never supersedes a running repo or branch
        // load, while a later Reset or load still makes this fetch's result get dropped.
        var gen = _loadGen;
        node.IsLoadingChildren = true;
        Changed?.Invoke();
        try
        {
            var children = await FetchFolderChildrenAsync(SelectedRepo, SelectedBranch, node.Path, ct)
                .ConfigureAwait(true);
            // The node may belong to a tree that was replaced meanwhile; leaving it unloaded means
            // it refetches if it is ever shown again.
            if (gen != _loadGen)
            {
                return;
            }
            node.Children = children;
            node.IsLoaded = true;
            node.IsExpanded = true;
        }
        catch (OperationCanceledException)
        {
            // Cancelled mid-fetch: resetting the loading flag below is the whole story.
        }
        catch (Exception ex) when (gen == _loadGen)
        {
            Error = ex.Message;
        }
        finally
        {
            // Cleared even for a stale or failed fetch, so the node never stays stuck showing its
            // spinner.
            node.IsLoadingChildren = false;
            if (gen == _loadGen)
            {
                Changed?.Invoke();
            }
        }
    }

    // ---- Reference + read + write ----

    /// <summary>
    /// Build the reference for an entry in the tree (path relative to the repository root), pinned to
    /// the current branch. Throws if nothing is open (no repo - or no branch - selected yet).
    /// </summary>
    public FenbeTixFileRef RefFor(string path)
    {
        if (SelectedRepo == null || SelectedBranch == null)
        {
            throw new InvalidOperationException("Pick a repository and branch first.");
        }
        return new FenbeTixFileRef(SelectedRepo.Owner, SelectedRepo.Slug, SelectedBranch, path);
    }

    /// <summary>Fetch one Markdown file: text plus blob sha. Throws when the branch has no such file.</summary>
    public async Task<FenbeTixFile> OpenAsync(FenbeTixFileRef file, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(file);
        // A null from the seam means no such file on that branch.
        return await _api.GetFileAsync(file.Owner, file.Slug, file.Branch, file.Path, ct).ConfigureAwait(true)
               ?? throw new FileNotFoundException($"{file.Path} was not found on {file.Branch}.", file.Path);
    }

    /// <summary>
    /// Write content back to its branch, conflict-checked against the sha observed at load:
    /// <paramref name="baseSha"/> must equal the file's current blob sha (or be null for a file that
    /// does not exist yet), else <see cref="FenbeTixConflictException"/> - unless
    /// <paramref name="force"/>, which overwrites regardless. Text is compared before writing: an
    /// unchanged save writes nothing and returns a result carrying the current sha and the branch.
    /// A missing <paramref name="message"/> defaults to "Update {path} via DMD".
    /// </summary>
    public async Task<FenbeTixCommitResult> CommitAsync(FenbeTixFileRef file, string content,
        string? baseSha, string? message = null, bool force = false, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(file);
        // Null content is written as an empty file.
        content ??= string.Empty;

        // Fresh read of the branch right before writing; the conflict check and the unchanged
        // check both rest on it.
        var current = await _api.GetFileAsync(file.Owner, file.Slug, file.Branch, file.Path, ct)
            .ConfigureAwait(true);
        // With no base sha the write expects a new file, so any existing file conflicts; with a
        // base sha the file must still exist and match it case-insensitively. For example base
        // "abc1" against current "ABC1" passes, while base "abc1" against a deleted file throws.
        if (!force && (baseSha == null
            ? current != null
            : current == null || !string.Equals(current.Sha, baseSha, StringComparison.OrdinalIgnoreCase)))
        {
            throw new FenbeTixConflictException(file, baseSha, current?.Sha);
        }
        // Compared ordinally, so a change of case or a single whitespace byte still counts as an
        // edit and is written. An unchanged text returns the current sha with an empty second
        // field, and no commit is made.
        if (current != null && string.Equals(current.Text, content, StringComparison.Ordinal))
        {
            return new FenbeTixCommitResult(current.Sha, string.Empty, file.Branch);
        }

        // A supplied message is trimmed; a blank or whitespace-only one falls back to the default.
        var commitMessage = string.IsNullOrWhiteSpace(message) ? DefaultCommitMessage(file) : message.Trim();
        return await _api.WriteFileAsync(file.Owner, file.Slug, file.Branch, file.Path, content,
            commitMessage, ct).ConfigureAwait(true);
    }

    /// <summary>The out-of-the-box commit message: "Update {path} via DMD".</summary>
    public static string DefaultCommitMessage(FenbeTixFileRef file) => $"Update {file.Path} via DMD";

    // ---- Pure rules (static so fake-seam tests drive them directly) ----

    /// <summary>The Markdown extensions shown in the tree ("*.md,*.markdown").</summary>
    public static bool IsMarkdownPath(string path) =>
        path.EndsWith(".md", StringComparison.OrdinalIgnoreCase)
        || path.EndsWith(".markdown", StringComparison.OrdinalIgnoreCase);

    /// <summary>True for directories that are dependency/build noise and never walked or shown.</summary>
    public static bool ShouldSkipDirectory(string name) =>
        name.StartsWith('.')
        || name == "node_modules"
        || name == "bin"
        || name == "obj";

    private async Task SelectRepoCoreAsync(FenbeTixRepo? repo, string? preferredBranch, int gen,
        CancellationToken ct)
    {
        // The old branch list and tree are cleared before the await, so the panel never shows
        // branches or files of the previous repo under the new one.
        SelectedRepo = repo;
        Branches = Array.Empty<FenbeTixBranch>();
        SelectedBranch = null;
        RootChildren = Array.Empty<FenbeTixTreeNode>();
        if (repo == null)
        {
            return;
        }

        var branches = (await _api.ListBranchesAsync(repo.Owner, repo.Slug, ct).ConfigureAwait(true))
            .OrderByDescending(b => b.IsDefault)
            .ThenBy(b => b.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (gen != _loadGen)
        {
            return;
        }
        Branches = branches;
        // Fallback order: the requested branch (exact, case-sensitive), then the branch flagged
        // default, then the repo's stored default name, then the first in sort order.
        var chosen = branches.FirstOrDefault(b => b.Name == preferredBranch)?.Name
                     ?? branches.FirstOrDefault(b => b.IsDefault)?.Name
                     ?? branches.FirstOrDefault(b => b.Name == repo.DefaultBranch)?.Name
                     ?? branches.FirstOrDefault()?.Name;
        SelectedBranch = chosen;
        if (chosen == null)
        {
            return; // no branches: nothing to show
        }
        await LoadRootCoreAsync(gen, ct).ConfigureAwait(true);
    }

    private async Task LoadRootCoreAsync(int gen, CancellationToken ct)
    {
        // Callers only reach here with both a repo and a branch selected.
        var repo = SelectedRepo!;
        var branch = SelectedBranch!;
        var root = await FetchFolderChildrenAsync(repo, branch, string.Empty, ct).ConfigureAwait(true);
        if (gen != _loadGen)
        {
            return;
        }
        RootChildren = root;
    }

    private async Task<IReadOnlyList<FenbeTixTreeNode>> FetchFolderChildrenAsync(FenbeTixRepo repo,
        string branch, string path, CancellationToken ct)
    {
        var entries = await _api.GetTreeAsync(repo.Owner, repo.Slug, branch, path, ct).ConfigureAwait(true);
        var directories = new List<FenbeTixTreeNode>();
        var files = new List<FenbeTixTreeNode>();
        foreach (var entry in entries)
        {
            // Cap the listing: only the first MaxEntriesPerFolder kept entries survive, so a giant
            // folder stops here instead of being walked.
            if (directories.Count + files.Count >= MaxEntriesPerFolder)
            {
                break;
            }
            // The root level uses an empty path, so children join as "name" at the root and
            // "parent/name" below it.
            var childPath = path.Length == 0 ? entry.Name : path + "/" + entry.Name;
            if (entry.IsDirectory)
            {
                if (!ShouldSkipDirectory(entry.Name))
                {
                    directories.Add(new FenbeTixTreeNode
                    {
                        Name = entry.Name,
                        Path = childPath,
                        IsDirectory = true,
                    });
                }
            }
            else if (IsMarkdownPath(entry.Name))
            {
                files.Add(new FenbeTixTreeNode
                {
                    Name = entry.Name,
                    Path = childPath,
                    IsDirectory = false,
                    IsLoaded = true,
                });
            }
        }
        // Sorting runs after filtering and the cap, so the cap keeps the first entries in the
        // order the seam returned them, not alphabetically.
        directories.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        files.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        // Folders come first, then files, each alphabetical ignoring case.
        return directories.Concat(files).ToList();
    }

    /// <summary>
    /// Run one load with generation tracking: bumping the generation supersedes any in-flight load
    /// (its results are dropped), cancellation is silent, and failures surface in <see cref="Error"/>.
    /// </summary>
    private async Task RunAsync(Func<int, Task> work)
    {
        // Each load takes a fresh generation; any await that resumes with a different value was
        // superseded by a later load or Reset and must leave the published state alone. Without
        // this check a slow first response could overwrite the state of a newer selection.
        var gen = ++_loadGen;
        IsLoading = true;
        Error = null;
        Changed?.Invoke();
        try
        {
            await work(gen).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) when (gen == _loadGen)
        {
            Error = ex.Message;
        }
        finally
        {
            // Only the newest load clears the loading flag. An older load finishing late must not
            // hide the spinner of the one still running.
            if (gen == _loadGen)
            {
                IsLoading = false;
                Changed?.Invoke();
            }
        }
    }
}

/// <summary>
/// One repository the signed-in account can read: the owner account name, the repository slug,
/// the display Name, and the repository's stored default branch.
/// </summary>
public sealed record FenbeTixRepo(string Owner, string Slug, string Name, string DefaultBranch)
{
    /// <summary>The "owner/slug" pair - the identity the service and seam key by.</summary>
    public string FullName => $"{Owner}/{Slug}";
}

/// <summary>
/// One branch in a repository, with the commit sha it currently points at and whether it is the
/// repository's default branch (which the picker lists first).
/// </summary>
public sealed record FenbeTixBranch(string Name, string Sha, bool IsDefault);

/// <summary>
/// One directory entry from a tree listing: the entry's name, its object sha as the service reports
/// it, and whether it names a directory. Paths join downward from the repository root.
/// </summary>
public sealed record FenbeTixTreeEntry(string Name, string Sha, bool IsDirectory);

/// <summary>
/// One file read from the service: its current content and the blob sha that identifies the
/// version. The sha is the optimistic-concurrency token: submitted back as a write's base, a mismatch
/// means the branch moved and the write is a conflict.
/// </summary>
public sealed record FenbeTixFile(string Text, string Sha);
