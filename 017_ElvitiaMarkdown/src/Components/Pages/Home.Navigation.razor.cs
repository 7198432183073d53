/*
 * Drives the Home page's navigation pane, link-map details panel, script callbacks and update
 * button. OnInitialized restores layout preferences, registers the remote saver and subscribes to
 * service change events, and Dispose undoes each of those registrations. Script wiring methods are
 * guarded by flags or keys that other methods reset to force a rewire after the relevant markup
 * changes. The link map is built on a background thread under a generation counter, so stale
 * builds are discarded, and the resulting SVG is drawn by RenderLinkMapSvg. Clicks on map nodes or
 * preview links come back through the [JSInvokable] methods and end in opening a file, revealing a
 * folder or launching the browser.
 */
using System.Globalization;
using System.Linq;
using Elvitia.Markdown.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;

namespace Elvitia.Markdown.Components.Pages;

public partial class Home : ComponentBase, IDisposable
{
    /// <summary>
    /// Yields a default ElementReference while the child component field is still null, for example
    /// before the first render.
    /// </summary>
    private ElementReference PreviewRoot => _formattedPreview?.Root ?? default;
    private ElementReference EditorRoot => _rawEditor?.Root ?? default;

    /// <summary>
    /// When collapsed no width variable is emitted; otherwise a width of 312.456 gives "--nav-w:
    /// 312.46px", with invariant culture keeping a dot as the decimal separator whatever the
    /// locale.
    /// </summary>
    private string ShellStyle =>
        _navCollapsed ? string.Empty : $"--nav-w: {_navWidth.ToString("0.##", CultureInfo.InvariantCulture)}px";

    /// <summary>
    /// Any other menu kind, including none open, yields an empty list so the menu renders nothing.
    /// </summary>
    private IReadOnlyList<ToolbarItem> ToolbarMenuItems => _toolbarMenu switch
    {
        ToolbarMenuKind.Format => ToolbarCommands.Format,
        ToolbarMenuKind.Lists => ToolbarCommands.Lists,
        ToolbarMenuKind.Insert => ToolbarCommands.Insert,
        _ => Array.Empty<ToolbarItem>()
    };

    /// <summary>
    /// Null when the active document has no file path; otherwise the recent-files store decides the
    /// repository name.
    /// </summary>
    private string? ActiveRepoName =>
        string.IsNullOrWhiteSpace(Doc.FilePath) ? null : RecentFilesStore.TryResolveRepoName(Doc.FilePath);

    /// <summary>
    /// Used for the app-close prompt; TrimEnd strips the trailing asterisks from titles, so one
    /// dirty tab "Notes*" reads “Notes” has unsaved changes, and three dirty tabs read "3 open
    /// files have unsaved changes."
    /// </summary>
    private string DirtySummary
    {
        get
        {
            var dirty = Doc.Tabs.Where(t => t.IsDirty).ToList();
            if (dirty.Count == 0) return "There are unsaved changes.";
            if (dirty.Count == 1) return $"“{dirty[0].Title.TrimEnd('*')}” has unsaved changes.";
            return $"{dirty.Count} open files have unsaved changes.";
        }
    }

    /// <summary>
    /// A pending single-tab close describes just that tab, falling back to "Untitled" if its id no
    /// longer matches an open tab; otherwise the app-wide summary is used.
    /// </summary>
    private string UnsavedDetail
    {
        get
        {
            if (_pendingCloseTabId is null) return DirtySummary;
            var tab = Doc.Tabs.FirstOrDefault(t => t.Id == _pendingCloseTabId);
            string title = tab is null ? "Untitled" : tab.Title.TrimEnd('*');
            return $"“{title}” has unsaved changes.";
        }
    }

    /// <summary>
    /// The same pending tab id chooses between the per-tab and the app-close question.
    /// </summary>
    private string UnsavedQuestion =>
        _pendingCloseTabId is not null ? "Save before closing this tab?" : "Save before closing the app?";

