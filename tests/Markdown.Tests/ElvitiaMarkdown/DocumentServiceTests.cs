using Elvitia.Markdown.Services;

namespace Markdown.Tests.ElvitiaMarkdown;

public class DocumentServiceTests
{
    /// <summary>
    /// The recent-files and session files live in the test's temporary directory, so tests share no
    /// state.
    /// </summary>
    private static MarkdownDocumentService NewDoc(TempDir dir) =>
        new(new RecentFilesStore(Path.Combine(dir.Path, "recent.json")), Path.Combine(dir.Path, "session.json"));

    [Fact]
    public async Task OpenEditSaveWritesTheFile()
    {
        using var dir = new TempDir();
        var file = dir.File("note.md", "# old");
        var doc = NewDoc(dir);

        await doc.OpenPathAsync(file);
        Assert.Single(doc.Tabs);
        Assert.Equal(file, doc.FilePath);

        doc.SetContent("# new");
        Assert.True(doc.Active.IsDirty);
        // The tab title gains a trailing "*" while there are unsaved changes.
        Assert.Equal("note.md*", doc.Active.Title);

        await doc.SaveAsync();
        Assert.Equal("# new", File.ReadAllText(file));
        Assert.False(doc.HasAnyDirty);
    }

    [Fact]
    public async Task SecondOpenActivatesAndClosingLastTabLeavesBlank()
    {
        using var dir = new TempDir();
        var a = dir.File("a.md", "a");
        var b = dir.File("b.md", "b");
        var doc = NewDoc(dir);

        await doc.OpenPathAsync(a);
        await doc.OpenPathAsync(b);
        // Opening a file that is already open activates its tab instead of adding a second one.
        await doc.OpenPathAsync(a);
        Assert.Equal(2, doc.Tabs.Count);
        Assert.Equal(a, doc.FilePath);

        doc.CloseTab(doc.Tabs[0].Id);
        // Closing the last tab leaves one blank tab with no path, so Tabs is never empty.
        doc.CloseTab(doc.Tabs[0].Id);
        Assert.Single(doc.Tabs);
        Assert.Null(doc.FilePath);
    }

    [Fact]
    public async Task NavigateThenGoBackReturnsToPreviousFile()
    {
        using var dir = new TempDir();
        var a = dir.File("a.md", "[b](b.md)");
        var b = dir.File("b.md", "b");
        var doc = NewDoc(dir);
        await doc.OpenPathAsync(a);

        // Navigation replaces the file within the same tab and records history. Going back does
        // not open another tab.
        await doc.NavigateInActiveTabAsync(b);
        Assert.Equal(("b", true), (doc.Content, doc.CanGoBack));

        doc.GoBack();
        Assert.Equal(a, doc.FilePath);
        Assert.Single(doc.Tabs);
    }

    [Fact]
    public async Task FolderRenameRetargetsTabsAndDeleteClosesThem()
    {
        using var dir = new TempDir();
        var file = dir.File(Path.Combine("docs", "a.md"), "a");
        var doc = NewDoc(dir);
        await doc.OpenPathAsync(file);

        var renamed = FolderItemActions.Rename(Path.Combine(dir.Path, "docs"), isDirectory: true, "notes");
        // Renaming the folder retargets every open tab beneath it, and closing by folder path
        // closes those tabs.
        doc.RetargetDiskPath(Path.Combine(dir.Path, "docs"), renamed, isDirectory: true);
        Assert.Equal(Path.Combine(renamed, "a.md"), doc.FilePath);

        doc.CloseTabsForDiskPath(renamed, isDirectory: true);
        Assert.Null(doc.FilePath);
    }

    [Fact]
    public async Task SessionRestoresOpenFilesAndActiveOne()
    {
        using var dir = new TempDir();
        var a = dir.File("a.md", "a");
        var b = dir.File("b.md", "b");
        var doc = NewDoc(dir);
        await doc.OpenPathAsync(a);
        await doc.OpenPathAsync(b);
        // The first tab is made active, not the last one opened, so the session must record which
        // tab was active.
        doc.Activate(doc.Tabs[0].Id);
        doc.PersistSession();

        var next = NewDoc(dir);
        await next.RestoreSessionAsync();

        Assert.Equal([a, b], next.Tabs.Select(t => t.FilePath));
        Assert.Equal(a, next.FilePath);
    }

    [Fact]
    public void InsertAroundSelectionWrapsTheSelectedText()
    {
        using var dir = new TempDir();
        var doc = NewDoc(dir);
        doc.SetContent("say hello");

        // Start 4 with length 5 selects "hello" in "say hello", giving "say **hello**".
        doc.InsertAroundSelection("**", "**", 4, 5);

        Assert.Equal("say **hello**", doc.Content);
        Assert.Contains("<strong>hello</strong>", doc.RenderHtml());
    }
}
