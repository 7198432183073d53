using Elvitia.Markdown.Services;

namespace Markdown.Tests.ElvitiaMarkdown;

public class ServicesTests
{
    [Fact]
    public void LinkMapFindsOutboundAndInboundLinks()
    {
        // Nested three deep: the backlink scan also walks the note's two parent folders.
        using var dir = new TempDir();
        var notes = Path.Combine("x", "y", "notes");
        var target = dir.File(Path.Combine(notes, "b.md"), "[back](a.md)");
        var source = dir.File(Path.Combine(notes, "a.md"), "x");
        var map = new MarkdownLinkMapService(new FavoriteFoldersStore(Path.Combine(dir.Path, "fav.json")));

        // Links resolve against the source file's folder. The missing c.md is still listed with
        // its full path and the status Missing.
        var snap = map.Build("[a](b.md) [gone](c.md)", source);

        Assert.Equal([(target, LinkMapStatus.Valid), (Path.Combine(dir.Path, notes, "c.md"), LinkMapStatus.Missing)],
            snap.Outbound.Select(n => (n.FullPath, n.Status)));
        // b.md counts as inbound because it links back to a.md.
        Assert.Equal([target], snap.Inbound.Select(n => n.FullPath));
    }

    [Fact]
    public void HtmlConvertsBackToMarkdown() =>
        Assert.Equal("**x**\n", HtmlToMarkdownConverter.FromHtml("<p><strong>x</strong></p>"));

    [Fact]
    public void FolderTreeListsOnlyFoldersHoldingMarkdown()
    {
        using var dir = new TempDir();
        dir.File(Path.Combine("docs", "deep", "a.md"), "a");
        dir.File(Path.Combine("assets", "x.txt"), "x");
        dir.File(Path.Combine("node_modules", "r.md"), "r");
        dir.File("top.md", "t");
        var favorites = new FavoriteFoldersStore(Path.Combine(dir.Path, "fav.json"));
        Assert.True(favorites.Add(dir.Path));
        // Adding a folder that is already a favorite returns false and adds nothing.
        Assert.False(favorites.Add(dir.Path));
        // File-system watching is off, so the tree changes only through explicit calls.
        using var tree = new FolderTreeService(favorites, watchFileSystem: false);

        var root = Assert.Single(tree.GetRoots());
        tree.ToggleExpand(root);

        // assets holds no Markdown and is left out. node_modules is left out even though it holds
        // Markdown, and docs is kept because Markdown sits deeper inside it.
        Assert.Equal(["docs", "top.md"], root.Children!.Select(c => c.Name));
    }

    [Fact]
    public void NewFileNamesStayInsideTheFolder()
    {
        using var dir = new TempDir();
        // Names that climb out of the folder or carry another extension are refused. A bare name
        // gets ".md" appended.
        Assert.Throws<ArgumentException>(() => MarkdownNewFile.ResolvePath(dir.Path, "../x.md"));
        Assert.Throws<ArgumentException>(() => MarkdownNewFile.ResolvePath(dir.Path, "x.txt"));
        Assert.Equal(Path.Combine(dir.Path, "x.md"), MarkdownNewFile.ResolvePath(dir.Path, "x"));
    }

    [Fact]
    public void RecentsKeepNewestFirstWithoutDuplicates()
    {
        using var dir = new TempDir();
        var recents = new RecentFilesStore(Path.Combine(dir.Path, "recent.json"));
        recents.Touch(Path.Combine(dir.Path, "a.md"));
        recents.Touch(Path.Combine(dir.Path, "b.md"));
        // Touching a.md again moves it to the front without a duplicate. Reading through a fresh
        // store shows the order was persisted.
        recents.Touch(Path.Combine(dir.Path, "a.md"));

        Assert.Equal(["a.md", "b.md"], new RecentFilesStore(Path.Combine(dir.Path, "recent.json")).GetAll().Select(r => r.FileName));
    }

    [Fact]
    public async Task RemoteCommitRefusesAMovedFile()
    {
        var api = new InMemoryFenbeTix();
        var docs = new FenbeTixDocsService(api, () => true);
        await docs.LoadReposAsync();
        var file = docs.RefFor("README.md");
        var opened = await docs.OpenAsync(file);

        // This simulates an edit made elsewhere, so the stored sha no longer matches the one from
        // opening.
        api.Files["README.md"] = new FenbeTixFile("changed elsewhere", "sha2");

        // A commit based on a stale sha is refused as a conflict. Only force overwrites the remote
        // file.
        await Assert.ThrowsAsync<FenbeTixConflictException>(() => docs.CommitAsync(file, "mine", opened.Sha));
        var forced = await docs.CommitAsync(file, "mine", opened.Sha, force: true);
        Assert.Equal("mine", api.Files["README.md"].Text);
        Assert.Equal("main", forced.Branch);
    }

    /// <summary>Test double of the FenbeTix server seam: one repo, one branch, flat files.</summary>
    private sealed class InMemoryFenbeTix : IFenbeTixApi
    {
        /// <summary>
        /// The fake starts with one file, README.md, at sha1.
        /// </summary>
        public Dictionary<string, FenbeTixFile> Files { get; } = new() { ["README.md"] = new("hello", "sha1") };

        public Task<IReadOnlyList<FenbeTixRepo>> ListRepositoriesAsync(CancellationToken ct = default) =>
            Task.FromResult<IReadOnlyList<FenbeTixRepo>>([new("me", "docs", "Docs", "main")]);

        public Task<IReadOnlyList<FenbeTixBranch>> ListBranchesAsync(string owner, string slug, CancellationToken ct = default) =>
            Task.FromResult<IReadOnlyList<FenbeTixBranch>>([new("main", "c1", true)]);

        public Task<IReadOnlyList<FenbeTixTreeEntry>> GetTreeAsync(string owner, string slug, string branch, string path, CancellationToken ct = default) =>
            Task.FromResult<IReadOnlyList<FenbeTixTreeEntry>>(Files.Select(f => new FenbeTixTreeEntry(f.Key, f.Value.Sha, false)).ToList());

        public Task<FenbeTixFile?> GetFileAsync(string owner, string slug, string branch, string path, CancellationToken ct = default) =>
            Task.FromResult(Files.GetValueOrDefault(path));

        public Task<FenbeTixCommitResult> WriteFileAsync(string owner, string slug, string branch, string path, string content, string message, CancellationToken ct = default)
        {
            // The new sha is derived from the file count after the write. Rewriting README.md
            // keeps the count at 1, so it becomes "sha11".
            Files[path] = new FenbeTixFile(content, "sha" + (Files.Count + 10));
            return Task.FromResult(new FenbeTixCommitResult(Files[path].Sha, "commit", branch));
        }
    }
}