    /// <summary>
    /// Restores persisted layout before the first render, then subscribes to every service event
    /// that Dispose later unsubscribes; the handlers are added here once, so a second call would
    /// double them.
    /// </summary>
    protected override void OnInitialized()
    {
        _dotNetRef = DotNetObjectReference.Create(this);
        _navCollapsed = Preferences.Default.Get(NavCollapsedPrefKey, false);
        _detailsOpen = Preferences.Default.Get(DetailsOpenPrefKey, false);
        // Clamping keeps a stale or hand-edited stored width inside the allowed range.
        _navWidth = ClampNavWidth(Preferences.Default.Get(NavWidthPrefKey, NavWidthDefault));
        // The stored panel name is lower-cased and any unrecognised or null value falls back to
        // the Folders panel.
        var panelPref = Preferences.Default.Get(NavPanelPrefKey, "folders")?.ToLowerInvariant();
        _navPanel = panelPref switch
        {
            "recent" => NavPanel.Recent,
            "git" => NavPanel.Git,
            _ => NavPanel.Folders
        };
        Git.Changed += OnGitChanged;
        // The delegate is kept in a field so Dispose can compare references and only clear the
        // saver this instance installed.
        _remoteSaver = SaveRemoteTabAsync;
        Doc.RemoteSaver = _remoteSaver;
        // Repositories are fetched up front only when the Git panel is the restored panel;
        // SetNavPanel loads them lazily otherwise.
        if (_navPanel == NavPanel.Git)
            _ = Git.LoadReposAsync();
        ShowActiveDocument();
        RefreshRecents();
        RefreshFolders();
        // The link map is only built at startup when the details panel was left open.
        if (_detailsOpen)
            _ = RebuildLinkMapAsync(showLoading: true);
        Doc.Changed += OnDocChanged;
        Doc.AppClosePromptRequested += OnAppClosePromptRequested;
        Recents.Changed += OnRecentsChanged;
        FavoriteFolders.Changed += OnFoldersChanged;
        FolderTree.Changed += OnFoldersChanged;
        Theme.Changed += OnThemeChanged;
        AppUpdate.Changed += OnAppUpdateChanged;
    }

    /// <summary>
    /// Persists the new state; opening starts a build with the loading indicator on, closing hides
    /// the indicator and invalidates any running build.
    /// </summary>
    private void ToggleDetailsPanel()
    {
        _detailsOpen = !_detailsOpen;
        Preferences.Default.Set(DetailsOpenPrefKey, _detailsOpen);
        if (_detailsOpen)
        {
            _linkMapLoading = true;
            _ = RebuildLinkMapAsync(showLoading: true);
        }
        else
        {
            _linkMapLoading = false;
            _linkMapBuildGen++; // cancel an in-flight async build
        }
    }

