/*
 * Code-behind for the Markdown editor's home page that connects the UI to the document service
 * (`Doc`), the folder tree, recent files, favorite folders and the browser-side `dmd` JavaScript
 * helpers. The editor text lives in `_draft` while the raw view is shown, and in the browser's
 * formatted preview otherwise; `SyncDraftToDoc` and `PullFormattedIntoDocAsync` push whichever
 * copy is live into `Doc` before any step that reads, saves, switches or closes the document.
 * Service change events are marshalled onto the renderer through `InvokeAsync`, and
 * `OnAfterRenderAsync` then finishes deferred browser work such as overlay placement, selection
 * and anchor scrolling. The `_busy` flag keeps long operations from overlapping, and
 * `ShowActiveDocument` rebinds the page to the active tab after each change.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Elvitia.Markdown.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Elvitia.Markdown;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;

namespace Elvitia.Markdown.Components.Pages;

public partial class Home
{
    /// <summary>
    /// Updates the app only after every open document has been saved. If saving is refused, it
    /// shows a message and stops without touching the updater. An earlier failed check is repeated
    /// before applying, so the apply step works from a fresh status; any exception is shown as the
    /// error message.
    /// </summary>
    private async Task ApplyUpdateAsync()
    {
        if (UpdateActionBusy) return;
        _error = null;
        SyncDraftToDoc();
        if (!await Doc.TrySaveAllForExitAsync())
        {
            _error = "Save your files before updating DMD.";
            return;
        }
        _busy = true;
        try
        {
            if (AppUpdate.Status == Services.AppUpdateStatus.Failed)
                await AppUpdate.CheckForUpdatesAsync();
            await AppUpdate.ApplyAvailableUpdateAsync();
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
    /// Theme switching is left entirely to the theme service.
    /// </summary>
    private void ToggleTheme() => Theme.Toggle();

    /// <summary>
    /// Runs when the window asks to close. With no unsaved tabs the window closes at once.
    /// Otherwise the unsaved-changes dialog opens with `_pendingCloseTabId` null, which
    /// `CloseSaveAsync` reads as "close the whole app" rather than a single tab; the login panel is
    /// hidden so the two overlays never show together.
    /// </summary>
    private void OnAppClosePromptRequested()
    {
        _ = InvokeAsync(() =>
        {
            SyncDraftToDoc();
            if (!Doc.HasAnyDirty)
            {
                App.ForceCloseMainWindow();
                return;
            }

            _pendingCloseTabId = null;
            _showCloseUnsaved = true;
            _showLogin = false;
            StateHasChanged();
        });
    }

    /// <summary>
    /// Handles document-service changes on the renderer's dispatcher. A path waiting to be opened,
    /// such as a file handed to a running instance, is taken only after bootstrap and while nothing
    /// is busy; otherwise it stays queued and is taken later here or by `BootstrapAsync`.
    /// </summary>
    private void OnDocChanged()
    {
        _ = InvokeAsync(async () =>
        {
            if (_bootstrapped && !_busy && Doc.TryTakePendingOpenPath(out var launchPath))
            {
                try
                {
                    SyncDraftToDoc();
                    await Doc.OpenPathAsync(launchPath);
                }
                catch (Exception ex)
                {
                    _error = "Could not open file: " + ex.Message;
                }
            }

            // `_formattedEditSync` is set by `ApplyFormattedHtml` just before it writes to `Doc`.
            // This branch consumes that flag so an edit made in the formatted view does not
            // rebuild the preview HTML and replace the surface the user is typing in.
            if (_formattedEditSync)
            {
                _formattedEditSync = false;
                if (_detailsOpen)
                    RebuildLinkMapAsync(false);
                StateHasChanged();
                return;
            }

            // The page rebinds only when the active tab changed or the document content no longer
            // matches the local draft, for example after an external reload.
            if (_boundTabId != Doc.ActiveId || _draft != Doc.Content)
                ShowActiveDocument();
            if (_detailsOpen)
                RebuildLinkMapAsync(showLoading: true);
            StateHasChanged();
        });
    }

    /// <summary>
    /// The recent-file and folder handlers re-read their lists on the renderer thread, because
    /// service events can arrive from elsewhere.
    /// </summary>
    private void OnRecentsChanged()
    {
        _ = InvokeAsync(() =>
        {
            RefreshRecents();
            StateHasChanged();
        });
    }

    private void RefreshRecents() => _recent = Recents.GetAll();

    private void OnFoldersChanged()
    {
        _ = InvokeAsync(() =>
        {
            RefreshFolders();
            StateHasChanged();
        });
    }

    private void RefreshFolders() => _folderRoots = FolderTree.GetRoots();

    /// <summary>
    /// Toggles expansion in the tree service, then re-reads the roots so the rendered list reflects
    /// the new state.
    /// </summary>
    private void OnFolderToggle(FolderTreeNode node)
    {
        FolderTree.ToggleExpand(node);
        RefreshFolders();
    }

    /// <summary>
    /// Stores which item was right-clicked, then positions the menu at the raw client coordinates.
    /// `dmd.clientToLayout` may convert these to layout coordinates; if it returns null or throws,
    /// the client values are kept. Setting `_folderMenuNeedsPlace` lets `OnAfterRenderAsync` adjust
    /// the menu once it exists in the DOM.
    /// </summary>
    private async Task OnFolderContextMenuAsync(MouseEventArgs e, FolderTreeNode node)
    {
        _folderMenuPath = node.FullPath;
        _folderMenuIsDirectory = node.IsDirectory;
        _folderMenuName = node.Name;
        _folderMenuClientX = e.ClientX;
        _folderMenuClientY = e.ClientY;
        _folderMenuLeft = e.ClientX;
        _folderMenuTop = e.ClientY;

        try
        {
            var pt = await Js.InvokeAsync<JsLayoutPoint>("dmd.clientToLayout", e.ClientX, e.ClientY);
            if (pt is not null)
            {
                _folderMenuLeft = pt.X;
                _folderMenuTop = pt.Y;
            }
        }
        catch (JSException) { }

        _showFolderMenu = true;
        _folderMenuNeedsPlace = true;
    }

    private void CloseFolderMenu()
    {
        _showFolderMenu = false;
        _folderMenuNeedsPlace = false;
    }

    /// <summary>
    /// Menu actions copy the menu state into locals first and close the menu before any check, so
    /// the menu closes even when the action is skipped.
    /// </summary>
    private void FolderMenuDuplicate()
    {
        var path = _folderMenuPath;
        CloseFolderMenu();
        if (string.IsNullOrWhiteSpace(path) || _busy) return;

        try
        {
            // The new copy's path is invalidated in the tree and passed to `AfterSavedFileInNav`,
            // so the copy appears and is highlighted in the navigation.
            var copy = FolderItemActions.DuplicateFile(path);
            FolderTree.InvalidatePath(copy);
            AfterSavedFileInNav(copy);
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
    }

    private void FolderMenuStartRename()
    {
        var path = _folderMenuPath;
        var isDir = _folderMenuIsDirectory;
        var suggested = _folderMenuName;
        CloseFolderMenu();
        // Only opens the rename dialog, pre-filled with the item's current name; the work happens
        // in `ConfirmRename`.
        if (string.IsNullOrWhiteSpace(path)) return;

        _renamePath = path;
        _renameIsDirectory = isDir;
        _renameName = suggested;
        _renameError = null;
        _showRename = true;
    }

    private void CancelRename()
    {
        _showRename = false;
        _renameError = null;
        _renamePath = null;
    }

    /// <summary>
    /// The rename on disk runs first; open tabs, recent entries, favorites (directories only) and
    /// both tree paths are updated only after it succeeds. If it throws, the dialog stays open and
    /// shows the message in `_renameError`, so the user can correct the name.
    /// </summary>
    private void ConfirmRename()
    {
        if (_busy || string.IsNullOrWhiteSpace(_renamePath)) return;
        try
        {
            var oldPath = _renamePath;
            var newPath = FolderItemActions.Rename(oldPath, _renameIsDirectory, _renameName);
            Doc.RetargetDiskPath(oldPath, newPath, _renameIsDirectory);
            RetargetRecents(oldPath, newPath, _renameIsDirectory);
            if (_renameIsDirectory)
                FavoriteFolders.ReplacePath(oldPath, newPath);
            FolderTree.InvalidatePath(oldPath);
            FolderTree.InvalidatePath(newPath);
            _showRename = false;
            _renamePath = null;
            // Rebinds the page because the active tab's path may have been retargeted by the
            // rename.
            ShowActiveDocument();
        }
        catch (Exception ex)
        {
            _renameError = ex.Message;
        }
    }

    /// <summary>
    /// Deletion is two-step: this only records the target and opens the confirmation, which
    /// `ConfirmPendingDelete` carries out.
    /// </summary>
    private void FolderMenuRequestDelete()
    {
        var path = _folderMenuPath;
        var isDir = _folderMenuIsDirectory;
        CloseFolderMenu();
        if (string.IsNullOrWhiteSpace(path) || _busy) return;

        _pendingDeletePath = path;
        _pendingDeleteIsDirectory = isDir;
        _showDeleteConfirm = true;
    }

    /// <summary>
    /// Unlike the other menu actions, this one closes the menu only after the copy attempt; the
    /// path is still read up front. A browser-side copy failure becomes a user-facing error rather
    /// than an exception.
    /// </summary>
    private async Task FolderMenuCopyPathAsync()
    {
        var path = _folderMenuPath;
        var isDir = _folderMenuIsDirectory;
        if (string.IsNullOrWhiteSpace(path))
        {
            CloseFolderMenu();
            return;
        }

        var toCopy = FolderItemActions.FolderPathToCopy(path, isDir);
        try
        {
            await Js.InvokeVoidAsync("dmd.copyText", toCopy);
        }
        catch (JSException)
        {
            _error = "Could not copy the folder path.";
        }

        CloseFolderMenu();
    }

    /// <summary>
    /// Asks `FolderItemActions` for the program and arguments that show the item in the system file
    /// browser, and starts them through the shell. Launch failures are reported as the error
    /// message.
    /// </summary>
    private void FolderMenuOpenFolder()
    {
        var path = _folderMenuPath;
        var isDir = _folderMenuIsDirectory;
        CloseFolderMenu();
        if (string.IsNullOrWhiteSpace(path)) return;

        try
        {
            var (fileName, args) = FolderItemActions.ExplorerLaunch(path, isDir);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = fileName,
                Arguments = args,
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
    }

    /// <summary>
    /// Rewrites recent-file entries after a rename or delete. The list is snapshotted with `ToList`
    /// because `Remove` and `Touch` change it during the loop. Entries whose mapped path equals the
    /// old one (ignoring case) are left alone. The others are removed, and re-added under the
    /// mapped path unless that mapping is empty or null. `ConfirmPendingDelete` passes null as
    /// `newPath`.
    /// </summary>
    private void RetargetRecents(string oldPath, string? newPath, bool isDirectory)
    {
        foreach (var r in Recents.GetAll().ToList())
        {
            var mapped = FolderItemActions.MapTabPath(r.FullPath, oldPath, newPath, isDirectory);
            if (string.Equals(mapped, r.FullPath, StringComparison.OrdinalIgnoreCase)) continue;
            Recents.Remove(r.FullPath);
            if (!string.IsNullOrWhiteSpace(mapped))
                Recents.Touch(mapped);
        }
    }

    private void RemoveFavoriteFolder(string path)
    {
        FavoriteFolders.Remove(path);
        RefreshFolders();
    }

    /// <summary>
    /// Adds a picked folder to the favorites and shows it expanded. A cancelled picker returns
    /// early; the `finally` block still clears `_busy`. `Add` returning false covers both a
    /// duplicate and a failure, so they share one message.
    /// </summary>
    private async Task AddFolderAsync()
    {
        if (_busy) return;
        _error = null;
        _busy = true;
        try
        {
            var path = await Doc.PickFolderAsync();
            if (string.IsNullOrWhiteSpace(path)) return;
            if (!FavoriteFolders.Add(path))
            {
                _error = "That folder is already in the list (or could not be added).";
                return;
            }

            SetNavPanel(NavPanel.Folders);
            RefreshFolders();
            // Roots are matched against the full form of the picked path, ignoring case, so a
            // relative or differently cased pick still finds its node.
            var root = _folderRoots.FirstOrDefault(r =>
                string.Equals(r.FullPath, System.IO.Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase));
            if (root is not null && !root.IsExpanded)
                OnFolderToggle(root);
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
    /// Binds the editor to the active tab by recording its id and copying its content into the
    /// local draft.
    /// </summary>
    private void BindActiveDraft()
    {
        _boundTabId = Doc.ActiveId;
        _draft = Doc.Content;
    }

    /// <summary>
    /// The previously bound tab id is captured before rebinding, so `ShouldReplacePreview` can tell
    /// a tab switch from a re-render of the same tab. In raw view the preview is cleared. In
    /// formatted view the HTML is replaced only when that check allows it, and each replacement
    /// bumps `_previewGeneration`, the number the browser reports back with its edits.
    /// </summary>
    private void ShowActiveDocument()
    {
        var tabId = _boundTabId;
        BindActiveDraft();
        if (!Doc.IsFormattedView)
        {
            _previewHtml = string.Empty;
            return;
        }
        var html = Doc.RenderHtml();
        if (!EditorDocumentSync.ShouldReplacePreview(tabId, Doc.ActiveId, _previewHtml, html))
            return;

        _previewHtml = html;
        _previewGeneration++;
    }

    /// <summary>
    /// A null value from the raw editor is stored as an empty string, so the draft is never null.
    /// </summary>
    private void OnRawValueChanged(string value)
    {
        _draft = value ?? string.Empty;
        OnDraftChanged();
    }

    /// <summary>
    /// `e.Detail` is the browser's click count; `NavInteraction` decides which counts open the
    /// file, and other clicks do nothing.
    /// </summary>
    private Task OnNavFileClickAsync(MouseEventArgs e, string path) =>
        NavInteraction.ShouldOpenFileOnClick(e.Detail) ? OpenRecentAsync(path) : Task.CompletedTask;

    /// <summary>
    /// Each raw edit goes straight into `Doc`. When the details panel is open, the link map is
    /// rebuilt without a loading indicator so typing does not flicker.
    /// </summary>
    private void OnDraftChanged()
    {
        Doc.SetContent(_draft);
        if (_detailsOpen)
            RebuildLinkMapAsync(showLoading: false);
    }

    /// <summary>
    /// Only the raw view writes the draft back. In formatted view the draft can be stale, and
    /// content arrives through `ApplyFormattedHtml` instead.
    /// </summary>
    private void SyncDraftToDoc()
    {
        if (!Doc.IsFormattedView)
            Doc.SetContent(_draft);
    }

    /// <summary>
    /// Converts the preview's HTML back to Markdown and stores it as both the draft and the
    /// document content. The flag is raised before `SetContent` so that `OnDocChanged` treats the
    /// change it triggers as a formatted-view edit.
    /// </summary>
    private void ApplyFormattedHtml(string html)
    {
        var markdown = HtmlToMarkdownConverter.FromHtml(html);
        _formattedEditSync = true;
        _draft = markdown;
        Doc.SetContent(markdown);
    }

    /// <summary>
    /// Called from the browser with the generation of the preview it edited.
    /// `ShouldCommitFormattedHtml` compares it with the current `_previewGeneration`, so edits to a
    /// preview that has since been replaced can be dropped.
    /// </summary>
    [JSInvokable]
    public Task OnFormattedHtmlChanged(string html, int generation) =>
        InvokeAsync(() =>
        {
            if (!EditorDocumentSync.ShouldCommitFormattedHtml(true, generation, _previewGeneration))
                return;

            ApplyFormattedHtml(html ?? string.Empty);
        });

    /// <summary>
    /// Spelling suggestions are computed on a thread-pool thread so the browser call does not run
    /// them on the renderer. A null word is treated as empty.
    /// </summary>
    [JSInvokable]
    public Task<string[]> OnSpellSuggest(string word) =>
        Task.Run(() => Spell.Suggest(word ?? string.Empty).ToArray());

    /// <summary>
    /// Copies formatted-view edits into the document only when the browser reports there are some,
    /// which avoids a Markdown round trip of untouched HTML. If the browser call fails, the
    /// document is left as it was.
    /// </summary>
    private async Task PullFormattedIntoDocAsync()
    {
        if (!Doc.IsFormattedView) return;
        try
        {
            if (!await Js.InvokeAsync<bool>("dmd.hasFormattedEdits", PreviewRoot))
                return;
            var html = await Js.InvokeAsync<string>("dmd.getPreviewSourceHtml", PreviewRoot);
            ApplyFormattedHtml(html);
        }
        catch (JSException)
        {
        }
    }

    /// <summary>
    /// Applies a formatting command in the browser, then reads the resulting HTML back into the
    /// document straight away.
    /// </summary>
    private async Task ApplyFormattedToolAsync(string kind)
    {
        try
        {
            await Js.InvokeVoidAsync("dmd.applyPreviewFormat", PreviewRoot, kind);
            var html = await Js.InvokeAsync<string>("dmd.getPreviewSourceHtml", PreviewRoot);
            ApplyFormattedHtml(html);
        }
        catch (JSException)
        {
        }
    }

    /// <summary>
    /// The order matters. When leaving raw view, the draft is pushed. When leaving formatted view,
    /// the edits are pulled while the mode is still formatted, because `PullFormattedIntoDocAsync`
    /// does nothing once the mode is raw.
    /// </summary>
    private async Task SetViewAsync(bool formatted)
    {
        CloseToolbarMenu();
        if (formatted)
            SyncDraftToDoc();
        else
            await PullFormattedIntoDocAsync();

        Doc.SetViewMode(formatted);
        ShowActiveDocument();
    }

    /// <summary>
    /// Saves the outgoing tab's live text (both calls run, and each acts only in its own view mode)
    /// before activating the new tab, then reveals the new file in the folder tree.
    /// </summary>
    private async Task ActivateTab(string tabId)
    {
        if (tabId == Doc.ActiveId) return;

        await PullFormattedIntoDocAsync();
        SyncDraftToDoc();
        Doc.Activate(tabId);
        ShowActiveDocument();
        EnsureActiveFileVisibleInFolderTree();
        StateHasChanged();
    }

    /// <summary>
    /// Browser callback for a middle-click on a tab, wired by `dmd.wireTabBarMiddleClose`; blank
    /// ids are ignored.
    /// </summary>
    [JSInvokable]
    public Task OnTabMiddleClick(string tabId) =>
        InvokeAsync(() =>
        {
            if (!string.IsNullOrWhiteSpace(tabId))
                RequestCloseTab(tabId);
        });

    /// <summary>
    /// Ignored while busy or while the unsaved dialog is already open, so two close requests cannot
    /// race. A clean tab closes at once. A dirty tab is recorded in `_pendingCloseTabId` and waits
    /// for the dialog's choice.
    /// </summary>
    private void RequestCloseTab(string tabId)
    {
        if (_busy || _showCloseUnsaved) return;

        SyncDraftToDoc();
        var tab = Doc.Tabs.FirstOrDefault(t => t.Id == tabId);
        if (tab is null) return;

        if (!tab.IsDirty)
        {
            ForceCloseTab(tabId);
            return;
        }

        _pendingCloseTabId = tabId;
        _showCloseUnsaved = true;
        _showLogin = false;
        StateHasChanged();
    }

    private void ForceCloseTab(string tabId)
    {
        Doc.CloseTab(tabId);
        ShowActiveDocument();
    }

    /// <summary>
    /// Bootstrap and hotkey wiring run on the first render only. Tab-bar wiring is retried on every
    /// render until the browser accepts it. One `DotNetObjectReference` is created lazily and
    /// shared by both.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender && !_bootstrapped)
        {
            _bootstrapped = true;
            await BootstrapAsync();
            try
            {
                _dotNetRef ??= DotNetObjectReference.Create(this);
                await Js.InvokeVoidAsync("dmd.wireHotkeys", _dotNetRef);
            }
            catch (JSException)
            {
            }
        }

        if (!_tabBarWired)
        {
            try
            {
                _dotNetRef ??= DotNetObjectReference.Create(this);
                await Js.InvokeVoidAsync("dmd.wireTabBarMiddleClose", _tabBarRef, _dotNetRef);
                _tabBarWired = true;
            }
            catch (JSException)
            {
            }
        }

        await WireNavSplitterAsync();
        await WireLinkMapViewportAsync();
        await WireRawSpellMenuAsync();

        // Menu placement needs the rendered element, so it runs here. The flag is cleared even
        // when the browser call fails, so a broken call is not retried on every render.
        if (_folderMenuNeedsPlace && _showFolderMenu)
        {
            try
            {
                await Js.InvokeVoidAsync("dmd.placeFixedOverlay", _folderMenuRef,
                    _folderMenuClientX, _folderMenuClientY);
                _folderMenuNeedsPlace = false;
            }
            catch (JSException)
            {
                _folderMenuNeedsPlace = false;
            }
        }

        if (_toolbarMenuNeedsPlace && _toolbarMenu != ToolbarMenuKind.None)
        {
            try
            {
                await Js.InvokeVoidAsync("dmd.placeFixedOverlay", _toolbarMenuRef,
                    _toolbarMenuClientX, _toolbarMenuClientY);
                _toolbarMenuNeedsPlace = false;
            }
            catch (JSException)
            {
                _toolbarMenuNeedsPlace = false;
            }
        }

        // The active file is scrolled into view once the browser confirms it. The request is also
        // dropped once any folder roots exist, so a file outside every folder does not leave it
        // pending forever.
        if (_scrollFolderActivePending && _navPanel == NavPanel.Folders)
        {
            var applied = false;
            try
            {
                applied = await Js.InvokeAsync<bool>("dmd.scrollNavActiveIntoView", _folderListRef,
                    Doc.FilePath ?? string.Empty);
            }
            catch (JSException)
            {
                applied = false;
            }

            if (applied || _folderRoots.Count > 0)
                _scrollFolderActivePending = false;
        }

        // A pending selection applies only to the raw editor. A missing end collapses to a caret
        // at the start, for example start 10 with no end selects 10 to 10.
        if (!Doc.IsFormattedView && _pendingSelStart is { } selStart)
        {
            var selEnd = _pendingSelEnd ?? selStart;
            _pendingSelStart = null;
            _pendingSelEnd = null;
            try
            {
                await Js.InvokeVoidAsync("dmd.setSelection", EditorRoot, selStart, selEnd);
            }
            catch (JSException)
            {
            }
        }

        // Anchor scrolling targets the formatted preview, so the rest only runs in that view.
        if (!Doc.IsFormattedView) return;

        if (!string.IsNullOrEmpty(_pendingScrollAnchor))
        {
            var anchor = _pendingScrollAnchor!;
            _pendingScrollAnchor = null;
            try
            {
                await Js.InvokeVoidAsync("dmd.scrollToAnchor", PreviewRoot, anchor);
            }
            catch (JSException)
            {
            }
        }
    }

    /// <summary>
    /// Resolves a clicked link against the current file's path and handles it by kind. Anchors
    /// scroll only in formatted view, on the next render. External links go to the system launcher.
    /// </summary>
    private async Task FollowLinkAsync(string href)
    {
        _error = null;
        var resolved = MarkdownLinkResolver.Resolve(href, Doc.FilePath, true);

        switch (resolved.Kind)
        {
            case MarkdownLinkResolver.Kind.Anchor:
                if (!string.IsNullOrEmpty(resolved.Anchor) && Doc.IsFormattedView)
                {
                    _pendingScrollAnchor = resolved.Anchor;
                    StateHasChanged();
                }
                return;

            case MarkdownLinkResolver.Kind.External:
                if (!string.IsNullOrWhiteSpace(resolved.ExternalUri))
                {
                    try
                    {
                        await Launcher.Default.OpenAsync(resolved.ExternalUri);
                    }
                    catch (Exception ex)
                    {
                        _error = "Could not open link: " + ex.Message;
                        StateHasChanged();
                    }
                }
                return;

            // A local directory opens its README in the active tab when `TryFindReadme` finds one;
            // otherwise the folder is revealed in the navigation.
            case MarkdownLinkResolver.Kind.LocalFile:
                if (string.IsNullOrWhiteSpace(resolved.Path)) return;
                if (Directory.Exists(resolved.Path))
                {
                    var readme = TryFindReadme(resolved.Path);
                    if (readme is not null)
                    {
                        _busy = true;
                        try
                        {
                            SyncDraftToDoc();
                            await Doc.NavigateInActiveTabAsync(readme);
                            if (!Doc.IsFormattedView) Doc.SetViewMode(true);
                            ShowActiveDocument();
                        }
                        catch (Exception ex)
                        {
                            _error = ex.Message;
                        }
                        finally
                        {
                            _busy = false;
                            StateHasChanged();
                        }
                    }
                    else
                    {
                        RevealFolderInNav(resolved.Path);
                    }
                    return;
                }

                // A link to the file already open only scrolls to its anchor and does not reload
                // it.
                if (Doc.FilePath is not null
                    && string.Equals(Doc.FilePath, resolved.Path, StringComparison.OrdinalIgnoreCase))
                {
                    if (!string.IsNullOrEmpty(resolved.Anchor) && Doc.IsFormattedView)
                    {
                        _pendingScrollAnchor = resolved.Anchor;
                        StateHasChanged();
                    }
                    return;
                }

                // Files `IsInAppDocument` rejects are handed to the operating system's default app
                // instead of being opened in a tab.
                if (!IsInAppDocument(resolved.Path))
                {
                    try
                    {
                        await Launcher.Default.OpenAsync(new OpenFileRequest(
                            Path.GetFileName(resolved.Path),
                            new ReadOnlyFile(resolved.Path)));
                    }
                    catch (Exception ex)
                    {
                        _error = "Could not open file: " + ex.Message;
                        StateHasChanged();
                    }
                    return;
                }

                // In-app documents replace the active tab's content, which keeps back navigation
                // possible, and switch to formatted view. The anchor is queued after
                // `ShowActiveDocument` so it scrolls once the new preview has rendered.
                _busy = true;
                try
                {
                    SyncDraftToDoc();
                    await Doc.NavigateInActiveTabAsync(resolved.Path);
                    if (!Doc.IsFormattedView) Doc.SetViewMode(true);
                    ShowActiveDocument();
                    if (!string.IsNullOrEmpty(resolved.Anchor))
                        _pendingScrollAnchor = resolved.Anchor;
                }
                catch (Exception ex)
                {
                    _error = ex.Message;
                }
                finally
                {
                    _busy = false;
                    StateHasChanged();
                }
                return;

            // Unresolved links get a more specific message when the current document has no file
            // path yet.
            default:
                _error = string.IsNullOrWhiteSpace(Doc.FilePath)
                    ? "Save this file first so relative links can resolve."
                    : "Could not resolve that link.";
                StateHasChanged();
                return;
        }
    }

    /// <summary>
    /// Steps back in the active tab's link history after saving the raw draft into the document. It
    /// does nothing while busy or when there is no history.
    /// </summary>
    private void GoBackAsync()
    {
        if (_busy || !Doc.CanGoBack) return;
        SyncDraftToDoc();
        _error = null;
        Doc.GoBack();
        ShowActiveDocument();
    }

    /// <summary>
    /// Restores the previous session, then opens any file the app was launched with. The update
    /// check in `finally` starts without being awaited, so it never delays the first screen.
    /// </summary>
    private async Task BootstrapAsync()
    {
        _busy = true;
        try
        {
            await Doc.RestoreSessionAsync();
            ShowActiveDocument();
            if (Doc.TryTakePendingOpenPath(out var launchPath))
            {
                try
                {
                    await Doc.OpenPathAsync(launchPath);
                    ShowActiveDocument();
                }
                catch (Exception ex)
                {
                    _error = "Could not open launched file: " + ex.Message;
                }
            }
        }
        finally
        {
            _busy = false;
            if (_navPanel == NavPanel.Folders)
                EnsureActiveFileVisibleInFolderTree();
            StateHasChanged();
            _ = AppUpdate.CheckForUpdatesAsync();
        }
    }

    /// <summary>
    /// Pre-fills the new-file dialog. A name is suggested from the folder only when that folder
    /// exists; otherwise it falls back to "Untitled.md".
    /// </summary>
    private void NewAsync()
    {
        if (_busy) return;
        _error = null;
        _newFileError = null;
        _newFileFolder = SuggestedNewFileFolder();
        _newFileName = Directory.Exists(_newFileFolder)
            ? MarkdownNewFile.SuggestFileName(_newFileFolder)
            : "Untitled.md";
        _showNewFile = true;
    }

    /// <summary>
    /// Folder priority: the current file's suggestion when it has a path, then the first favorite
    /// folder, then the service's suggestion without a file.
    /// </summary>
    private string SuggestedNewFileFolder()
    {
        if (!string.IsNullOrWhiteSpace(Doc.FilePath))
            return Doc.SuggestedNewDirectory();
        var favorite = FavoriteFolders.GetAll().FirstOrDefault();
        if (!string.IsNullOrWhiteSpace(favorite))
            return favorite;
        return Doc.SuggestedNewDirectory();
    }

    private void CancelNewFile()
    {
        _showNewFile = false;
        _newFileError = null;
    }

    /// <summary>
    /// A newly picked folder re-suggests the file name only if the name is blank or still starts
    /// with "Untitled", so a name the user typed is kept.
    /// </summary>
    private async Task BrowseNewFileFolderAsync()
    {
        try
        {
            var folder = await Doc.PickFolderAsync();
            if (!string.IsNullOrWhiteSpace(folder))
            {
                _newFileFolder = folder;
                if (string.IsNullOrWhiteSpace(_newFileName)
                    || _newFileName.StartsWith("Untitled", StringComparison.OrdinalIgnoreCase))
                {
                    _newFileName = MarkdownNewFile.SuggestFileName(folder);
                }
            }
        }
        catch (Exception ex)
        {
            _newFileError = ex.Message;
        }
    }

    /// <summary>
    /// The folder check runs before the busy check, so a missing folder is reported even while
    /// another operation runs. On success the new file is highlighted in the navigation.
    /// </summary>
    private async Task ConfirmNewFileAsync()
    {
        _newFileError = null;
        if (string.IsNullOrWhiteSpace(_newFileFolder))
        {
            _newFileError = "Choose a folder.";
            return;
        }

        if (_busy) return;

        _busy = true;
        try
        {
            await Doc.CreateNewFileAsync(_newFileFolder, _newFileName);
            _showNewFile = false;
            ShowActiveDocument();
            AfterSavedFileInNav(Doc.FilePath);
        }
        catch (Exception ex)
        {
            _newFileError = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Uses the same confirmation flow as the folder menu, always marked as a file.
    /// </summary>
    private void RequestDeleteActiveFile()
    {
        if (_busy || string.IsNullOrWhiteSpace(Doc.FilePath)) return;
        _pendingDeletePath = Doc.FilePath!;
        _pendingDeleteIsDirectory = false;
        _showDeleteConfirm = true;
    }

    private void CancelPendingDelete()
    {
        _showDeleteConfirm = false;
        _pendingDeletePath = null;
    }

    /// <summary>
    /// Deletes on disk first, then closes matching tabs, drops recent entries, and removes the
    /// favorite when a folder was deleted. The dialog closes whether this succeeds or fails.
    /// </summary>
    private void ConfirmPendingDelete()
    {
        if (_busy || string.IsNullOrWhiteSpace(_pendingDeletePath)) return;

        var path = _pendingDeletePath!;
        var isDir = _pendingDeleteIsDirectory;
        try
        {
            FolderItemActions.Delete(path, isDir);
            Doc.CloseTabsForDiskPath(path, isDir);
            RetargetRecents(path, null, isDir);
            if (isDir)
                FavoriteFolders.Remove(path);
            _showDeleteConfirm = false;
            _pendingDeletePath = null;
            ShowActiveDocument();
            FolderTree.InvalidatePath(path);
        }
        catch (Exception ex)
        {
            _error = ex.Message;
            _showDeleteConfirm = false;
            _pendingDeletePath = null;
        }
    }

    /// <summary>
    /// The path is normalized to its full form; a path that cannot be normalized is ignored. When
    /// `PulseLogoOnSave` says so for the current collapse state, the logo pulses instead. Otherwise
    /// the folder panel opens and the file flashes for 2.2 seconds. Cancelling the previous token
    /// stops an older timer from clearing this newer flash.
    /// </summary>
    private void AfterSavedFileInNav(string? filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath)) return;
        try { filePath = Path.GetFullPath(filePath); }
        catch { return; }

        FolderTree.InvalidatePath(filePath);
        EnsureActiveFileVisibleInFolderTree();

        if (NavInteraction.PulseLogoOnSave(_navCollapsed))
        {
            StartNavLogoPulse();
            StateHasChanged();
            return;
        }

        SetNavPanel(NavPanel.Folders);
        _folderFlashPath = filePath;
        _folderFlashCts?.Cancel();
        _folderFlashCts?.Dispose();
        _folderFlashCts = new CancellationTokenSource();
        _ = ClearFolderFlashAfterAsync(TimeSpan.FromSeconds(2.2), _folderFlashCts.Token);
        StateHasChanged();
    }

    /// <summary>
    /// Each pulse takes a new generation number and starts from the off state.
    /// </summary>
    private void StartNavLogoPulse()
    {
        var gen = ++_navLogoPulseGen;
        _navLogoPulse = false;
        _ = PulseNavLogoAsync(gen);
    }

    /// <summary>
    /// Renders off, yields, then renders on, so a repeated pulse switches the state off and on
    /// again across two renders. After 900 ms it turns off. Every step first checks the generation,
    /// so a newer pulse takes over and older runs stop quietly.
    /// </summary>
    private async Task PulseNavLogoAsync(int gen)
    {
        await InvokeAsync(StateHasChanged);
        await Task.Yield();
        if (gen != _navLogoPulseGen) return;

        await InvokeAsync(() =>
        {
            if (gen != _navLogoPulseGen) return;
            _navLogoPulse = true;
            StateHasChanged();
        });

        await Task.Delay(900);
        if (gen != _navLogoPulseGen) return;

        await InvokeAsync(() =>
        {
            if (gen != _navLogoPulseGen) return;
            _navLogoPulse = false;
            StateHasChanged();
        });
    }

    private async Task OpenAsync()
    {
        if (_busy) return;
        SyncDraftToDoc();
        _error = null;
        _busy = true;
        try
        {
            await Doc.OpenAsync();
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

    /// <summary>
    /// Saves the current tab's live text before opening. If opening fails, the path is removed from
    /// recents and the error is shown.
    /// </summary>
    private async Task OpenRecentAsync(string path)
    {
        if (_busy) return;
        _error = null;
        _busy = true;
        try
        {
            await PullFormattedIntoDocAsync();
            SyncDraftToDoc();
            await Doc.OpenPathAsync(path);
            ShowActiveDocument();
            EnsureActiveFileVisibleInFolderTree();
            StateHasChanged();
        }
        catch (Exception ex)
        {
            Recents.Remove(path);
            _error = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Pushes both the raw draft and any formatted edits into the document, then saves. The saved
    /// file is highlighted in the navigation.
    /// </summary>
    private async Task SaveAsync()
    {
        _error = null;
        _busy = true;
        try
        {
            SyncDraftToDoc();
            await PullFormattedIntoDocAsync();
            await Doc.SaveAsync();
            AfterSavedFileInNav(Doc.FilePath);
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
    /// Runs when the user chooses to save in the unsaved-changes dialog. With a pending tab id,
    /// that one tab is handled. Otherwise every document must be saved. If any is not, the draft is
    /// rebound to the active tab and the dialog stays open; if all are, the session is stored and
    /// the window closes.
    /// </summary>
    private async Task CloseSaveAsync()
    {
        if (_busy) return;

        if (_pendingCloseTabId is not null)
        {
            await SaveAndCloseTabAsync(_pendingCloseTabId);
            return;
        }

        _error = null;
        _busy = true;
        try
        {
            SyncDraftToDoc();
            if (!await Doc.TrySaveAllForExitAsync())
            {
                BindActiveDraft();
                return;
            }

            _showCloseUnsaved = false;
            _pendingCloseTabId = null;
            Doc.PersistSession();
            App.ForceCloseMainWindow();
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
}
