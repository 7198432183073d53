/*
 * Handles saving and closing tabs, sign-in, browsing and committing files in remote repositories,
 * and the editor's formatting toolbar. Edits go through the injected document service: the local
 * _draft is pushed into it with SyncDraftToDoc before saves and opens, then read back from
 * Doc.Content after each change. Long operations set _busy while they run and put exception
 * messages in _error or _loginError, and several handlers return early while _busy is set. In raw
 * view, toolbar actions read the browser selection through JS interop, rewrite the text and queue
 * a caret position; in formatted view they go to ApplyFormattedToolAsync instead.
 */
using Elvitia.Markdown.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using ReverseMarkdown;
using System.Text.Json;

namespace Elvitia.Markdown.Components.Pages;

public partial class Home
{
    [Inject] private ISpellSuggestService Spell { get; set; } = null!;
    [Inject] private IJSRuntime Js { get; set; } = null!;
    [Inject] private AuthenticationStateProvider AuthState { get; set; } = null!;
    [Inject] private FenbeTixDocsService Git { get; set; } = null!;
    [Inject] private OrcAuthService Auth { get; set; } = null!;
    [Inject] private IAppUpdateService AppUpdate { get; set; } = null!;
    [Inject] private ThemeService Theme { get; set; } = null!;
    [Inject] private MarkdownLinkMapService LinkMap { get; set; } = null!;
    [Inject] private FolderTreeService FolderTree { get; set; } = null!;
    [Inject] private FavoriteFoldersStore FavoriteFolders { get; set; } = null!;
    [Inject] private RecentFilesStore Recents { get; set; } = null!;
    [Inject] private MarkdownDocumentService Doc { get; set; } = null!;

    /// <summary>
    /// Holds the editor text; selection offsets that come back from JS are clamped against its
    /// length.
    /// </summary>
    private string _draft = string.Empty;
    private string _previewHtml = string.Empty;
    private string _folderMenuName = "";
    private string _renameName = "";
    private string _newFileName = "Untitled.md";
    private string _newFileFolder = string.Empty;
    private string _loginId = string.Empty;
    private string _loginCode = string.Empty;
    private IReadOnlyList<RecentFileEntry> _recent = Array.Empty<RecentFileEntry>();
    private IReadOnlyList<FolderTreeNode> _folderRoots = Array.Empty<FolderTreeNode>();
    private double _navWidth = 240;