    /// <summary>Build the focused-neighborhood link map off the UI thread.</summary>
    private async Task RebuildLinkMapAsync(bool showLoading)
    {
        // Each call claims a new generation, so a later call or closing the panel makes this one
        // stale; the three generation checks below discard its result at every await point.
        if (!_detailsOpen) return;
        int gen = ++_linkMapBuildGen;
        // Content and path are captured before any await so the build sees the state at call time;
        // the raw view uses the unsaved draft text rather than the document content.
        string content = Doc.IsFormattedView ? Doc.Content : _draft;
        string? path = Doc.FilePath;
        if (showLoading)
        {
            _linkMapLoading = true;
            await InvokeAsync(StateHasChanged);
            // Let Blazor push the loading state to the client before parsing.
            await Task.Yield();
        }
        if (gen != _linkMapBuildGen || !_detailsOpen) return;
        LinkMapSnapshot snap;
        try
        {
            // Parsing runs on the thread pool; ConfigureAwait(true) resumes on the captured
            // context before touching component fields.
            snap = await Task.Run(() => LinkMap.Build(content, path)).ConfigureAwait(true);
        }
        catch
        {
            // Build failures are swallowed: only the loading indicator is cleared, and the
            // previous snapshot stays displayed.
            if (gen != _linkMapBuildGen || !_detailsOpen) return;
            _linkMapLoading = false;
            await InvokeAsync(StateHasChanged);
            return;
        }
        if (gen != _linkMapBuildGen || !_detailsOpen) return;
        _linkMap = snap;
        _linkMapWireKey = null; // node count changed — rewire clicks
        // Resetting this flag makes WireLinkMapViewportAsync wire the new SVG after it renders.
        _linkMapViewportWired = false;
        _linkMapLoading = false;
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Inbound nodes sit in a left column at x 20, outbound nodes in a right column at x 620, and
    /// the centre node spans x 320 to 440; height follows the longer side, so 5 inbound and 2
    /// outbound give rows 5 and height max(220, 48 + 4 × 40 + 30) = 238.
    /// </summary>
    private RenderFragment RenderLinkMapSvg(LinkMapSnapshot map) => builder =>
    {
        int rows = Math.Max(1, Math.Max(map.Inbound.Count, map.Outbound.Count));
        double height = Math.Max(220, 48 + (rows - 1) * 40.0 + 30);
        double width = 760.0;
        double centerX = 380.0;
        double centerY = height / 2.0;

        // Spreads count rows evenly from y 24 over the height minus 56 (at least 80); with height
        // 238 and 5 rows the step is 182 / 4 = 45.5, giving 24, 69.5, … 206, and a single row sits
        // at 24. Height is passed in because a static local function cannot capture it.
        static double RowY(int i, int count, ref double height)
        {
            double usable = Math.Max(height - 56, 80);
            return 24 + (usable / Math.Max(count - 1, 1)) * i;
        }

        // Sequence numbers are fixed per region: svg attributes 0–6, inbound edges 10+i, outbound
        // edges 200+i, the centre node 400, inbound nodes 500+i and outbound nodes 700+i.
        builder.OpenElement(0, "svg");
        builder.AddAttribute(1, "class", "link-map-svg");
        builder.AddAttribute(2, "viewBox", $"0 0 {width.ToString(CultureInfo.InvariantCulture)} {height.ToString(CultureInfo.InvariantCulture)}");
        builder.AddAttribute(3, "width", width.ToString(CultureInfo.InvariantCulture));
        builder.AddAttribute(4, "height", height.ToString(CultureInfo.InvariantCulture));
        builder.AddAttribute(5, "role", "img");
        builder.AddAttribute(6, "aria-label", "Link map");

        // Edges first so node boxes paint on top.
        for (int i = 0; i < map.Inbound.Count; i++)
        {
            double y = RowY(i, map.Inbound.Count, ref height);
            double x = 140.0;
            // Each inbound edge runs from the right side of its node (x 140) to the centre box's
            // left side; fan measures distance from the list middle, so 3 inbound edges get fans
            // −1, 0 and 1.
            AppendEdge(builder, 10 + i, x, y, centerX - 60.0, centerY, StatusClass(map.Inbound[i].Status), fan: i - (map.Inbound.Count - 1) / 2.0);
        }
        for (int i = 0; i < map.Outbound.Count; i++)
        {
            double y = RowY(i, map.Outbound.Count, ref height);
            double x = 620.0;
            // Outbound edges start at the centre box's right side and end at the left edge of the
            // right-hand column (x 620).
            AppendEdge(builder, 200 + i, centerX + 60.0, centerY, x, y, StatusClass(map.Outbound[i].Status), fan: i - (map.Outbound.Count - 1) / 2.0);
        }

        // Center node
        AppendNode(builder, 400, centerX - 60, centerY - 15, 120, 30, "lm-center", map.CenterLabel, map.CenterPath, isCenter: true);

        for (int i = 0; i < map.Inbound.Count; i++)
        {
            // Subtracting 15 centres the 30-unit-high box on the row's y.
            double y = RowY(i, map.Inbound.Count, ref height) - 15;
            var node = map.Inbound[i];
            AppendNode(builder, 500 + i, 20, y, 120, 30, StatusClass(node.Status), node.Label, node, isCenter: false);
        }
        for (int i = 0; i < map.Outbound.Count; i++)
        {
            double y = RowY(i, map.Outbound.Count, ref height) - 15;
            var node = map.Outbound[i];
            // width − 140 puts the right column at x 620, mirroring the left column's 20-unit
            // margin.
            AppendNode(builder, 700 + i, width - 140, y, 120, 30, StatusClass(node.Status), node.Label, node, isCenter: false);
        }

        builder.CloseElement();
    };

    /// <summary>
    /// Unknown statuses are drawn with the valid style.
    /// </summary>
    private static string StatusClass(LinkMapStatus s) => s switch
    {
        LinkMapStatus.Valid => "lm-valid",
        LinkMapStatus.Broken => "lm-broken",
        LinkMapStatus.External => "lm-external",
        _ => "lm-valid"
    };

    /// <summary>
    /// Draws a cubic Bézier whose control points share the horizontal midpoint, shifted by fan × 6
    /// in opposite directions and held at the start and end heights; from x 140 to 320 with fan −1,
    /// midX is 230 and the controls sit at 224 and 236.
    /// </summary>
    private static void AppendEdge(RenderTreeBuilder builder, int seq, double x1, double y1, double x2, double y2, string cls, double fan = 0)
    {
        double midX = (x1 + x2) / 2.0;
        double offset = fan * 6.0;
        string d = $"M {x1.ToString("0.##", CultureInfo.InvariantCulture)} {y1.ToString("0.##", CultureInfo.InvariantCulture)} " +
                   $"C {(midX + offset).ToString("0.##", CultureInfo.InvariantCulture)} {y1.ToString("0.##", CultureInfo.InvariantCulture)}, " +
                   $"{(midX - offset).ToString("0.##", CultureInfo.InvariantCulture)} {y2.ToString("0.##", CultureInfo.InvariantCulture)}, " +
                   $"{x2.ToString("0.##", CultureInfo.InvariantCulture)} {y2.ToString("0.##", CultureInfo.InvariantCulture)}";
        builder.OpenElement(seq, "path");
        builder.AddAttribute(seq + 1, "class", "lm-edge " + cls);
        builder.AddAttribute(seq + 2, "d", d);
        builder.AddAttribute(seq + 3, "fill", "none");
        builder.CloseElement();
    }

    /// <summary>
    /// Emits a group translated to (x, y) holding a w × h rounded rectangle and a centred label
    /// truncated to 14 characters; the fixed seq offsets keep every frame at a constant sequence
    /// whichever optional attributes are emitted.
    /// </summary>
    private void AppendNode(RenderTreeBuilder builder, int seq, double x, double y, double w, double h, string cls, string label, object? payload, bool isCenter)
    {
        string tooltip = MapNodeTooltip(payload, label, isCenter);
        builder.OpenElement(seq, "g");
        builder.AddAttribute(seq + 1, "class", "lm-node " + cls + (isCenter ? " lm-center-node" : ""));
        builder.AddAttribute(seq + 2, "transform", FormattableString.Invariant($"translate({x:0.##},{y:0.##})"));
        // The tooltip goes both into a title attribute and into a nested title element.
        if (!string.IsNullOrEmpty(tooltip))
            builder.AddAttribute(seq + 3, "title", tooltip); // native SVG tooltip

        // The centre node receives a path string as its payload rather than a LinkMapNode, so only
        // side nodes get the target data attributes and the pointer cursor.
        if (!isCenter && payload is LinkMapNode node)
        {
            if (!string.IsNullOrWhiteSpace(node.FullPath))
                builder.AddAttribute(seq + 4, "data-lm-path", node.FullPath);
            if (!string.IsNullOrWhiteSpace(node.ExternalUri))
                builder.AddAttribute(seq + 5, "data-lm-uri", node.ExternalUri);
            builder.AddAttribute(seq + 6, "style", "cursor:pointer");
        }

        // Nested <title> gives a native tooltip on hover over the group.
        if (!string.IsNullOrEmpty(tooltip))
        {
            builder.OpenElement(seq + 8, "title");
            builder.AddContent(seq + 9, tooltip);
            builder.CloseElement();
        }

        builder.OpenElement(seq + 10, "rect");
        builder.AddAttribute(seq + 11, "width", w);
        builder.AddAttribute(seq + 12, "height", h);
        builder.AddAttribute(seq + 13, "rx", 6);
        builder.AddAttribute(seq + 14, "ry", 6);
        builder.CloseElement();

        builder.OpenElement(seq + 20, "text");
        builder.AddAttribute(seq + 21, "x", w / 2);
        builder.AddAttribute(seq + 22, "y", h / 2 + 1);
        builder.AddAttribute(seq + 23, "text-anchor", "middle");
        builder.AddAttribute(seq + 24, "dominant-baseline", "middle");
        builder.AddContent(seq + 25, TruncateSvgLabel(label, 14));
        builder.CloseElement();

        builder.CloseElement(); // g
    }

    /// <summary>
    /// Prefers a node's full path, then its external URI, then its display href, then its label; a
    /// non-blank string payload (the centre path) wins next, and otherwise the label is used.
    /// </summary>
    private static string MapNodeTooltip(object? payload, string label, bool isCenter)
    {
        if (payload is LinkMapNode node)
        {
            if (!string.IsNullOrWhiteSpace(node.FullPath))
                return node.FullPath;
            if (!string.IsNullOrWhiteSpace(node.ExternalUri))
                return node.ExternalUri;
            if (!string.IsNullOrWhiteSpace(node.HrefDisplay))
                return node.HrefDisplay;
            return node.Label;
        }
        if (payload is string s && !string.IsNullOrWhiteSpace(s))
            return s;

        return label;
    }

    /// <summary>
    /// With max 14 a 20-character label becomes its first 13 characters plus an ellipsis, 14
    /// characters in total; shorter, null or empty labels are returned as they are.
    /// </summary>
    private static string TruncateSvgLabel(string s, int max)
    {
        if (string.IsNullOrEmpty(s) || s.Length <= max) return s;
        return s[..(max - 1)] + "…";
    }

    /// <summary>
    /// Runs on the renderer's context through InvokeAsync. An external URI is opened in the system
    /// browser when no local path exists or the URI starts with "http" or contains "://"; otherwise
    /// the local path is used.
    /// </summary>
    [JSInvokable]
    public Task OnMapNodeActivate(string? path, string? externalUri)
    {
        return InvokeAsync(async () =>
        {
            if (!string.IsNullOrWhiteSpace(externalUri))
            {
                if (string.IsNullOrWhiteSpace(path) ||
                    externalUri.StartsWith("http", StringComparison.OrdinalIgnoreCase) ||
                    externalUri.Contains("://", StringComparison.Ordinal))
                {
                    try { await Browser.Default.OpenAsync(externalUri); }
                    catch (Exception ex) { _error = ex.Message; StateHasChanged(); }
                    return;
                }
            }

            if (string.IsNullOrWhiteSpace(path)) return;
            // Waits up to 20 × 25 ms, about half a second, for a running operation to finish
            // before reporting busy instead of opening.
            for (int i = 0; i < 20 && _busy; i++)
                await Task.Delay(25);
            if (_busy)
            {
                _error = "Still busy — try again in a moment.";
                StateHasChanged();
                return;
            }
            await OpenLocalPathAsync(path);
        });
    }

    /// <summary>
    /// Normalises the path first, so a malformed path string is reported as a broken link; a
    /// directory opens its readme if one exists or is revealed in the folder tree, and a missing
    /// file is reported as broken.
    /// </summary>
    private async Task OpenLocalPathAsync(string path)
    {
        try { path = Path.GetFullPath(path); }
        catch { _error = "Broken link: " + path; StateHasChanged(); return; }

        if (Directory.Exists(path))
        {
            string? readme = TryFindReadme(path);
            if (readme is not null)
                await OpenRecentAsync(readme);
            else
                RevealFolderInNav(path);
            return;
        }

        if (!File.Exists(path))
        {
            _error = "Broken link: " + path;
            StateHasChanged();
            return;
        }

        await OpenRecentAsync(path);
    }

    /// <summary>
    /// Exact readme names are tried in the listed order first, then any file starting with
    /// "readme." that the folder tree treats as markdown; I/O errors and no match both yield null.
    /// </summary>
    private static string? TryFindReadme(string directory)
    {
        try
        {
            string[] names = ["README.md", "readme.md", "Readme.md", "ReadMe.md", "README.markdown", "readme.markdown"];
            foreach (string n in names)
            {
                string p = Path.Combine(directory, n);
                if (File.Exists(p)) return Path.GetFullPath(p);
            }

            foreach (string f in Directory.EnumerateFiles(directory))
            {
                string nm = Path.GetFileName(f);
                if (nm.StartsWith("readme.", StringComparison.OrdinalIgnoreCase) &&
                    FolderTreeService.IsMarkdownFile(f))
                    return Path.GetFullPath(f);
            }
        }
        catch
        {
            // Ignore.
        }

        return null;
    }

    /// <summary>
    /// Expands a collapsed nav pane (forcing the splitter to be wired again), switches to Folders,
    /// reveals the directory and highlights it for 2.2 seconds.
    /// </summary>
    private void RevealFolderInNav(string directoryPath)
    {
        try { directoryPath = Path.GetFullPath(directoryPath); } catch { return; }
        if (_navCollapsed)
        {
            _navCollapsed = false;
            Preferences.Default.Set(NavCollapsedPrefKey, _navCollapsed);
            _navSplitterWired = false;
        }
        SetNavPanel(NavPanel.Folders);
        FolderTree.TryRevealDirectory(directoryPath);
        RefreshFolders();

        _folderFlashPath = directoryPath;
        // Cancelling and disposing the previous timer ensures only the latest flash clears the
        // highlight.
        _folderFlashCts?.Cancel();
        _folderFlashCts?.Dispose();
        _folderFlashCts = new CancellationTokenSource();
        var ct = _folderFlashCts.Token;
        _ = ClearFolderFlashAfterAsync(TimeSpan.FromSeconds(2.2), ct);
        StateHasChanged();
    }

    /// <summary>
    /// Task.Delay throws OperationCanceledException when a newer flash cancels the token, which
    /// ends this timer without clearing the newer highlight.
    /// </summary>
    private async Task ClearFolderFlashAfterAsync(TimeSpan delay, CancellationToken ct)
    {
        try
        {
            await Task.Delay(delay, ct);
            if (ct.IsCancellationRequested) return;
            await InvokeAsync(() =>
            {
                _folderFlashPath = null;
                StateHasChanged();
            });
        }
        catch (OperationCanceledException)
        {
            // Replaced by another flash.
        }
    }

    /// <summary>
    /// Persists the toggle; expanding requires the splitter to be wired again and reveals the
    /// active file in the folder tree.
    /// </summary>
    private void ToggleNavCollapsed()
    {
        _navCollapsed = !_navCollapsed;
        Preferences.Default.Set(NavCollapsedPrefKey, _navCollapsed);
        if (!_navCollapsed)
        {
            _navSplitterWired = false;
            EnsureActiveFileVisibleInFolderTree();
        }
    }

    /// <summary>Called from JS when the splitter finishes a drag.</summary>
    [JSInvokable]
    public Task OnNavWidthChanged(double widthPx)
    {
        // Width is clamped and persisted, then a rerender updates ShellStyle's CSS variable.
        return InvokeAsync(() =>
        {
            _navWidth = ClampNavWidth(widthPx);
            Preferences.Default.Set(NavWidthPrefKey, _navWidth);
            StateHasChanged();
        });
    }

    private static double ClampNavWidth(double w) =>
        Math.Clamp(w, NavWidthMin, NavWidthMax);

    /// <summary>
    /// Skips while collapsed or already wired; the flag is set only after a successful call, so a
    /// JSException leaves it false and the next call retries.
    /// </summary>
    private async Task WireNavSplitterAsync()
    {
        if (_navCollapsed || _navSplitterWired) return;
        try
        {
            // Recreates the .NET reference if it is missing, since the script side needs it to
            // call back into [JSInvokable] members.
            _dotNetRef ??= DotNetObjectReference.Create(this);
            await Js.InvokeVoidAsync(
                "dmd.wireNavSplitter",
                _navSplitterRef,
                _shellRef,
                NavWidthMin,
                NavWidthMax,
                _navWidth,
                _dotNetRef);
            _navSplitterWired = true;
        }
        catch (JSException)
        {
            // JS not ready yet.
        }
    }

    /// <summary>
    /// Rewires only when the node set changes, keyed by centre path (or label) and both counts, for
    /// example "notes.md|2|3"; a rebuild also clears the wired flag.
    /// </summary>
    private async Task WireLinkMapViewportAsync()
    {
        if (!_detailsOpen || _linkMap is null) return;
        // Wire once per node-set.
        string key = (_linkMap.CenterPath ?? _linkMap.CenterLabel) + "|" +
                     _linkMap.Inbound.Count + "|" + _linkMap.Outbound.Count;
        if (_linkMapViewportWired && string.Equals(_linkMapWireKey, key, StringComparison.Ordinal)) return;

        try
        {
            _dotNetRef ??= DotNetObjectReference.Create(this);
            await Js.InvokeVoidAsync("dmd.wireLinkMapViewport", _linkMapViewportRef, _dotNetRef);
            _linkMapViewportWired = true;
            _linkMapWireKey = key;
        }
        catch (JSException)
        {
            // JS not ready yet.
        }
    }

    /// <summary>Native right-click spell menu for the raw (markdown) editor textarea.</summary>
    private async Task WireRawSpellMenuAsync()
    {
        // Clearing the key in formatted view makes a return to the raw editor wire again; keying
        // by active tab id rewires after a tab switch.
        if (Doc.IsFormattedView)
        {
            _spellMenuWireKey = null;
            return;
        }
        string key = $"raw:{Doc.ActiveId}";
        if (string.Equals(_spellMenuWireKey, key, StringComparison.Ordinal)) return;

        try
        {
            _dotNetRef ??= DotNetObjectReference.Create(this);
            await Js.InvokeVoidAsync("dmd.wireSpellMenu", EditorRoot, _dotNetRef);
            _spellMenuWireKey = key;
        }
        catch (JSException)
        {
            // JS not ready yet.
        }
    }

    /// <summary>
    /// Choosing the current panel only re-reveals the active file when it is Folders; the stored
    /// names match the ones OnInitialized parses.
    /// </summary>
    private void SetNavPanel(NavPanel panel)
    {
        if (_navPanel == panel)
        {
            if (panel == NavPanel.Folders)
                EnsureActiveFileVisibleInFolderTree();
            return;
        }
        _navPanel = panel;
        Preferences.Default.Set(NavPanelPrefKey, panel switch
        {
            NavPanel.Recent => "recent",
            NavPanel.Git => "git",
            _ => "folders"
        });
        // Repositories load lazily, only when signed in, none are loaded yet and no load is
        // running.
        if (panel == NavPanel.Git && Auth.IsSignedIn && Git.Repos.Count == 0 && !Git.IsLoading)
            _ = Git.LoadReposAsync();
        if (panel == NavPanel.Folders)
            EnsureActiveFileVisibleInFolderTree();
    }

    /// <summary>Expand ancestors, scroll the active file into view, and select it in the tree.</summary>
    private void EnsureActiveFileVisibleInFolderTree()
    {
        // Does nothing without a path, when the file is gone, or when the existence check throws;
        // otherwise it flags a pending scroll to the active row.
        if (string.IsNullOrWhiteSpace(Doc.FilePath)) return;
        try { if (!File.Exists(Doc.FilePath)) return; } catch { return; }
        FolderTree.TryRevealFile(Doc.FilePath);
        RefreshFolders();
        _scrollFolderActivePending = true;
    }

    private bool IsActiveNavPath(string? path)
    {
        // A blank path on either side never counts as active.
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(Doc.FilePath)) return false;
        return PathsEqualLoose(path, Doc.FilePath);
    }

    /// <summary>Path equality as used by the link resolver.</summary>
    private static bool PathsEqualLoose(string? a, string? b) =>
        MarkdownLinkResolver.PathsEqual(a, b);

    /// <summary>
    /// Unsubscribes every handler that OnInitialized attached, cancels any pending folder flash and
    /// releases the .NET reference used by script callbacks.
    /// </summary>
    public void Dispose()
    {
        Doc.Changed -= OnDocChanged;
        Git.Changed -= OnGitChanged;
        // Don't trample another Home's saver.
        if (ReferenceEquals(Doc.RemoteSaver, _remoteSaver))
            Doc.RemoteSaver = null;
        Doc.AppClosePromptRequested -= OnAppClosePromptRequested;
        Recents.Changed -= OnRecentsChanged;
        FavoriteFolders.Changed -= OnFoldersChanged;
        FolderTree.Changed -= OnFoldersChanged;
        Theme.Changed -= OnThemeChanged;
        AppUpdate.Changed -= OnAppUpdateChanged;
        _folderFlashCts?.Cancel();
        _folderFlashCts?.Dispose();
        _folderFlashCts = null;
        _dotNetRef?.Dispose();
        _dotNetRef = null;
    }

    /// <summary>
    /// Flattens the tree lazily in depth-first pre-order; children appear only under expanded
    /// directories, so an expanded root with a collapsed child folder yields root at depth 0 and
    /// child at depth 1, and nothing below that.
    /// </summary>
    private static IEnumerable<(FolderTreeNode Node, int Depth)> FlattenFolderRows(
        IReadOnlyList<FolderTreeNode> roots)
    {
        foreach (var root in roots)
            foreach (var row in FlattenNode(root, 0))
                yield return row;
    }