    /// <summary>
    /// Saves one tab, then closes it only if the save left it clean. The draft is synced first and
    /// the tab is activated if needed, because SaveAsync takes no tab argument. If the tab is gone
    /// after the save, the close prompt is dismissed. If the tab is still dirty, the prompt stays
    /// open and the draft is re-bound, so the editor shows the tab's current text.
    /// </summary>
    private async Task SaveAndCloseTabAsync(string tabId)
    {
        _error = null;
        _busy = true;
        try
        {
            SyncDraftToDoc();
            if (Doc.ActiveId != tabId)
            {
                Doc.Activate(tabId);
                BindActiveDraft();
            }

            await Doc.SaveAsync();
            var tab = Doc.Tabs.FirstOrDefault(t => t.Id == tabId);
            if (tab is null)
            {
                _pendingCloseTabId = null;
                _showCloseUnsaved = false;
                return;
            }

            if (tab.IsDirty)
            {
                BindActiveDraft();
                return;
            }

            _pendingCloseTabId = null;
            _showCloseUnsaved = false;
            ForceCloseTab(tabId);
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// With a pending tab close, this closes only that tab, without saving. Otherwise it discards
    /// app-wide: every dirty edit is dropped, the session is persisted and the main window is
    /// forced closed. It does nothing while an operation is busy.
    /// </summary>
    private void CloseDiscardAsync()
    {
        if (_busy) return;
        if (_pendingCloseTabId is { } pendingTab)
        {
            _pendingCloseTabId = null;
            _showCloseUnsaved = false;
            ForceCloseTab(pendingTab);
            return;
        }

        SyncDraftToDoc();
        Doc.DiscardAllDirty();
        Doc.PersistSession();
        _showCloseUnsaved = false;
        _pendingCloseTabId = null;
        App.ForceCloseMainWindow();
    }

    /// <summary>
    /// Dismisses the unsaved-changes prompt and sets AllowAppClose to false, so the pending window
    /// close does not go through.
    /// </summary>
    private void CloseCancel()
    {
        if (_busy) return;
        _showCloseUnsaved = false;
        _pendingCloseTabId = null;
        Doc.AllowAppClose = false;
    }

    private void ToggleLogin()
    {
        _showLogin = !_showLogin;
    }

    private void CloseLogin()
    {
        _showLogin = false;
        _loginError = null;
    }

    private async Task SendCodeAsync()
    {
        _loginError = null;
        _busy = true;
        try
        {
            await Auth.SendAuthCodeAsync(_loginId);
            // Set only when sending succeeds, so a failure leaves the form on the ID step and
            // shows the message in _loginError.
            _codeSent = true;
        }
        catch (Exception ex) { _loginError = ex.Message; }
        finally { _busy = false; }
    }

    private async Task VerifyCodeAsync()
    {
        _loginError = null;
        _busy = true;
        try
        {
            await Auth.VerifyAuthCodeAsync(_loginId, _loginCode);
            (AuthState as MarkdownAuthenticationStateProvider)?.NotifyChanged();
            _showLogin = false;
            _codeSent = false;
            _loginCode = string.Empty;
            // When the Git panel is open, repositories are reloaded without awaiting, so the login
            // dialog closes right away.
            if (_navPanel == NavPanel.Git)
                _ = Git.LoadReposAsync();
        }
        catch (Exception ex) { _loginError = ex.Message; }
        finally { _busy = false; }
    }

    // ───────────────────────────────── git docs

    private void OnGitChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// True only when the active tab's remote matches the selected repository (owner and slug,
    /// ignoring case), the selected branch and the given path exactly. A local tab with no remote
    /// never matches.
    /// </summary>
    private bool IsActiveGitPath(string path)
    {
        var remote = Doc.Active.Remote;
        var repo = Git.SelectedRepo;
        return remote is not null
               && repo is not null
               && string.Equals(remote.Owner, repo.Owner, StringComparison.OrdinalIgnoreCase)
               && string.Equals(remote.Slug, repo.Slug, StringComparison.OrdinalIgnoreCase)
               && remote.Branch == Git.SelectedBranch
               && remote.Path == path;
    }

    private async Task OnGitRepoChanged(ChangeEventArgs e)
    {
        var key = e.Value?.ToString();
        // Blank or missing select values are ignored, so no selection is made with an empty key.
        if (!string.IsNullOrWhiteSpace(key))
            await Git.SelectRepoAsync(key);
    }

    private async Task OnGitBranchChanged(ChangeEventArgs e)
    {
        var branch = e.Value?.ToString();
        if (!string.IsNullOrWhiteSpace(branch))
            await Git.SelectBranchAsync(branch);
    }

    private Task RefreshGitAsync() => Git.LoadReposAsync();

    private Task OnGitFolderToggleAsync(FenbeTixTreeNode node) => Git.ToggleFolderAsync(node);

    /// <summary>
    /// Turns the repository tree into rows for rendering, depth-first, with each parent before its
    /// children. Depth starts at 0 for roots. For example, an expanded root folder holding one file
    /// yields (folder, 0) and then (file, 1).
    /// </summary>
    private static IEnumerable<(FenbeTixTreeNode Node, int Depth)> FlattenGitRows(IReadOnlyList<FenbeTixTreeNode> roots)
    {
        foreach (var node in roots)
            foreach (var row in FlattenGitNode(node, 0))
                yield return row;
    }

    private static IEnumerable<(FenbeTixTreeNode Node, int Depth)> FlattenGitNode(FenbeTixTreeNode node, int depth)
    {
        yield return (node, depth);
        // Files and collapsed folders end the recursion, so hidden children produce no rows.
        if (!node.IsDirectory || !node.IsExpanded)
            yield break;
        foreach (var child in node.Children)
            foreach (var row in FlattenGitNode(child, depth + 1))
                yield return row;
    }

    private Task OnGitFileClickAsync(MouseEventArgs e, string path)
    {
        // Opens the file only when NavInteraction accepts the click count in e.Detail; otherwise
        // nothing happens.
        if (!NavInteraction.ShouldOpenFileOnClick(e.Detail))
            return Task.CompletedTask;
        return OpenGitFileAsync(path);
    }

    private async Task OpenGitFileAsync(string path)
    {
        if (_busy) return;
        _error = null;
        _busy = true;
        try
        {
            SyncDraftToDoc();
            // The raw draft is synced and PullFormattedIntoDocAsync runs before the open, so
            // pending edits reach the current tab before the opened file becomes active.
            await PullFormattedIntoDocAsync();
            var fileRef = Git.RefFor(path);
            var file = await Git.OpenAsync(fileRef);
            Doc.OpenRemote(fileRef, file);
            ShowActiveDocument();
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task SaveRemoteTabAsync(MarkdownTab tab, CancellationToken ct)
    {
        await CommitRemoteTabAsync(tab, force: false, ct);
    }

    /// <summary>
    /// Commits the tab content, passing the last known RemoteSha unless force is set. On success
    /// the stored SHA is replaced by the returned blob SHA when one comes back, the tab is marked
    /// clean and any conflict is cleared. A conflict exception is caught here and recorded as
    /// GitConflictState for that tab, which stays dirty. Other exceptions reach the caller.
    /// </summary>
    private async Task CommitRemoteTabAsync(MarkdownTab tab, bool force, CancellationToken ct)
    {
        if (tab.Remote is null) return;
        try
        {
            var result = await Git.CommitAsync(tab.Remote, tab.Content, tab.RemoteSha, force: force, ct: ct);
            if (result is not null)
                tab.RemoteSha = result.BlobSha;
            tab.IsDirty = false;
            _gitConflict = null;
        }
        catch (FenbeTixConflictException conflict)
        {
            _gitConflict = new GitConflictState(tab.Id, conflict.Message);
        }
    }

    private async Task GitConflictOverwriteAsync()
    {
        var tab = Doc.Tabs.FirstOrDefault(t => t.Id == _gitConflict?.TabId);
        // Cleared before the forced commit, so a new conflict raised by that commit sets it again.
        _gitConflict = null;
        if (tab is null) return;
        _busy = true;
        try
        {
            await CommitRemoteTabAsync(tab, force: true, CancellationToken.None);
            // Runs even when the forced commit hits a conflict, because CommitRemoteTabAsync
            // catches that exception itself.
            Doc.NotifyRemoteSaved();
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task GitConflictReloadAsync()
    {
        var tab = Doc.Tabs.FirstOrDefault(t => t.Id == _gitConflict?.TabId);
        _gitConflict = null;
        if (tab?.Remote is null) return;
        _busy = true;
        try
        {
            var latest = await Git.OpenAsync(tab.Remote);
            // Replaces the tab's content with the latest remote file; the editor is refreshed only
            // when that tab is active.
            Doc.ReloadRemote(tab.Id, latest);
            if (tab.Id == Doc.ActiveId)
                ShowActiveDocument();
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    private void GitConflictCancel() => _gitConflict = null;

    private async Task SignOutAsync()
    {
        Auth.SignOut();
        // Auth and Git state are cleared before the notify call, so listeners see the signed-out
        // state.
        Git.Reset();
        (AuthState as MarkdownAuthenticationStateProvider)?.NotifyChanged();
        _showLogin = false;
        await Task.CompletedTask;
    }

    private Task InsertFontAsync(string id)
    {
        if (Doc.IsFormattedView)
            return ApplyFormattedToolAsync(id);

        var inline = ToolbarCommands.InlineWrap(id);
        // In raw view, ids that have no inline wrap pair do nothing.
        return inline is (var before, var after)
            ? WrapSelectionAsync(before, after)
            : Task.CompletedTask;
    }

    private async Task ToggleToolbarMenuAsync(ToolbarMenuKind kind)
    {
        // Clicking the chip of the menu that is already open closes it.
        if (_toolbarMenu == kind)
        {
            CloseToolbarMenu();
            return;
        }

        _toolbarMenu = kind;
        var chipRef = kind switch
        {
            ToolbarMenuKind.Format => _formatChipRef,
            ToolbarMenuKind.Lists => _listsChipRef,
            ToolbarMenuKind.Insert => _insertChipRef,
            _ => default,
        };

        try
        {
            // The anchor is computed in JS below the chip and stored in client coordinates, then
            // converted to layout coordinates. A null conversion falls back to the client point,
            // and a JS failure puts the menu at 0,0.
            var anchor = await Js.InvokeAsync<JsLayoutPoint>("dmd.anchorBelow", chipRef);
            _toolbarMenuClientX = anchor.X;
            _toolbarMenuClientY = anchor.Y;
            var layout = await Js.InvokeAsync<JsLayoutPoint>("dmd.clientToLayout", anchor.X, anchor.Y);
            if (layout is not null)
            {
                _toolbarMenuLeft = layout.X;
                _toolbarMenuTop = layout.Y;
            }
            else
            {
                _toolbarMenuLeft = anchor.X;
                _toolbarMenuTop = anchor.Y;
            }
        }
        catch (JSException)
        {
            _toolbarMenuLeft = 0;
            _toolbarMenuTop = 0;
        }

        // Set on every path, including after a JS failure.
        _toolbarMenuNeedsPlace = true;
    }

    private void CloseToolbarMenu()
    {
        _toolbarMenu = ToolbarMenuKind.None;
        _toolbarMenuNeedsPlace = false;
    }

    private async Task OnToolbarCommandAsync(string id)
    {
        CloseToolbarMenu();
        if (string.IsNullOrEmpty(id))
            return;

        if (Doc.IsFormattedView)
        {
            await ApplyFormattedToolAsync(id);
            return;
        }

        // Line-prefix commands edit the line at the selection start, replace the whole draft and
        // put the caret where MarkdownLineFormat reports.
        var line = ToolbarCommands.LinePrefix(id);
        if (line is not null)
        {
            var (selStart, _, _) = await ReadSelectionAsync();
            var (raw, lineCaret) = MarkdownLineFormat.ApplyBlockPrefix(_draft, selStart, line);
            ApplyRawText(raw, lineCaret);
            return;
        }

        // Unknown ids fall through with no effect.
        switch (id)
        {
            case "code":
                await WrapSelectionAsync("`", "`");
                break;
            case "strike":
                await WrapSelectionAsync("~~", "~~");
                break;
            case "codeblock":
            {
                var (selStart, selLen, _) = await ReadSelectionAsync();
                var (raw, lineCaret) = MarkdownLineFormat.WrapFencedCode(_draft, selStart, selLen);
                ApplyRawText(raw, lineCaret);
                break;
            }
            case "hr":
                await InsertSnippetAsync("---\n", block: true);
                break;
            case "table":
                await InsertTableAsync();
                break;
            case "math":
                await InsertMathAsync();
                break;
            case "mermaid":
                await InsertMermaidAsync();
                break;
        }
    }

    private void ApplyRawText(string next, int caret)
    {
        Doc.SetContent(next);
        // Read back from Doc.Content rather than taken from next, so _draft matches what
        // SetContent stored.
        _draft = Doc.Content;
        QueueSelection(caret, caret);
    }

    private Task InsertTableAsync()
    {
        // Raw view inserts a fixed two-column sample table as a block; formatted view calls the
        // toolbar tool of the same name.
        if (!Doc.IsFormattedView)
            return InsertSnippetAsync(
                "| Col A | Col B |\n" +
                "| --- | --- |\n" +
                "| one | two |\n" +
                "| three | four |\n",
                block: true);

        return ApplyFormattedToolAsync("table");
    }

    private Task InsertMathAsync()
    {
        if (!Doc.IsFormattedView)
            return InsertSnippetAsync(
                "$$\nE = mc^2\n$$\n",
                block: true);

        return ApplyFormattedToolAsync("math");
    }

    private Task InsertMermaidAsync()
    {
        if (!Doc.IsFormattedView)
            return InsertSnippetAsync(
                "```mermaid\nflowchart LR\n  A[Start] --> B{Ok?}\n  B -->|yes| C[Done]\n  B -->|no| D[Fix]\n```\n",
                block: true);

        return ApplyFormattedToolAsync("mermaid");
    }

    private async Task WrapSelectionAsync(string before, string after)
    {
        if (Doc.IsFormattedView)
        {
            // In formatted view the markers are mapped back to a toolbar id, and any unknown
            // marker falls back to bold.
            var toolbarId = before switch
            {
                "**" => "bold",
                "*" => "italic",
                "`" => "code",
                "~~" => "strike",
                "<u>" => "underline",
                _ => "bold",
            };
            await ApplyFormattedToolAsync(toolbarId);
            return;
        }

        var (start, len, _) = await ReadSelectionAsync();
        Doc.InsertAroundSelection(before, after, start, len);
        _draft = Doc.Content;
        // The new selection lands inside the markers. Wrapping start 4, length 3 with "**" selects
        // 6 to 9; with no selection the caret sits at 6, between the markers.
        var innerStart = start + before.Length;
        if (len > 0)
            QueueSelection(innerStart, innerStart + len);
        else
            QueueSelection(innerStart, innerStart);
    }

    private async Task InsertSnippetAsync(string snippet, bool block)
    {
        // Snippets are never inserted in formatted view.
        if (Doc.IsFormattedView)
            return;

        var (start, len, value) = await ReadSelectionAsync();
        var raw = snippet;
        // Block snippets are set apart from the text around them. After text on the same line, two
        // newlines are prepended; at the start of a later line, one; at offset 0, none. A trailing
        // newline is added when text follows directly. Example: draft "abc" with the caret at 3
        // and "---\n" gives "\n\n---\n" and a caret at 9.
        if (block)
        {
            var needLeadING = start > 0 && value[start - 1] != '\n';
            var afterIndex = start + len;
            var needTrailing = afterIndex < value.Length && value[afterIndex] != '\n';
            if (needLeadING)
                raw = "\n\n" + raw;
            else if (start > 0)
                raw = "\n" + raw;
            if (needTrailing)
                raw += "\n";
        }

        Doc.InsertAroundSelection(raw, "", start, len);
        _draft = Doc.Content;
        // The caret is placed right after the inserted text.
        var caret = start + raw.Length;
        QueueSelection(caret, caret);
    }

    /// <summary>
    /// Offsets from JS are clamped to the draft: start -2 and end 100 on a 10-character draft give
    /// (0, 10). If JS fails or returns null, the result is the end of the draft with nothing
    /// selected. The returned text is always _draft.
    /// </summary>
    private async Task<(int Start, int Length, string Value)> ReadSelectionAsync()
    {
        try
        {
            var sel = await Js.InvokeAsync<EditorSelection>("dmd.getSelection", EditorRoot);
            if (sel is not null)
            {
                var start = Math.Clamp(sel.Start, 0, _draft.Length);
                var end = Math.Clamp(sel.End, start, _draft.Length);
                return (start, end - start, _draft);
            }
        }
        catch (JSException)
        {
        }

        return (_draft.Length, 0, _draft);
    }

    private void QueueSelection(int start, int end)
    {
        _pendingSelStart = Math.Clamp(start, 0, _draft.Length);
        // End is clamped to at least start, so a reversed range collapses to a caret at start.
        _pendingSelEnd = Math.Clamp(end, _pendingSelStart.Value, _draft.Length);
    }

    /// <summary>
    /// Names over 22 characters keep their first 19 plus an ellipsis, so 30 characters become 20.
    /// Blank names show "signed in".
    /// </summary>
    private static string ShortName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "signed in";
        return name.Length > 22 ? name[..19] + "…" : name;
    }

    /// <summary>
    /// Files with no extension, or with a Markdown or text extension in any letter case, count as
    /// in-app documents.
    /// </summary>
    private static bool IsInAppDocument(string path)
    {
        var ext = Path.GetExtension(path);
        if (string.IsNullOrEmpty(ext)) return true;
        return ext.Equals(".md", StringComparison.OrdinalIgnoreCase)
               || ext.Equals(".markdown", StringComparison.OrdinalIgnoreCase)
               || ext.Equals(".mdown", StringComparison.OrdinalIgnoreCase)
               || ext.Equals(".mkd", StringComparison.OrdinalIgnoreCase)
               || ext.Equals(".txt", StringComparison.OrdinalIgnoreCase)
               || ext.Equals(".text", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Records which tab hit a commit conflict and the message to show.
    /// </summary>
    private sealed record GitConflictState(string TabId, string Message);

    /// <summary>
    /// Shape of the object returned by dmd.getSelection; Value is never read here, because
    /// ReadSelectionAsync uses _draft.
    /// </summary>
    private sealed class EditorSelection
    {
        public int Start { get; set; }
        public int End { get; set; }
        public string? Value { get; set; }
    }

    /// <summary>
    /// Point returned by the dmd.anchorBelow and dmd.clientToLayout calls.
    /// </summary>
    private sealed class JsLayoutPoint
    {
        public double X { get; set; }
        public double Y { get; set; }
    }

    private enum NavPanel
    {
        Folders,
        Recent,
        Git,
        Split,
    }

    private enum ToolbarMenuKind
    {
        None,
        Format,
        Lists,
        Insert,
    }
}