    private static IEnumerable<(FolderTreeNode Node, int Depth)> FlattenNode(FolderTreeNode node, int depth)
    {
        yield return (node, depth);
        if (!node.IsDirectory || !node.IsExpanded) yield break;
        if (node.Children is null) yield break;
        foreach (var child in node.Children)
            foreach (var row in FlattenNode(child, depth + 1))
                yield return row;
    }

    /// <summary>
    /// Link clicks arriving while busy are dropped rather than retried.
    /// </summary>
    [JSInvokable]
    public async Task OnPreviewLinkClick(string href)
    {
        await InvokeAsync(async () =>
        {
            if (_busy) return;
            await FollowLinkAsync(href);
        });
    }

    /// <summary>Keyboard shortcuts dispatched from JS.</summary>
    [JSInvokable]
    public async Task OnHotkey(string action)
    {
        // Actions are matched after trimming and lower-casing; unknown actions, a busy state or an
        // open unsaved-changes dialog cause the shortcut to be ignored.
        if (string.IsNullOrWhiteSpace(action)) return;
        await InvokeAsync(async () =>
        {
            if (_busy || _showCloseUnsaved) return;
            switch (action.Trim().ToLowerInvariant())
            {
                case "new":
                    NewAsync();
                    break;
                case "open":
                    await OpenAsync();
                    break;
                case "save":
                    await SaveAsync();
                    break;
                case "back":
                    if (Doc.CanGoBack) GoBackAsync();
                    break;
            }
        });
    }

    /// <summary>
    /// Service events may fire off the renderer context, so the rerender is marshalled through
    /// InvokeAsync.
    /// </summary>
    private void OnThemeChanged() => _ = InvokeAsync(StateHasChanged);

    private void OnAppUpdateChanged() => _ = InvokeAsync(StateHasChanged);

    /// <summary>
    /// True while checking, downloading or applying, the states in which the button shows progress.
    /// </summary>
    private bool UpdateActionBusy =>
        AppUpdate.Status is AppUpdateStatus.Checking
            or AppUpdateStatus.Downloading
            or AppUpdateStatus.Applying;

    private string UpdateActionTitle => AppUpdate.Status switch
    {
        AppUpdateStatus.Checking => "Checking for updates…",
        AppUpdateStatus.Downloading =>
            $"Downloading Windows update {AppUpdate.AvailableVersion} ({AppUpdate.DownloadPercent}%)",
        AppUpdateStatus.Applying => $"Installing Windows update {AppUpdate.AvailableVersion}…",
        AppUpdateStatus.Failed =>
            string.IsNullOrWhiteSpace(AppUpdate.ErrorMessage)
                ? "Windows update failed. Click to retry."
                : $"Windows update failed: {AppUpdate.ErrorMessage}. Click to retry.",
        AppUpdateStatus.Available =>
            string.IsNullOrWhiteSpace(AppUpdate.AvailableVersion)
                ? "Update available — click to install"
                : $"Update DMD to {AppUpdate.AvailableVersion}",
        _ => "Check for updates"
    };

    /// <summary>
    /// AppUpdateUi maps the status to a click action; a check is awaited before choosing a prompt,
    /// and each branch leaves at most one prompt flag set.
    /// </summary>
    private async Task OnUpdateButtonAsync()
    {
        switch (AppUpdateUi.OnClick(AppUpdate.Status))
        {
            case AppUpdateClickKind.Busy:
                return;
            case AppUpdateClickKind.ConfirmInstall:
                _showUpdateConfirm = true;
                _showUpdateNone = false;
                _showUpdateFailed = false;
                return;
            case AppUpdateClickKind.CheckThenPrompt:
                await AppUpdate.CheckForUpdatesAsync();
                switch (AppUpdateUi.PromptAfterCheck(AppUpdate.Status, AppUpdate.ErrorMessage))
                {
                    case AppUpdatePromptKind.ConfirmInstall:
                        _showUpdateConfirm = true;
                        _showUpdateNone = false;
                        _showUpdateFailed = false;
                        break;
                    case AppUpdatePromptKind.CheckFailed:
                        _showUpdateFailed = true;
                        _showUpdateNone = false;
                        _showUpdateConfirm = false;
                        break;
                    default:
                        _showUpdateNone = true;
                        _showUpdateFailed = false;
                        _showUpdateConfirm = false;
                        break;
                }
                break;
        }
    }

    /// <summary>
    /// Hides every update prompt at once.
    /// </summary>
    private void CloseUpdatePrompt()
    {
        _showUpdateNone = false;
        _showUpdateFailed = false;
        _showUpdateConfirm = false;
    }

    /// <summary>
    /// The prompt is closed before the install starts.
    /// </summary>
    private async Task ConfirmInstallUpdateAsync()
    {
        CloseUpdatePrompt();
        await ApplyUpdateAsync();
    }
}
