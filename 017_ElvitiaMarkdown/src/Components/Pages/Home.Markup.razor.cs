/*
 * Lays out the entire Home page by hand through a RenderTreeBuilder: a collapsible, resizable
 * sidebar with file actions, three switchable panels and a footer; a stage holding the open-file
 * tab strip, floating formatting toolbar, error banner, editor host and details tray; and, after
 * the shell, every modal dialog and popup menu. What appears is decided from fields and service
 * state read at render time (Doc, Git, Auth, Theme, AppUpdate and flags such as _showRename). Each
 * control routes its event through EventCallback.Factory.Create to a handler on this same partial
 * class, and the field changes those handlers make drive the next render.
 */
using System.Globalization;
using Elvitia.Markdown.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Elvitia.Markdown.Components.Pages;

public partial class Home : ComponentBase, IDisposable
{
    /// <summary>Builds the shell: sidebar, tab strip, floating toolbar, editor host, details tray and dialogs.</summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The integer in each builder call is a sequence number that Blazor's diff uses to match
        // frames between renders. Each call site keeps its own fixed number. The same number
        // repeats harmlessly across loop iterations, but reusing a number at a different call site
        // or renumbering would make updates patch the wrong nodes.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app-root");
        // data-theme carries Theme.CssTheme on the outermost element, so one value styles both the
        // shell and the dialogs rendered after it, which all sit inside this div.
        builder.AddAttribute(2, "data-theme", Theme.CssTheme);
        builder.OpenElement(3, "div");
        // Concatenating null leaves the trailing space. The collapsed state yields "shell
        // shell-nav-collapsed" and the expanded state yields "shell ". The aside below follows the
        // same pattern with nav-collapsed.
        builder.AddAttribute(4, "class", "shell " + (_navCollapsed ? "shell-nav-collapsed" : null));
        builder.AddAttribute(5, "style", ShellStyle);
        // Element references are filled in only after the render is applied, so _shellRef and the
        // other captured refs in this method are usable from after-render code or event handlers,
        // not during this build.
        builder.AddElementReferenceCapture(6, value => _shellRef = value);

        // ===================== Sidebar =====================
        builder.OpenElement(7, "aside");
        builder.AddAttribute(8, "class", "nav " + (_navCollapsed ? "nav-collapsed" : null));
        builder.AddAttribute(9, "aria-label", "Sidebar");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "nav-brand");
        // The collapsed and expanded brands are different element trees. Collapsed shows only a
        // logomark that is itself the expand button. Expanded shows the full logo plus a separate
        // collapse button. Both routes call ToggleNavCollapsed.
        if (_navCollapsed)
        {
            builder.OpenElement(12, "button");
            builder.AddAttribute(13, "type", "button");
            builder.AddAttribute(14, "class", "nav-logo-btn");
            builder.AddAttribute(15, "title", "Expand sidebar");
            builder.AddAttribute(16, "aria-label", "Expand sidebar");
            // aria-expanded is written as a literal string, so assistive technology reads "false"
            // on this expand control and "true" on the collapse control in the other branch.
            builder.AddAttribute(17, "aria-expanded", "false");
            builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleNavCollapsed));
            builder.OpenElement(19, "img");
            // _navLogoPulse adds a pulse class to the logomark only in the collapsed layout; the
            // full logo in the expanded branch has no pulse class.
            builder.AddAttribute(20, "class", "nav-logo nav-logo-mark " + (_navLogoPulse ? "nav-logo-save-pulse" : null));
            // The logo source swaps on Theme.IsDark: the white variant for dark, the color variant
            // for light. The full logo in the expanded branch follows the same rule.
            builder.AddAttribute(21, "src", Theme.IsDark ? "img/markdown-logomark-white.svg" : "img/markdown-logomark-color.svg");
            builder.AddAttribute(22, "width", "24");
            builder.AddAttribute(23, "height", "24");
            // alt is added with no value, leaving the image without alternative text so it is
            // treated as decorative; the enclosing button's aria-label names the control.
            builder.AddAttribute(24, "alt");
            builder.AddAttribute(25, "draggable", "false");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(26, "img");
            builder.AddAttribute(27, "class", "nav-logo nav-logo-full");
            builder.AddAttribute(28, "src", Theme.IsDark ? "img/elvitia_logo_color_white.svg" : "img/elvitia_logo_color.svg");
            builder.AddAttribute(29, "alt", "Elvitia");
            builder.AddAttribute(30, "draggable", "false");
            builder.CloseElement();
            // Whitespace markup frames like this one keep the spacing between inline siblings the
            // same as in hand-written markup. They appear throughout the method and only affect
            // inline layout.
            builder.AddMarkupContent(31, "\n                ");
            builder.OpenElement(32, "button");
            builder.AddAttribute(33, "type", "button");
            builder.AddAttribute(34, "class", "icon-btn nav-toggle");
            builder.AddAttribute(35, "title", "Collapse sidebar");
            builder.AddAttribute(36, "aria-label", "Collapse sidebar");
            builder.AddAttribute(37, "aria-expanded", "true");
            builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleNavCollapsed));
            builder.AddMarkupContent(39, "<svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path d=\"M15 6l-6 6 6 6\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.6\" stroke-linecap=\"round\" stroke-linejoin=\"round\"></path></svg>");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(40, "\n\n        ");

        // Top-level file actions. Each button is disabled while _busy is true. Blazor renders a
        // bool disabled attribute only when it is true, so the same AddAttribute call both enables
        // and disables the button.
        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "nav-actions");
        builder.OpenElement(43, "button");
        builder.AddAttribute(44, "type", "button");
        builder.AddAttribute(45, "class", "icon-btn");
        builder.AddAttribute(46, "title", "New (Zaltaria+N)");
        // The handler is passed as a method group. An EventCallback created with this as receiver
        // re-renders the component after the handler completes, which is how changes to _busy or
        // dialog flags made inside handlers become visible.
        builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NewAsync));
        builder.AddAttribute(48, "disabled", _busy);
        builder.AddMarkupContent(49, "<svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path d=\"M12 5v14M5 12h14\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.6\" stroke-linecap=\"round\"></path></svg>");
        builder.CloseElement();
        builder.AddMarkupContent(50, "\n            ");
        builder.OpenElement(51, "button");
        builder.AddAttribute(52, "type", "button");
        builder.AddAttribute(53, "class", "icon-btn");
        builder.AddAttribute(54, "title", "Add folder");
        builder.AddAttribute(55, "aria-label", "Add folder");
        builder.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddFolderAsync));
        builder.AddAttribute(57, "disabled", _busy);
        builder.AddMarkupContent(58, "<svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path d=\"M3 7.5A1.5 1.5 0 0 1 4.5 6H9l2 2h8.5A1.5 1.5 0 0 1 21 9.5v8A1.5 1.5 0 0 1 19.5 19h-15A1.5 1.5 0 0 1 3 17.5v-10Z\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.4\"></path>\n                    <path d=\"M12 12v5M9.5 14.5h5\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.4\" stroke-linecap=\"round\"></path></svg>");
        builder.CloseElement();
        builder.AddMarkupContent(59, "\n            ");
        builder.OpenElement(60, "button");
        builder.AddAttribute(61, "type", "button");
        builder.AddAttribute(62, "class", "icon-btn");
        builder.AddAttribute(63, "title", "Open file (Zaltaria+O)");
        builder.AddAttribute(64, "aria-label", "Open file");
        builder.AddAttribute(65, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAsync));
        builder.AddAttribute(66, "disabled", _busy);
        builder.AddMarkupContent(67, "<svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path d=\"M7 3.5h6l4 4V20a1.5 1.5 0 0 1-1.5 1.5h-8.5A1.5 1.5 0 0 1 5.5 20V5A1.5 1.5 0 0 1 7 3.5Z\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.4\"></path>\n                    <path d=\"M13 3.5V8h4.5\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.4\"></path></svg>");
        builder.CloseElement();
        builder.AddMarkupContent(68, "\n            ");
        builder.OpenElement(69, "button");
        builder.AddAttribute(70, "type", "button");
        builder.AddAttribute(71, "class", "icon-btn");
        builder.AddAttribute(72, "title", "Save (Zaltaria+S)");
        builder.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        builder.AddAttribute(74, "disabled", _busy);
        builder.AddMarkupContent(75, "<svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path d=\"M5 4h11l3 3v13H5V4Zm3 0v5h8V4M8 15h8\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.4\"></path></svg>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(76, "\n\n        ");

        // Panel switcher: the three tab buttons set _navPanel through SetNavPanel. The if/else
        // chain below renders exactly one panel for that value, and Recent is the fallback for any
        // value that is neither Git nor Folders.
        builder.OpenElement(77, "div");
        builder.AddAttribute(78, "class", "nav-expanded");
        builder.OpenElement(79, "div");
        builder.AddAttribute(80, "class", "nav-panel-tabs");
        builder.AddAttribute(81, "role", "tablist");
        builder.AddAttribute(82, "aria-label", "Sidebar panels");
        builder.OpenElement(83, "button");
        builder.AddAttribute(84, "type", "button");
        builder.AddAttribute(85, "role", "tab");
        // A null class value makes Blazor drop the attribute entirely, so only the selected panel
        // tab gets class="nav-panel-on".
        builder.AddAttribute(86, "class", _navPanel == NavPanel.Folders ? "nav-panel-on" : null);
        builder.AddAttribute(87, "aria-selected", _navPanel == NavPanel.Folders);
        // Each lambda captures a fixed NavPanel value, so one handler serves all three tabs.
        builder.AddAttribute(88, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetNavPanel(NavPanel.Folders)));
        builder.AddContent(89, "Folders");
        builder.CloseElement();
        builder.AddMarkupContent(90, "\n                ");
        builder.OpenElement(91, "button");
        builder.AddAttribute(92, "type", "button");
        builder.AddAttribute(93, "role", "tab");
        builder.AddAttribute(94, "class", _navPanel == NavPanel.Recent ? "nav-panel-on" : null);
        builder.AddAttribute(95, "aria-selected", _navPanel == NavPanel.Recent);
        builder.AddAttribute(96, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetNavPanel(NavPanel.Recent)));
        builder.AddContent(97, "Recent");
        builder.CloseElement();
        builder.AddMarkupContent(98, "\n                ");
        builder.OpenElement(99, "button");
        builder.AddAttribute(100, "type", "button");
        builder.AddAttribute(101, "role", "tab");
        builder.AddAttribute(102, "title", "Markdown docs in your ELVITIA Git repos");
        builder.AddAttribute(103, "class", _navPanel == NavPanel.Git ? "nav-panel-on" : null);
        builder.AddAttribute(104, "aria-selected", _navPanel == NavPanel.Git);
        builder.AddAttribute(105, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetNavPanel(NavPanel.Git)));
        builder.AddContent(106, "ELVITIA Git");
        builder.CloseElement();
        builder.CloseElement();

        // Git panel: when signed out it shows only a sign-in prompt. When signed in it shows
        // repository and branch pickers, a refresh button and the file tree for the selected repo,
        // whose folders expand on demand.
        if (_navPanel == NavPanel.Git)
        {
            builder.OpenElement(107, "div");
            builder.AddAttribute(108, "class", "git-panel");
            if (!Auth.IsSignedIn)
            {
                builder.OpenElement(109, "div");
                builder.AddAttribute(110, "class", "recent-empty");
                // The prompt is added as raw markup, so its <br> is rendered as a line break
                // rather than shown as text.
                builder.AddMarkupContent(111, "\n                            Sign in to ELVITIA to browse markdown docs in your elvitia-git repos.<br>\n                            ");
                builder.OpenElement(112, "button");
                builder.AddAttribute(113, "type", "button");
                builder.AddAttribute(114, "class", "primary-btn git-signin");
                // The sign-in button reuses ToggleLogin, the handler that is also bound to the
                // footer account button.
                builder.AddAttribute(115, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleLogin));
                builder.AddContent(116, "Sign in");
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(117, "div");
                builder.AddAttribute(118, "class", "git-pickers");
                builder.OpenElement(119, "select");
                builder.AddAttribute(120, "class", "git-select");
                builder.AddAttribute(121, "title", "Repository");
                builder.AddAttribute(122, "aria-label", "Repository");
                // The repo picker is disabled while Git.IsLoading is true or when there are no
                // repos, so its onchange cannot fire mid-load or on the placeholder.
                builder.AddAttribute(123, "disabled", Git.IsLoading || Git.Repos.Count == 0);
                // value selects the option whose FullName matches Git.SelectedRepo. With no
                // selection it falls back to the empty string, which matches the empty-valued "No
                // repos" placeholder when the list is empty.
                builder.AddAttribute(124, "value", Git.SelectedRepo?.FullName ?? string.Empty);
                builder.AddAttribute(125, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnGitRepoChanged));
                // The placeholder option is added only when the list is empty. The foreach that
                // follows then adds nothing, so the select holds exactly one entry.
                if (Git.Repos.Count == 0)
                {
                    builder.OpenElement(126, "option");
                    builder.AddAttribute(127, "value");
                    builder.AddContent(128, "No repos");
                    builder.CloseElement();
                }
                // Option value and text are both the repo FullName, so OnGitRepoChanged receives a
                // FullName through ChangeEventArgs.Value.
                foreach (var repo in Git.Repos)
                {
                    builder.OpenElement(129, "option");
                    builder.AddAttribute(130, "value", repo.FullName);
                    builder.AddContent(131, repo.FullName);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(132, "\n                            ");
                builder.OpenElement(133, "div");
                builder.AddAttribute(134, "class", "git-branch-row");
                builder.OpenElement(135, "select");
                builder.AddAttribute(136, "class", "git-select");
                builder.AddAttribute(137, "title", "Branch");
                builder.AddAttribute(138, "aria-label", "Branch");
                builder.AddAttribute(139, "disabled", Git.IsLoading || Git.Branches.Count == 0);
                // The branch picker has no placeholder. With no branches it renders as an empty,
                // disabled select whose value is the empty string.
                builder.AddAttribute(140, "value", Git.SelectedBranch ?? string.Empty);
                builder.AddAttribute(141, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnGitBranchChanged));
                foreach (var branch in Git.Branches)
                {
                    builder.OpenElement(142, "option");
                    builder.AddAttribute(143, "value", branch.Name);
                    builder.AddContent(144, branch.Name);
                    // The " (default)" suffix is display text only. The option value stays
                    // branch.Name, so the suffix never reaches OnGitBranchChanged.
                    builder.AddContent(145, branch.IsDefault ? " (default)" : "");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(146, "\n                                ");
                builder.OpenElement(147, "button");
                builder.AddAttribute(148, "type", "button");
                builder.AddAttribute(149, "class", "icon-btn git-refresh");
                builder.AddAttribute(150, "title", "Refresh");
                builder.AddAttribute(151, "aria-label", "Refresh");
                // Refresh is disabled only by Git.IsLoading. It stays usable when the lists are
                // empty or an error is shown.
                builder.AddAttribute(152, "disabled", Git.IsLoading);
                builder.AddAttribute(153, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshGitAsync));
                builder.AddMarkupContent(154, "⟳");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(155, "\n                        ");
                builder.OpenElement(156, "div");
                builder.AddAttribute(157, "class", "folder-list git-files");
                // The error line is independent of the state chain below, so an error can appear
                // together with the loading text, an empty message or the tree.
                if (!string.IsNullOrEmpty(Git.Error))
                {
                    builder.OpenElement(158, "div");
                    builder.AddAttribute(159, "class", "recent-empty git-error");
                    // Git.Error is added as text content, so any markup characters in it are
                    // escaped rather than interpreted. The same holds for names, paths and titles
                    // added with AddContent elsewhere.
                    builder.AddContent(160, Git.Error);
                    builder.CloseElement();
                }
                // Exactly one of four states renders, checked in order: loading, then no selected
                // repo, then an empty root, then the tree. For example, a repo that is selected
                // while IsLoading is true still shows only "Loading…".
                if (Git.IsLoading)
                {
                    // The fixed messages contain no dynamic text, so they go in as markup.
                    builder.AddMarkupContent(161, "<div class=\"recent-empty\">Loading…</div>");
                }
                else if (Git.SelectedRepo is null)
                {
                    builder.AddMarkupContent(162, "<div class=\"recent-empty\">No elvitia-git repos found.</div>");
                }
                else if (Git.RootChildren.Count == 0)
                {
                    builder.AddMarkupContent(163, "<div class=\"recent-empty\">No markdown files on this branch.</div>");
                }
                else
                {
                    // FlattenGitRows turns the tree into (node, depth) pairs in display order, so
                    // nesting is shown only by indentation, not by nested elements. The rows carry
                    // no key, so on re-render Blazor pairs them by position.
                    foreach (var (node, depth) in FlattenGitRows(Git.RootChildren))
                    {
                        // Only file rows can be active; a directory is never highlighted even if
                        // its path matches.
                        var isActive = !node.IsDirectory && IsActiveGitPath(node.Path);
                        // Indentation grows 12px per level from an 8px base: depth 0 gives 8px and
                        // depth 2 gives 8 + 24 = 32px.
                        var indent = 8 + depth * 12;
                        builder.OpenElement(164, "div");
                        builder.AddAttribute(165, "class", "folder-row " + (isActive ? "active" : ""));
                        builder.AddAttribute(166, "style", "padding-left:" + indent + "px");
                        builder.AddAttribute(167, "title", node.Path);
                        if (node.IsDirectory)
                        {
                            builder.OpenElement(168, "button");
                            builder.AddAttribute(169, "type", "button");
                            builder.AddAttribute(170, "class", "folder-twist");
                            builder.AddAttribute(171, "title", node.IsExpanded ? "Collapse" : "Expand");
                            builder.AddAttribute(172, "aria-expanded", node.IsExpanded);
                            // The twist button is disabled while IsLoadingChildren is true, and
                            // during that time it shows an ellipsis instead of an arrow.
                            builder.AddAttribute(173, "disabled", node.IsLoadingChildren);
                            builder.AddAttribute(174, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnGitFolderToggleAsync(node)));
                            // Loading takes precedence over the expanded state, so the ellipsis
                            // shows whether the node is opening or closing.
                            builder.AddContent(175, node.IsLoadingChildren ? "…" : node.IsExpanded ? "▾" : "▸");
                            builder.CloseElement();
                            builder.AddMarkupContent(176, "\n                                            ");
                            builder.AddMarkupContent(177, "<span class=\"folder-icon\" aria-hidden=\"true\"><svg viewBox=\"0 0 24 24\" width=\"14\" height=\"14\"><path d=\"M3 7.5A1.5 1.5 0 0 1 4.5 6H9l2 2h8.5A1.5 1.5 0 0 1 21 9.5v8A1.5 1.5 0 0 1 19.5 19h-15A1.5 1.5 0 0 1 3 17.5v-10Z\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.5\"></path></svg></span>\n                                            ");
                            builder.OpenElement(178, "button");
                            builder.AddAttribute(179, "type", "button");
                            builder.AddAttribute(180, "class", "folder-label");
                            // The folder name is a second button bound to the same toggle, so
                            // clicking the name works like clicking the arrow.
                            builder.AddAttribute(181, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnGitFolderToggleAsync(node)));
                            builder.AddContent(182, node.Name);
                            builder.CloseElement();
                        }
                        else
                        {
                            // File rows put an empty spacer where a folder's twist button sits, so
                            // file names line up with folder names at the same depth.
                            builder.AddMarkupContent(183, "<span class=\"folder-twist-spacer\"></span>\n                                            ");
                            builder.AddMarkupContent(184, "<span class=\"md-file-icon\" aria-hidden=\"true\">MD</span>\n                                            ");
                            builder.OpenElement(185, "button");
                            builder.AddAttribute(186, "type", "button");
                            builder.AddAttribute(187, "class", "folder-label");
                            builder.AddAttribute(188, "title", node.Path + " — double-click to open the latest version");
                            // The handler receives the MouseEventArgs together with node.Path, so
                            // it can inspect the click itself; the title advertises double-click
                            // to open.
                            builder.AddAttribute(189, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, e => OnGitFileClickAsync(e, node.Path)));
                            builder.AddContent(190, node.Name);
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                        // The empty-folder hint needs the node to be loaded as well as expanded,
                        // so a folder still fetching its children shows no hint. The hint is
                        // indented 22px past its row: a depth 1 row at 20px puts the hint at 42px.
                        if (node.IsDirectory && node.IsExpanded && node.IsLoaded && node.Children.Count == 0)
                        {
                            builder.OpenElement(191, "div");
                            builder.AddAttribute(192, "class", "folder-empty");
                            builder.AddAttribute(193, "style", "padding-left:" + (indent + 22) + "px");
                            builder.AddContent(194, "No markdown files");
                            builder.CloseElement();
                        }
                    }
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else if (_navPanel == NavPanel.Folders)
        {
            // Folders panel: the list element's reference goes to _folderListRef, and every row is
            // a flattened node from the favorite roots in _folderRoots.
            builder.OpenElement(195, "div");
            builder.AddAttribute(196, "class", "folder-list");
            builder.AddElementReferenceCapture(197, value => _folderListRef = value);
            if (_folderRoots.Count == 0)
            {
                // With no favorite roots, the panel shows a fixed hint pointing to the add-folder
                // action instead of a tree.
                builder.AddMarkupContent(198, "<div class=\"recent-empty\">No folders yet.<br>Use <strong>+</strong> folder to add a favorite root.</div>");
            }
            else
            {
                foreach (var (node, depth) in FlattenFolderRows(_folderRoots))
                {
                    // isActive is computed for every row, but the class string below applies
                    // "active" only to files.
                    var isActive = IsActiveNavPath(node.FullPath);
                    // The row whose path matches _folderFlashPath under PathsEqualLoose gets
                    // folder-flash. When _folderFlashPath is null or empty, no row flashes.
                    var isFlash = !string.IsNullOrEmpty(_folderFlashPath) && PathsEqualLoose(node.FullPath, _folderFlashPath);
                    var indent = 8 + depth * 12;
                    builder.OpenElement(199, "div");
                    // The parts are joined with spaces even when they are empty, so an inactive,
                    // non-flashing row yields "folder-row  ". The extra spaces are harmless in a
                    // class list.
                    builder.AddAttribute(200, "class", "folder-row " + (isActive && !node.IsDirectory ? "active" : "") + " " + (isFlash ? "folder-flash" : ""));
                    // The row's full path and its kind ("1" for a directory, "0" for a file) are
                    // written into data attributes, so they can be read from the DOM without .NET
                    // state.
                    builder.AddAttribute(201, "data-folder-path", node.FullPath);
                    builder.AddAttribute(202, "data-folder-dir", node.IsDirectory ? "1" : "0");
                    builder.AddAttribute(203, "style", "padding-left:" + indent + "px");
                    builder.AddAttribute(204, "title", node.FullPath);
                    // Right-click passes the row's node to OnFolderContextMenuAsync.
                    // preventDefault suppresses the browser's own context menu, so only the menu
                    // rendered under _showFolderMenu appears.
                    builder.AddAttribute(205, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, e => OnFolderContextMenuAsync(e, node)));
                    builder.AddEventPreventDefaultAttribute(206, "oncontextmenu", true);
                    if (node.IsDirectory)
                    {
                        builder.OpenElement(207, "button");
                        builder.AddAttribute(208, "type", "button");
                        builder.AddAttribute(209, "class", "folder-twist");
                        builder.AddAttribute(210, "title", node.IsExpanded ? "Collapse" : "Expand");
                        builder.AddAttribute(211, "aria-expanded", node.IsExpanded);
                        // Toggling here calls the synchronous OnFolderToggle. Unlike the Git tree,
                        // this twist has no loading glyph and no disabled state.
                        builder.AddAttribute(212, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnFolderToggle(node)));
                        builder.AddContent(213, node.IsExpanded ? "▾" : "▸");
                        builder.CloseElement();
                        builder.AddMarkupContent(214, "\n                                    ");
                        builder.AddMarkupContent(215, "<span class=\"folder-icon\" aria-hidden=\"true\"><svg viewBox=\"0 0 24 24\" width=\"14\" height=\"14\"><path d=\"M3 7.5A1.5 1.5 0 0 1 4.5 6H9l2 2h8.5A1.5 1.5 0 0 1 21 9.5v8A1.5 1.5 0 0 1 19.5 19h-15A1.5 1.5 0 0 1 3 17.5v-10Z\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.5\"></path></svg></span>\n                                    ");
                        builder.OpenElement(216, "button");
                        builder.AddAttribute(217, "type", "button");
                        builder.AddAttribute(218, "class", "folder-label");
                        builder.AddAttribute(219, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnFolderToggle(node)));
                        builder.AddContent(220, node.Name);
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.AddMarkupContent(221, "<span class=\"folder-twist-spacer\"></span>\n                                    ");
                        builder.AddMarkupContent(222, "<span class=\"md-file-icon\" aria-hidden=\"true\">MD</span>\n                                    ");
                        builder.OpenElement(223, "button");
                        builder.AddAttribute(224, "type", "button");
                        builder.AddAttribute(225, "class", "folder-label");
                        builder.AddAttribute(226, "title", node.FullPath + " — double-click to open");
                        // Local files open through OnNavFileClickAsync with node.FullPath, the
                        // same handler the Recent list uses.
                        builder.AddAttribute(227, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, e => OnNavFileClickAsync(e, node.FullPath)));
                        builder.AddContent(228, node.Name);
                        builder.CloseElement();
                    }
                    // A repo badge is shown on any row, folder or file, whose RepoName has text.
                    if (!string.IsNullOrEmpty(node.RepoName))
                    {
                        builder.OpenElement(229, "span");
                        builder.AddAttribute(230, "class", "recent-repo");
                        builder.AddAttribute(231, "title", "Repository: " + node.RepoName);
                        builder.AddContent(232, node.RepoName);
                        builder.CloseElement();
                    }
                    // Only favorite roots get the remove button; nested folders and files cannot
                    // be removed from here.
                    if (node.IsFavoriteRoot)
                    {
                        builder.OpenElement(233, "button");
                        builder.AddAttribute(234, "type", "button");
                        builder.AddAttribute(235, "class", "folder-remove");
                        builder.AddAttribute(236, "title", "Remove folder");
                        builder.AddAttribute(237, "aria-label", "Remove " + node.Name);
                        builder.AddAttribute(238, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveFavoriteFolder(node.FullPath)));
                        // stopPropagation keeps the remove click from bubbling to the row and its
                        // ancestors.
                        builder.AddEventStopPropagationAttribute(239, "onclick", true);
                        builder.AddMarkupContent(240, "×");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    // The pattern Children is { Count: 0 } is false when Children is null. A
                    // folder whose children were never listed therefore shows no hint; only an
                    // expanded folder with an empty list does.
                    if (node.IsDirectory && node.IsExpanded && node.Children is { Count: 0 })
                    {
                        builder.OpenElement(241, "div");
                        builder.AddAttribute(242, "class", "folder-empty");
                        builder.AddAttribute(243, "style", "padding-left:" + (indent + 22) + "px");
                        builder.AddContent(244, "No markdown files");
                        builder.CloseElement();
                    }
                }
            }
            builder.CloseElement();
        }
        else
        {
            // Recent panel, the fallback branch: one button per entry in _recent, in list order.
            builder.OpenElement(245, "div");
            builder.AddAttribute(246, "class", "recent-list");
            // An empty recent list shows a fixed prompt instead of buttons.
            if (_recent.Count == 0)
            {
                builder.AddMarkupContent(247, "<div class=\"recent-empty\">No files yet.<br>Open a markdown file to begin.</div>");
            }
            else
            {
                foreach (var item in _recent)
                {
                    // This uses the same IsActiveNavPath check as the folder tree, so the open
                    // file is marked in both panels.
                    var isActive = IsActiveNavPath(item.FullPath);
                    builder.OpenElement(248, "button");
                    builder.AddAttribute(249, "type", "button");
                    builder.AddAttribute(250, "class", "recent-item " + (isActive ? "active" : ""));
                    builder.AddAttribute(251, "title", item.FullPath + " — double-click to open");
                    // The lambda captures item from this iteration. C# foreach gives each
                    // iteration a fresh variable, so each button opens its own path. The same
                    // holds for node, tab and menu items in the other loops.
                    builder.AddAttribute(252, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, e => OnNavFileClickAsync(e, item.FullPath)));
                    builder.OpenElement(253, "span");
                    builder.AddAttribute(254, "class", "recent-row");
                    builder.AddMarkupContent(255, "<span class=\"md-file-icon\" aria-hidden=\"true\">MD</span>\n                                    ");
                    builder.OpenElement(256, "span");
                    builder.AddAttribute(257, "class", "recent-name");
                    builder.AddContent(258, item.FileName);
                    builder.CloseElement();
                    if (!string.IsNullOrEmpty(item.RepoName))
                    {
                        builder.OpenElement(259, "span");
                        builder.AddAttribute(260, "class", "recent-repo");
                        builder.AddAttribute(261, "title", "Repository: " + item.RepoName);
                        builder.AddContent(262, item.RepoName);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(263, "\n                                ");
                    builder.OpenElement(264, "span");
                    builder.AddAttribute(265, "class", "recent-loc");
                    // LocationLabel is placed after the name row, as a separate line of text
                    // inside the same button.
                    builder.AddContent(266, item.LocationLabel);
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(267, "\n\n        ");

        builder.OpenElement(268, "div");
        builder.AddAttribute(269, "class", "nav-footer");
        // The user label appears only when signed in. Its tooltip carries the full DisplayName,
        // and ShortName supplies the visible text.
        if (Auth.IsSignedIn)
        {
            builder.OpenElement(270, "div");
            builder.AddAttribute(271, "class", "nav-user");
            builder.AddAttribute(272, "title", Auth.DisplayName);
            builder.AddContent(273, ShortName(Auth.DisplayName));
            builder.CloseElement();
        }
        builder.OpenElement(274, "div");
        builder.AddAttribute(275, "class", "nav-footer-actions");
        builder.OpenElement(276, "button");
        builder.AddAttribute(277, "type", "button");
        // When signed in, the button adds icon-btn-on and both title and aria-label read
        // "Account"; when signed out, they read "Login".
        builder.AddAttribute(278, "class", "icon-btn " + (Auth.IsSignedIn ? "icon-btn-on" : ""));
        builder.AddAttribute(279, "title", Auth.IsSignedIn ? "Account" : "Login");
        builder.AddAttribute(280, "aria-label", Auth.IsSignedIn ? "Account" : "Login");
        builder.AddAttribute(281, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleLogin));
        builder.AddAttribute(282, "disabled", _busy);
        builder.AddMarkupContent(283, "<svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><circle cx=\"12\" cy=\"8.5\" r=\"3.2\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.4\"></circle>\n                        <path d=\"M5.5 19c1.4-3.2 3.7-4.8 6.5-4.8s5.1 1.6 6.5 4.8\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.4\" stroke-linecap=\"round\"></path></svg>");
        builder.CloseElement();
        builder.AddMarkupContent(284, "\n                ");
        builder.OpenElement(285, "button");
        builder.AddAttribute(286, "type", "button");
        // Failure takes precedence over the ready highlight. If AppUpdateUi.IsFailed is true, the
        // button gets update-failed whatever IsReadyHighlight returns. If neither applies, the
        // class is just "icon-btn update-btn ".
        builder.AddAttribute(287, "class", "icon-btn update-btn " + (AppUpdateUi.IsFailed(AppUpdate.Status) ? "update-failed" : AppUpdateUi.IsReadyHighlight(AppUpdate.Status) ? "update-ready" : null));
        builder.AddAttribute(288, "title", UpdateActionTitle);
        builder.AddAttribute(289, "aria-label", UpdateActionTitle);
        // Unlike the other footer buttons, this one is disabled by UpdateActionBusy rather than
        // _busy, and its title and aria-label both come from UpdateActionTitle.
        builder.AddAttribute(290, "disabled", UpdateActionBusy);
        builder.AddAttribute(291, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnUpdateButtonAsync));
        builder.AddMarkupContent(292, "<svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path d=\"M12 4v10M8 8l4-4 4 4\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.5\" stroke-linecap=\"round\" stroke-linejoin=\"round\"></path>\n                        <path d=\"M5 16.5v1.2A2.3 2.3 0 0 0 7.3 20h9.4A2.3 2.3 0 0 0 19 17.7v-1.2\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.5\" stroke-linecap=\"round\"></path></svg>");
        builder.CloseElement();
        builder.AddMarkupContent(293, "\n                ");
        builder.OpenElement(294, "button");
        builder.AddAttribute(295, "type", "button");
        builder.AddAttribute(296, "class", "icon-btn theme-toggle");
        builder.AddAttribute(297, "title", Theme.IsDark ? "Switch to light mode" : "Switch to dark mode");
        builder.AddAttribute(298, "aria-label", Theme.IsDark ? "Switch to light mode" : "Switch to dark mode");
        builder.AddAttribute(299, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleTheme));
        // Each theme renders its own icon markup; only the icon and labels change, and the handler
        // is ToggleTheme in both cases.
        if (Theme.IsDark)
        {
            builder.AddMarkupContent(300, "<svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><circle cx=\"12\" cy=\"12\" r=\"4\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.4\"></circle>\n                            <path d=\"M12 2.5v2.2M12 19.3v2.2M2.5 12h2.2M19.3 12h2.2M5.05 5.05l1.56 1.56M17.39 17.39l1.56 1.56M5.05 18.95l1.56-1.56M17.39 6.61l1.56-1.56\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.4\" stroke-linecap=\"round\"></path></svg>");
        }
        else
        {
            builder.AddMarkupContent(301, "<svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path d=\"M16.5 3.5A8.5 8.5 0 1 0 20.5 16 7 7 0 0 1 16.5 3.5Z\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.4\" stroke-linejoin=\"round\"></path></svg>");
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The splitter exists only while the sidebar is expanded. It has no Blazor event handlers
        // here; only its reference is captured into _navSplitterRef.
        if (!_navCollapsed)
        {
            builder.OpenElement(302, "div");
            builder.AddAttribute(303, "class", "nav-splitter");
            builder.AddAttribute(304, "title", "Drag to resize");
            builder.AddAttribute(305, "role", "separator");
            builder.AddAttribute(306, "aria-orientation", "vertical");
            // Casting to int drops any fraction, so a width of 240.8 is reported as 240. The 160
            // and 520 bounds are fixed literals in this markup.
            builder.AddAttribute(307, "aria-valuenow", (int)_navWidth);
            builder.AddAttribute(308, "aria-valuemin", 160);
            builder.AddAttribute(309, "aria-valuemax", 520);
            builder.AddElementReferenceCapture(310, value => _navSplitterRef = value);
            builder.CloseElement();
        }

        // ===================== Stage =====================
        builder.OpenElement(311, "main");
        builder.AddAttribute(312, "class", "stage");
        builder.OpenElement(313, "div");
        builder.AddAttribute(314, "class", "tab-bar");
        builder.AddAttribute(315, "role", "tablist");
        builder.AddAttribute(316, "aria-label", "Open files");
        // _tabBarRef captures the strip. Each tab also carries data-tab-id, so a tab element can
        // be matched to its Doc tab by id.
        builder.AddElementReferenceCapture(317, value => _tabBarRef = value);
        foreach (var tab in Doc.Tabs)
        {
            // A tab is active when its Id equals Doc.ActiveId. Dirty tabs also get tab-dirty, so
            // the two classes can combine on one tab.
            var isActive = tab.Id == Doc.ActiveId;
            builder.OpenElement(318, "div");
            builder.AddAttribute(319, "class", "tab " + (isActive ? "tab-active" : "") + " " + (tab.IsDirty ? "tab-dirty" : ""));
            builder.AddAttribute(320, "data-tab-id", tab.Id);
            builder.AddAttribute(321, "role", "tab");
            builder.AddAttribute(322, "aria-selected", isActive);
            builder.AddAttribute(323, "title", tab.Tooltip);
            builder.OpenElement(324, "button");
            builder.AddAttribute(325, "type", "button");
            builder.AddAttribute(326, "class", "tab-label");
            builder.AddAttribute(327, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ActivateTab(tab.Id)));
            // tab.Remote is read only inside this branch, where IsRemote is true. The badge
            // tooltip names the branch that saves commit to.
            if (tab.IsRemote)
            {
                builder.OpenElement(328, "span");
                builder.AddAttribute(329, "class", "tab-remote");
                builder.AddAttribute(330, "title", "ELVITIA Git: saving commits to " + tab.Remote.Branch);
                builder.AddAttribute(331, "aria-label", "ELVITIA Git file");
                builder.AddContent(332, "git");
                builder.CloseElement();
            }
            builder.OpenElement(333, "span");
            builder.AddAttribute(334, "class", "tab-title");
            builder.AddContent(335, tab.Title);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(336, "\n                    ");
            builder.OpenElement(337, "button");
            builder.AddAttribute(338, "type", "button");
            builder.AddAttribute(339, "class", "tab-close");
            builder.AddAttribute(340, "title", "Close");
            builder.AddAttribute(341, "aria-label", "Close " + tab.Title);
            // Close passes the tab's Id to RequestCloseTab. stopPropagation keeps the click from
            // bubbling to the tab and its ancestors.
            builder.AddAttribute(342, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RequestCloseTab(tab.Id)));
            builder.AddEventStopPropagationAttribute(343, "onclick", true);
            builder.AddMarkupContent(344, "×");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(345, "\n\n        ");

        // ===================== Global toolbar =====================
        builder.OpenElement(346, "div");
        // The bar gets floating-bar-menu-open while _toolbarMenu is anything but None. This is the
        // same condition that renders the dropdown near the end of the method.
        builder.AddAttribute(347, "class", "floating-bar " + (_toolbarMenu != ToolbarMenuKind.None ? "floating-bar-menu-open" : null));
        // The Back chip is rendered only while Doc.CanGoBack is true, and even then it is disabled
        // while _busy.
        if (Doc.CanGoBack)
        {
            builder.OpenElement(348, "button");
            builder.AddAttribute(349, "type", "button");
            builder.AddAttribute(350, "class", "chip bar-back");
            builder.AddAttribute(351, "title", "Back (Zaltaria+[)");
            builder.AddAttribute(352, "aria-label", "Back (Zaltaria+[)");
            builder.AddAttribute(353, "disabled", _busy);
            builder.AddAttribute(354, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBackAsync));
            builder.AddMarkupContent(355, "<svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path d=\"M15 6 9 12l6 6\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.6\" stroke-linecap=\"round\" stroke-linejoin=\"round\"></path></svg>");
            builder.CloseElement();
        }
        builder.OpenElement(356, "div");
        builder.AddAttribute(357, "class", "seg");
        builder.OpenElement(358, "button");
        builder.AddAttribute(359, "type", "button");
        // Raw and Formatted form a two-state toggle driven by Doc.IsFormattedView. Each button
        // calls SetViewAsync with the view it represents, so clicking the current view passes the
        // current value again.
        builder.AddAttribute(360, "class", !Doc.IsFormattedView ? "seg-on" : null);
        builder.AddAttribute(361, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetViewAsync(false)));
        builder.AddContent(362, "Raw");
        builder.CloseElement();
        builder.AddMarkupContent(363, "\n                ");
        builder.OpenElement(364, "button");
        builder.AddAttribute(365, "type", "button");
        builder.AddAttribute(366, "class", Doc.IsFormattedView ? "seg-on" : null);
        builder.AddAttribute(367, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetViewAsync(true)));
        builder.AddContent(368, "Formatted");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(369, "\n            ");
        builder.OpenElement(370, "div");
        builder.AddAttribute(371, "class", "bar-tools");
        builder.OpenElement(372, "button");
        builder.AddAttribute(373, "type", "button");
        builder.AddAttribute(374, "class", "chip chip-font chip-bold");
        builder.AddAttribute(375, "title", "Bold");
        builder.AddAttribute(376, "aria-label", "Bold");
        // preventDefault on mousedown stops the chip from taking focus, so the editor keeps its
        // caret and selection. Every formatting and dropdown chip does this; the Del chip does
        // not.
        builder.AddEventPreventDefaultAttribute(377, "onmousedown", true);
        // InsertFontAsync receives a style keyword: "bold", "underline", "strike" or "italic" from
        // the four font chips.
        builder.AddAttribute(378, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => InsertFontAsync("bold")));
        builder.AddContent(379, "B");
        builder.CloseElement();
        builder.AddMarkupContent(380, "\n                ");
        builder.OpenElement(381, "button");
        builder.AddAttribute(382, "type", "button");
        builder.AddAttribute(383, "class", "chip chip-font chip-underline");
        builder.AddAttribute(384, "title", "Underline");
        builder.AddAttribute(385, "aria-label", "Underline");
        builder.AddEventPreventDefaultAttribute(386, "onmousedown", true);
        builder.AddAttribute(387, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => InsertFontAsync("underline")));
        builder.AddContent(388, "U");
        builder.CloseElement();
        builder.AddMarkupContent(389, "\n                ");
        builder.OpenElement(390, "button");
        builder.AddAttribute(391, "type", "button");
        builder.AddAttribute(392, "class", "chip chip-font chip-strike");
        builder.AddAttribute(393, "title", "Strikethrough");
        builder.AddAttribute(394, "aria-label", "Strikethrough");
        builder.AddEventPreventDefaultAttribute(395, "onmousedown", true);
        builder.AddAttribute(396, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => InsertFontAsync("strike")));
        builder.AddContent(397, "S");
        builder.CloseElement();
        builder.AddMarkupContent(398, "\n                ");
        builder.OpenElement(399, "button");
        builder.AddAttribute(400, "type", "button");
        builder.AddAttribute(401, "class", "chip chip-font chip-italic");
        builder.AddAttribute(402, "title", "Italic");
        builder.AddAttribute(403, "aria-label", "Italic");
        builder.AddEventPreventDefaultAttribute(404, "onmousedown", true);
        builder.AddAttribute(405, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => InsertFontAsync("italic")));
        builder.AddContent(406, "I");
        builder.CloseElement();
        builder.AddMarkupContent(407, "\n                ");
        builder.OpenElement(408, "button");
        builder.AddAttribute(409, "type", "button");
        // Each dropdown chip gets chip-open and aria-expanded when _toolbarMenu equals its kind.
        // Clicking it calls ToggleToolbarMenuAsync with that kind, and the chip's reference goes
        // into its own field (_formatChipRef, _listsChipRef or _insertChipRef).
        builder.AddAttribute(410, "class", "chip chip-drop " + (_toolbarMenu == ToolbarMenuKind.Format ? "chip-open" : null));
        builder.AddAttribute(411, "title", "Text format");
        builder.AddAttribute(412, "aria-label", "Text format");
        builder.AddAttribute(413, "aria-haspopup", "menu");
        builder.AddAttribute(414, "aria-expanded", _toolbarMenu == ToolbarMenuKind.Format);
        builder.AddEventPreventDefaultAttribute(415, "onmousedown", true);
        builder.AddAttribute(416, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleToolbarMenuAsync(ToolbarMenuKind.Format)));
        builder.AddElementReferenceCapture(417, value => _formatChipRef = value);
        builder.AddMarkupContent(418, "<svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path d=\"M5 6h8M9 6v12M14 11h6M14 16h5\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.6\" stroke-linecap=\"round\"></path></svg>\n                    ");
        builder.AddMarkupContent(419, "<span class=\"chip-caret\" aria-hidden=\"true\">▾</span>");
        builder.CloseElement();
        builder.AddMarkupContent(420, "\n                ");
        builder.OpenElement(421, "button");
        builder.AddAttribute(422, "type", "button");
        builder.AddAttribute(423, "class", "chip chip-drop " + (_toolbarMenu == ToolbarMenuKind.Lists ? "chip-open" : null));
        builder.AddAttribute(424, "title", "Lists");
        builder.AddAttribute(425, "aria-label", "Lists");
        builder.AddAttribute(426, "aria-haspopup", "menu");
        builder.AddAttribute(427, "aria-expanded", _toolbarMenu == ToolbarMenuKind.Lists);
        builder.AddEventPreventDefaultAttribute(428, "onmousedown", true);
        builder.AddAttribute(429, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleToolbarMenuAsync(ToolbarMenuKind.Lists)));
        builder.AddElementReferenceCapture(430, value => _listsChipRef = value);
        builder.AddMarkupContent(431, "<svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path d=\"M9 7h11M9 12h11M9 17h11M5 7.2v.2M5 12.2v.2M5 17.2v.2\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.6\" stroke-linecap=\"round\"></path></svg>\n                    ");
        builder.AddMarkupContent(432, "<span class=\"chip-caret\" aria-hidden=\"true\">▾</span>");
        builder.CloseElement();
        builder.AddMarkupContent(433, "\n                ");
        builder.OpenElement(434, "button");
        builder.AddAttribute(435, "type", "button");
        builder.AddAttribute(436, "class", "chip chip-drop " + (_toolbarMenu == ToolbarMenuKind.Insert ? "chip-open" : null));
        builder.AddAttribute(437, "title", "Insert");
        builder.AddAttribute(438, "aria-label", "Insert");
        builder.AddAttribute(439, "aria-haspopup", "menu");
        builder.AddAttribute(440, "aria-expanded", _toolbarMenu == ToolbarMenuKind.Insert);
        builder.AddEventPreventDefaultAttribute(441, "onmousedown", true);
        builder.AddAttribute(442, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleToolbarMenuAsync(ToolbarMenuKind.Insert)));
        builder.AddElementReferenceCapture(443, value => _insertChipRef = value);
        builder.AddMarkupContent(444, "<svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path d=\"M12 6v12M6 12h12\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.6\" stroke-linecap=\"round\"></path></svg>\n                    ");
        builder.AddMarkupContent(445, "<span class=\"chip-caret\" aria-hidden=\"true\">▾</span>");
        builder.CloseElement();
        builder.AddMarkupContent(446, "\n                ");
        builder.OpenElement(447, "button");
        builder.AddAttribute(448, "type", "button");
        builder.AddAttribute(449, "class", "chip chip-danger");
        builder.AddAttribute(450, "title", "Delete file");
        // Del is disabled while busy, or when Doc.FilePath is null, empty or whitespace, that is,
        // when the active document has no file path.
        builder.AddAttribute(451, "disabled", _busy || string.IsNullOrWhiteSpace(Doc.FilePath));
        builder.AddAttribute(452, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RequestDeleteActiveFile));
        builder.AddContent(453, "Del");
        builder.CloseElement();
        builder.CloseElement();
        // The repo badge is shown only when ActiveRepoName has text.
        if (!string.IsNullOrEmpty(ActiveRepoName))
        {
            builder.OpenElement(454, "span");
            builder.AddAttribute(455, "class", "bar-repo recent-repo");
            builder.AddAttribute(456, "title", "Repository: " + ActiveRepoName);
            builder.AddContent(457, ActiveRepoName);
            builder.CloseElement();
        }
        builder.CloseElement();

        // The banner shows _error. Dismiss sets it to null inside an EventCallback, and the
        // re-render that follows removes the banner.
        if (!string.IsNullOrEmpty(_error))
        {
            builder.OpenElement(458, "div");
            builder.AddAttribute(459, "class", "banner-error");
            builder.AddContent(460, _error);
            builder.AddContent(461, " ");
            builder.OpenElement(462, "button");
            builder.AddAttribute(463, "type", "button");
            builder.AddAttribute(464, "class", "linkish");
            builder.AddAttribute(465, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _error = null));
            builder.AddContent(466, "dismiss");
            builder.CloseElement();
            builder.CloseElement();
        }

        // ===================== Editor =====================
        builder.OpenElement(467, "div");
        builder.AddAttribute(468, "class", "editor-host");
        // Exactly one editor component is mounted: FormattedPreview when Doc.IsFormattedView is
        // true, otherwise RawEditor.
        if (Doc.IsFormattedView)
        {
            builder.OpenComponent<FormattedPreview>(469);
            // The preview receives _previewHtml together with _previewGeneration, plus _dotNetRef
            // passed as the DotNetRef parameter.
            builder.AddComponentParameter(470, "Html", _previewHtml);
            builder.AddComponentParameter(471, "Generation", _previewGeneration);
            builder.AddComponentParameter(472, "DotNetRef", _dotNetRef);
            // SetKey(Doc.ActiveId) makes Blazor treat a tab switch as a different component
            // instance. The old preview is disposed and a new one created, instead of the old one
            // being reused with new parameters.
            builder.SetKey(Doc.ActiveId);
            // The captured reference is cast to FormattedPreview and stored in _formattedPreview;
            // like element references, it is assigned after rendering.
            builder.AddComponentReferenceCapture(473, value => _formattedPreview = (FormattedPreview)value);
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<RawEditor>(474);
            // RawEditor gets _draft as Value and reports edits through the ValueChanged callback
            // bound to OnRawValueChanged.
            builder.AddComponentParameter(475, "Value", _draft);
            builder.AddComponentParameter(476, "ValueChanged", EventCallback.Factory.Create<string>(this, OnRawValueChanged));
            // Keying the raw editor by Doc.ActiveId likewise rebuilds it per tab, so component
            // state inside the editor does not carry over from one tab to another.
            builder.SetKey(Doc.ActiveId);
            builder.AddComponentReferenceCapture(477, value => _rawEditor = (RawEditor)value);
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.AddMarkupContent(478, "\n\n        ");

        // ===================== Details tray =====================
        builder.OpenElement(479, "div");
        // details-open opens and closes the tray through a class only. The body stays rendered
        // when the tray is closed, so closing it does not discard the link map.
        builder.AddAttribute(480, "class", "details-panel " + (_detailsOpen ? "details-open" : null));
        builder.OpenElement(481, "button");
        builder.AddAttribute(482, "type", "button");
        builder.AddAttribute(483, "class", "details-handle");
        builder.AddAttribute(484, "title", _detailsOpen ? "Hide file details" : "Show file details");
        builder.AddAttribute(485, "aria-expanded", _detailsOpen);
        builder.AddAttribute(486, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleDetailsPanel));
        builder.AddMarkupContent(487, "<span class=\"details-handle-label\">File Details</span>\n                ");
        builder.OpenElement(488, "span");
        builder.AddAttribute(489, "class", "details-handle-chevron");
        builder.AddAttribute(490, "aria-hidden", "true");
        // The chevron points down when the tray is open and up when it is closed.
        builder.AddContent(491, _detailsOpen ? "▾" : "▴");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(492, "\n            ");
        builder.OpenElement(493, "div");
        builder.AddAttribute(494, "class", "details-body");
        // The tab row holds a single static Map tab with no handler.
        builder.AddMarkupContent(495, "<div class=\"details-tabs\" role=\"tablist\" aria-label=\"File details\"><button type=\"button\" class=\"details-tab details-tab-on\" role=\"tab\" aria-selected=\"true\">Map</button></div>\n                ");
        builder.OpenElement(496, "div");
        builder.AddAttribute(497, "class", "details-tab-panel link-map-panel");
        builder.AddAttribute(498, "role", "tabpanel");
        // Three states: _linkMapLoading takes precedence even when an older _linkMap is present; a
        // null _linkMap means nothing has been mapped yet; otherwise the map renders.
        if (_linkMapLoading)
        {
            builder.AddMarkupContent(499, "<div class=\"link-map-loading\" aria-busy=\"true\" aria-live=\"polite\"><span class=\"link-map-spinner\" aria-hidden=\"true\"></span>\n                            <span>Building link map…</span></div>");
        }
        else if (_linkMap is null)
        {
            builder.AddMarkupContent(500, "<div class=\"link-map-empty muted\">Open or save a document to map its links.</div>");
        }
        else
        {
            builder.OpenElement(501, "div");
            builder.AddAttribute(502, "class", "link-map-legend");
            builder.AddMarkupContent(503, "<span class=\"lm-leg lm-valid\">Valid</span>\n                            ");
            builder.AddMarkupContent(504, "<span class=\"lm-leg lm-broken\">Broken</span>\n                            ");
            builder.AddMarkupContent(505, "<span class=\"lm-leg lm-external\">External</span>\n                            ");
            builder.OpenElement(506, "span");
            builder.AddAttribute(507, "class", "muted link-map-counts");
            // The counts come from the inbound and outbound lists; 2 inbound and 5 outbound links
            // render as "2 in · 5 out".
            builder.AddContent(508, _linkMap.Inbound.Count);
            builder.AddMarkupContent(509, " in · ");
            builder.AddContent(510, _linkMap.Outbound.Count);
            builder.AddMarkupContent(511, " out\n                            ");
            builder.CloseElement();
            builder.AddMarkupContent(512, "\n                            ");
            // The zoom buttons are static markup with data-lm-zoom values out, reset and in, and
            // have no Blazor handlers. The viewport reference is captured just below.
            builder.AddMarkupContent(513, "<span class=\"link-map-zoom-tools\" title=\"Scroll to zoom · drag empty space to pan\"><button type=\"button\" class=\"chip link-map-zoom-btn\" data-lm-zoom=\"out\" title=\"Zoom out\">−</button>\n                                <button type=\"button\" class=\"chip link-map-zoom-btn\" data-lm-zoom=\"reset\" title=\"Reset view\">⌂</button>\n                                <button type=\"button\" class=\"chip link-map-zoom-btn\" data-lm-zoom=\"in\" title=\"Zoom in\">+</button></span>");
            builder.CloseElement();
            builder.AddMarkupContent(514, "\n                        ");
            builder.OpenElement(515, "div");
            builder.AddAttribute(516, "class", "link-map-viewport");
            builder.AddElementReferenceCapture(517, value => _linkMapViewportRef = value);
            builder.OpenElement(518, "div");
            builder.AddAttribute(519, "class", "link-map-surface");
            // RenderLinkMapSvg builds the drawing from _linkMap, and the result is inserted as the
            // content of the surface inside the viewport.
            builder.AddContent(520, RenderLinkMapSvg(_linkMap));
            builder.CloseElement();
            builder.CloseElement();
            // With both lists empty, the note is added after the map, not in place of it.
            if (_linkMap.Inbound.Count == 0 && _linkMap.Outbound.Count == 0)
            {
                builder.AddMarkupContent(521, "<div class=\"link-map-empty muted\">No links found in or to this file (inbound scan uses favorite folders and the file’s directory).</div>");
            }
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        // Closes the shell. The dialogs and menus after this point are siblings of the shell
        // inside app-root, so they follow it in document order.
        builder.CloseElement();

        // ===================== Unsaved changes dialog =====================
        if (_showCloseUnsaved)
        {
            // Unsaved-changes dialog, shown while _showCloseUnsaved is set. Its backdrop has no
            // click handler, so clicking outside does nothing and one of the three buttons must be
            // used.
            builder.OpenElement(522, "div");
            builder.AddAttribute(523, "class", "modal-backdrop");
            builder.OpenElement(524, "div");
            builder.AddAttribute(525, "class", "modal");
            // stopPropagation on the modal keeps clicks inside it from bubbling to its backdrop
            // parent. It matters for the sign-in dialog, whose backdrop closes on click, and is
            // repeated on each modal.
            builder.AddEventStopPropagationAttribute(526, "onclick", true);
            builder.AddAttribute(527, "role", "dialog");
            builder.AddAttribute(528, "aria-modal", "true");
            builder.AddAttribute(529, "aria-labelledby", "close-unsaved-title");
            builder.AddMarkupContent(530, "<div class=\"modal-head\"><strong id=\"close-unsaved-title\">Unsaved changes</strong></div>\n            ");
            builder.OpenElement(531, "p");
            builder.AddAttribute(532, "class", "muted");
            // UnsavedDetail and UnsavedQuestion supply the two parts of the message, separated by
            // whitespace.
            builder.AddContent(533, UnsavedDetail);
            builder.AddMarkupContent(534, "\n                ");
            builder.AddContent(535, UnsavedQuestion);
            builder.CloseElement();
            builder.AddMarkupContent(536, "\n            ");
            builder.OpenElement(537, "div");
            builder.AddAttribute(538, "class", "unsaved-btns");
            builder.OpenElement(539, "button");
            builder.AddAttribute(540, "type", "button");
            builder.AddAttribute(541, "class", "primary-btn");
            builder.AddAttribute(542, "disabled", _busy);
            // All three buttons are disabled while _busy, so none can be pressed while an
            // operation is under way.
            builder.AddAttribute(543, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseSaveAsync));
            builder.AddContent(544, "Save");
            builder.CloseElement();
            builder.AddMarkupContent(545, "\n                ");
            builder.OpenElement(546, "button");
            builder.AddAttribute(547, "type", "button");
            builder.AddAttribute(548, "class", "ghost-btn");
            builder.AddAttribute(549, "disabled", _busy);
            builder.AddAttribute(550, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDiscardAsync));
            builder.AddContent(551, "Don't save");
            builder.CloseElement();
            builder.AddMarkupContent(552, "\n                ");
            builder.OpenElement(553, "button");
            builder.AddAttribute(554, "type", "button");
            builder.AddAttribute(555, "class", "ghost-btn");
            builder.AddAttribute(556, "disabled", _busy);
            builder.AddAttribute(557, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseCancel));
            builder.AddContent(558, "Cancel");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // ===================== Remote conflict dialog =====================
        if (_gitConflict is not null)
        {
            // Remote-conflict dialog, shown whenever _gitConflict is not null. The message comes
            // from _gitConflict, followed by fixed text stating that nothing was committed.
            builder.OpenElement(559, "div");
            builder.AddAttribute(560, "class", "modal-backdrop");
            builder.OpenElement(561, "div");
            builder.AddAttribute(562, "class", "modal");
            builder.AddEventStopPropagationAttribute(563, "onclick", true);
            builder.AddAttribute(564, "role", "dialog");
            builder.AddAttribute(565, "aria-modal", "true");
            builder.AddAttribute(566, "aria-labelledby", "git-conflict-title");
            builder.AddMarkupContent(567, "<div class=\"modal-head\"><strong id=\"git-conflict-title\">Remote file changed</strong></div>\n            ");
            builder.OpenElement(568, "p");
            builder.AddAttribute(569, "class", "muted");
            builder.AddContent(570, _gitConflict.Message);
            builder.AddMarkupContent(571, "\n                Nothing was committed. Your edits are still in the tab.\n            ");
            builder.CloseElement();
            builder.AddMarkupContent(572, "\n            ");
            builder.OpenElement(573, "div");
            builder.AddAttribute(574, "class", "unsaved-btns");
            builder.OpenElement(575, "button");
            builder.AddAttribute(576, "type", "button");
            builder.AddAttribute(577, "class", "primary-btn");
            builder.AddAttribute(578, "disabled", _busy);
            // The three choices are GitConflictOverwriteAsync, GitConflictReloadAsync and
            // GitConflictCancel, all disabled while _busy.
            builder.AddAttribute(579, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GitConflictOverwriteAsync));
            builder.AddContent(580, "Overwrite remote");
            builder.CloseElement();
            builder.AddMarkupContent(581, "\n                ");
            builder.OpenElement(582, "button");
            builder.AddAttribute(583, "type", "button");
            builder.AddAttribute(584, "class", "ghost-btn");
            builder.AddAttribute(585, "disabled", _busy);
            builder.AddAttribute(586, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GitConflictReloadAsync));
            builder.AddContent(587, "Discard mine, load latest");
            builder.CloseElement();
            builder.AddMarkupContent(588, "\n                ");
            builder.OpenElement(589, "button");
            builder.AddAttribute(590, "type", "button");
            builder.AddAttribute(591, "class", "ghost-btn");
            builder.AddAttribute(592, "disabled", _busy);
            builder.AddAttribute(593, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GitConflictCancel));
            builder.AddContent(594, "Keep editing");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // ===================== Global toolbar dropdown =====================
        if (_toolbarMenu != ToolbarMenuKind.None)
        {
            // Toolbar dropdown: first a backdrop whose mousedown closes the menu through
            // CloseToolbarMenu, then the menu itself, placed at _toolbarMenuLeft and
            // _toolbarMenuTop.
            builder.OpenElement(595, "div");
            builder.AddAttribute(596, "class", "ctx-backdrop");
            builder.AddAttribute(597, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, CloseToolbarMenu));
            builder.CloseElement();
            builder.AddMarkupContent(598, "\n    ");
            builder.OpenElement(599, "div");
            builder.AddAttribute(600, "class", "spell-menu ctx-menu bar-drop-menu");
            builder.AddAttribute(601, "role", "menu");
            // Invariant culture keeps the decimal point a dot. A value of 132.5 becomes "132.5px",
            // whereas a culture with comma decimals would produce "132,5px", which CSS rejects.
            builder.AddAttribute(602, "style", $"left:{_toolbarMenuLeft.ToString(CultureInfo.InvariantCulture)}px;top:{_toolbarMenuTop.ToString(CultureInfo.InvariantCulture)}px");
            // preventDefault on mousedown keeps focus in the editor while an item is pressed.
            // stopPropagation of mousedown and click keeps both events from bubbling to the menu's
            // ancestors.
            builder.AddEventPreventDefaultAttribute(603, "onmousedown", true);
            builder.AddEventStopPropagationAttribute(604, "onmousedown", true);
            builder.AddEventStopPropagationAttribute(605, "onclick", true);
            builder.AddElementReferenceCapture(606, value => _toolbarMenuRef = value);
            // Items come from ToolbarMenuItems. Separators render as divider divs; other items
            // render as menu buttons that send their Id to OnToolbarCommandAsync.
            foreach (var item in ToolbarMenuItems)
            {
                if (item.IsSeparator)
                {
                    builder.AddMarkupContent(607, "<div class=\"spell-menu-sep\" role=\"separator\"></div>");
                }
                else
                {
                    builder.OpenElement(608, "button");
                    builder.AddAttribute(609, "type", "button");
                    builder.AddAttribute(610, "class", "spell-menu-item");
                    builder.AddAttribute(611, "role", "menuitem");
                    builder.AddAttribute(612, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnToolbarCommandAsync(item.Id)));
                    builder.AddContent(613, item.Label);
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
        }

        // ===================== Folder context menu =====================
        if (_showFolderMenu)
        {
            // Folder context menu: the same backdrop-and-menu pattern as the toolbar dropdown,
            // closed by CloseFolderMenu on a mousedown outside. Unlike the toolbar menu, it does
            // not prevent the default mousedown.
            builder.OpenElement(614, "div");
            builder.AddAttribute(615, "class", "ctx-backdrop");
            builder.AddAttribute(616, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, CloseFolderMenu));
            builder.CloseElement();
            builder.AddMarkupContent(617, "\n    ");
            builder.OpenElement(618, "div");
            builder.AddAttribute(619, "class", "spell-menu ctx-menu");
            builder.AddAttribute(620, "role", "menu");
            // The position uses invariant formatting for the same reason as the toolbar menu.
            builder.AddAttribute(621, "style", $"left:{_folderMenuLeft.ToString(CultureInfo.InvariantCulture)}px;top:{_folderMenuTop.ToString(CultureInfo.InvariantCulture)}px");
            builder.AddEventStopPropagationAttribute(622, "onmousedown", true);
            builder.AddEventStopPropagationAttribute(623, "onclick", true);
            builder.AddElementReferenceCapture(624, value => _folderMenuRef = value);
            // Duplicate is offered only for files. Rename, Delete, Copy Folder Path and Open
            // Folder appear for files and directories alike.
            if (!_folderMenuIsDirectory)
            {
                builder.OpenElement(625, "button");
                builder.AddAttribute(626, "type", "button");
                builder.AddAttribute(627, "class", "spell-menu-item");
                builder.AddAttribute(628, "role", "menuitem");
                builder.AddAttribute(629, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, FolderMenuDuplicate));
                builder.AddContent(630, "Duplicate");
                builder.CloseElement();
            }
            builder.OpenElement(631, "button");
            builder.AddAttribute(632, "type", "button");
            builder.AddAttribute(633, "class", "spell-menu-item");
            builder.AddAttribute(634, "role", "menuitem");
            builder.AddAttribute(635, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, FolderMenuStartRename));
            builder.AddContent(636, "Rename");
            builder.CloseElement();
            builder.AddMarkupContent(637, "\n        ");
            builder.OpenElement(638, "button");
            builder.AddAttribute(639, "type", "button");
            builder.AddAttribute(640, "class", "spell-menu-item");
            builder.AddAttribute(641, "role", "menuitem");
            builder.AddAttribute(642, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, FolderMenuRequestDelete));
            builder.AddContent(643, "Delete");
            builder.CloseElement();
            builder.AddMarkupContent(644, "\n        <div class=\"spell-menu-sep\" role=\"separator\"></div>\n        ");
            builder.OpenElement(645, "button");
            builder.AddAttribute(646, "type", "button");
            builder.AddAttribute(647, "class", "spell-menu-item");
            builder.AddAttribute(648, "role", "menuitem");
            builder.AddAttribute(649, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, FolderMenuCopyPathAsync));
            builder.AddContent(650, "Copy Folder Path");
            builder.CloseElement();
            builder.AddMarkupContent(651, "\n        ");
            builder.OpenElement(652, "button");
            builder.AddAttribute(653, "type", "button");
            builder.AddAttribute(654, "class", "spell-menu-item");
            builder.AddAttribute(655, "role", "menuitem");
            builder.AddAttribute(656, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, FolderMenuOpenFolder));
            builder.AddContent(657, "Open Folder");
            builder.CloseElement();
            builder.CloseElement();
        }

        // ===================== Rename dialog =====================
        if (_showRename)
        {
            // Rename dialog, shown while _showRename is set. Its heading switches on
            // _renameIsDirectory.
            builder.OpenElement(658, "div");
            builder.AddAttribute(659, "class", "modal-backdrop");
            builder.OpenElement(660, "div");
            builder.AddAttribute(661, "class", "modal");
            builder.AddEventStopPropagationAttribute(662, "onclick", true);
            builder.AddAttribute(663, "role", "dialog");
            builder.AddAttribute(664, "aria-modal", "true");
            builder.AddAttribute(665, "aria-labelledby", "rename-item-title");
            builder.OpenElement(666, "div");
            builder.AddAttribute(667, "class", "modal-head");
            builder.OpenElement(668, "strong");
            builder.AddAttribute(669, "id", "rename-item-title");
            builder.AddContent(670, _renameIsDirectory ? "Rename folder" : "Rename file");
            builder.CloseElement();
            builder.AddMarkupContent(671, "\n                ");
            builder.OpenElement(672, "button");
            builder.AddAttribute(673, "type", "button");
            builder.AddAttribute(674, "class", "icon-btn");
            builder.AddAttribute(675, "title", "Close");
            builder.AddAttribute(676, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelRename));
            builder.AddMarkupContent(677, "×");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(678, "\n            ");
            builder.OpenElement(679, "label");
            builder.AddAttribute(680, "class", "field");
            builder.AddMarkupContent(681, "<span>Name</span>\n                ");
            builder.OpenElement(682, "input");
            builder.AddAttribute(683, "value", BindConverter.FormatValue(_renameName));
            // The oninput binding updates _renameName on every keystroke.
            // SetUpdatesAttributeName("value") tells Blazor that this event writes the input's
            // value, so a re-render does not overwrite what the user is typing.
            builder.AddAttribute(684, "oninput", EventCallback.Factory.CreateBinder(this, value => _renameName = value, _renameName));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            // _renameError is shown between the field and the buttons, and only when it has text.
            if (!string.IsNullOrEmpty(_renameError))
            {
                builder.OpenElement(685, "div");
                builder.AddAttribute(686, "class", "banner-error");
                builder.AddContent(687, _renameError);
                builder.CloseElement();
            }
            builder.OpenElement(688, "div");
            builder.AddAttribute(689, "class", "row-btns");
            builder.OpenElement(690, "button");
            builder.AddAttribute(691, "type", "button");
            builder.AddAttribute(692, "class", "primary-btn");
            builder.AddAttribute(693, "disabled", _busy);
            // Rename and Cancel are disabled while _busy.
            builder.AddAttribute(694, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmRename));
            builder.AddContent(695, "Rename");
            builder.CloseElement();
            builder.AddMarkupContent(696, "\n                ");
            builder.OpenElement(697, "button");
            builder.AddAttribute(698, "type", "button");
            builder.AddAttribute(699, "class", "ghost-btn");
            builder.AddAttribute(700, "disabled", _busy);
            builder.AddAttribute(701, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelRename));
            builder.AddContent(702, "Cancel");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // ===================== Sign-in dialog =====================
        if (_showLogin)
        {
            // Sign-in dialog, shown while _showLogin is set. This is the one modal whose backdrop
            // closes on click (CloseLogin), which is why the modal below stops click propagation.
            builder.OpenElement(703, "div");
            builder.AddAttribute(704, "class", "modal-backdrop");
            builder.AddAttribute(705, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseLogin));
            builder.OpenElement(706, "div");
            builder.AddAttribute(707, "class", "modal");
            builder.AddEventStopPropagationAttribute(708, "onclick", true);
            builder.OpenElement(709, "div");
            builder.AddAttribute(710, "class", "modal-head");
            builder.AddMarkupContent(711, "<strong>Elvitia sign-in</strong>\n                ");
            builder.OpenElement(712, "button");
            builder.AddAttribute(713, "type", "button");
            builder.AddAttribute(714, "class", "icon-btn");
            builder.AddAttribute(715, "title", "Close");
            builder.AddAttribute(716, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseLogin));
            builder.AddMarkupContent(717, "×");
            builder.CloseElement();
            builder.CloseElement();
            // Three states: when signed in, the dialog shows the account and Sign out. Otherwise
            // _codeSent chooses between entering an email or phone and entering the code.
            if (Auth.IsSignedIn)
            {
                builder.OpenElement(718, "p");
                builder.AddAttribute(719, "class", "muted");
                builder.AddContent(720, "Signed in as ");
                builder.OpenElement(721, "strong");
                // A null DisplayName falls back to the word "user".
                builder.AddContent(722, Auth.DisplayName ?? "user");
                builder.CloseElement();
                builder.AddContent(723, ".");
                builder.CloseElement();
                builder.AddMarkupContent(724, "\n                ");
                builder.OpenElement(725, "button");
                builder.AddAttribute(726, "type", "button");
                builder.AddAttribute(727, "class", "primary-btn");
                builder.AddAttribute(728, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SignOutAsync));
                builder.AddContent(729, "Sign out");
                builder.CloseElement();
            }
            else if (!_codeSent)
            {
                builder.AddMarkupContent(730, "<p class=\"muted\">Email or phone — ORC sends a one-time code.</p>\n                ");
                builder.OpenElement(731, "label");
                builder.AddAttribute(732, "class", "field");
                builder.AddMarkupContent(733, "<span>Email / phone</span>\n                    ");
                builder.OpenElement(734, "input");
                builder.AddAttribute(735, "autocomplete", "username");
                builder.AddAttribute(736, "value", BindConverter.FormatValue(_loginId));
                // The id and code fields bind on change rather than on input, so _loginId and
                // _loginCode update when the field commits its value, not on every keystroke.
                builder.AddAttribute(737, "onchange", EventCallback.Factory.CreateBinder(this, value => _loginId = value, _loginId));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                if (!string.IsNullOrEmpty(_loginError))
                {
                    builder.OpenElement(738, "div");
                    builder.AddAttribute(739, "class", "banner-error");
                    builder.AddContent(740, _loginError);
                    builder.CloseElement();
                }
                builder.OpenElement(741, "button");
                builder.AddAttribute(742, "type", "button");
                builder.AddAttribute(743, "class", "primary-btn");
                builder.AddAttribute(744, "disabled", _busy);
                // Send code is disabled while _busy, so a second request cannot start while one is
                // pending.
                builder.AddAttribute(745, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SendCodeAsync));
                builder.AddContent(746, "Send code");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(747, "p");
                builder.AddAttribute(748, "class", "muted");
                builder.AddContent(749, "Enter the code sent to ");
                builder.OpenElement(750, "strong");
                // _loginId is echoed back so the user can see where the code was sent.
                builder.AddContent(751, _loginId);
                builder.CloseElement();
                builder.AddContent(752, ".");
                builder.CloseElement();
                builder.AddMarkupContent(753, "\n                ");
                builder.OpenElement(754, "label");
                builder.AddAttribute(755, "class", "field");
                builder.AddMarkupContent(756, "<span>Code</span>\n                    ");
                builder.OpenElement(757, "input");
                builder.AddAttribute(758, "autocomplete", "one-time-code");
                builder.AddAttribute(759, "value", BindConverter.FormatValue(_loginCode));
                builder.AddAttribute(760, "onchange", EventCallback.Factory.CreateBinder(this, value => _loginCode = value, _loginCode));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                if (!string.IsNullOrEmpty(_loginError))
                {
                    builder.OpenElement(761, "div");
                    builder.AddAttribute(762, "class", "banner-error");
                    builder.AddContent(763, _loginError);
                    builder.CloseElement();
                }
                builder.OpenElement(764, "div");
                builder.AddAttribute(765, "class", "row-btns");
                builder.OpenElement(766, "button");
                builder.AddAttribute(767, "type", "button");
                builder.AddAttribute(768, "class", "primary-btn");
                builder.AddAttribute(769, "disabled", _busy);
                builder.AddAttribute(770, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, VerifyCodeAsync));
                builder.AddContent(771, "Verify");
                builder.CloseElement();
                builder.AddMarkupContent(772, "\n                    ");
                builder.OpenElement(773, "button");
                builder.AddAttribute(774, "type", "button");
                builder.AddAttribute(775, "class", "ghost-btn");
                builder.AddAttribute(776, "disabled", _busy);
                // Back returns to the id step and clears the typed code. _loginId is kept, so it
                // reappears in the id field.
                builder.AddAttribute(777, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                {
                    _codeSent = false;
                    _loginCode = string.Empty;
                }));
                builder.AddContent(778, "Back");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        // ===================== New file dialog =====================
        if (_showNewFile)
        {
            // New-file dialog, shown while _showNewFile is set: name and folder inputs, a Browse
            // button for the folder, an optional error, and Create and Cancel.
            builder.OpenElement(779, "div");
            builder.AddAttribute(780, "class", "modal-backdrop");
            builder.OpenElement(781, "div");
            builder.AddAttribute(782, "class", "modal");
            builder.AddEventStopPropagationAttribute(783, "onclick", true);
            builder.AddAttribute(784, "role", "dialog");
            builder.AddAttribute(785, "aria-modal", "true");
            builder.AddAttribute(786, "aria-labelledby", "new-file-title");
            builder.OpenElement(787, "div");
            builder.AddAttribute(788, "class", "modal-head");
            builder.AddMarkupContent(789, "<strong id=\"new-file-title\">New markdown file</strong>\n                ");
            builder.OpenElement(790, "button");
            builder.AddAttribute(791, "type", "button");
            builder.AddAttribute(792, "class", "icon-btn");
            builder.AddAttribute(793, "title", "Close");
            builder.AddAttribute(794, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelNewFile));
            builder.AddMarkupContent(795, "×");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(796, "\n            ");
            builder.AddMarkupContent(797, "<p class=\"muted\">Choose a name and folder. The file is created immediately.</p>\n            ");
            builder.OpenElement(798, "label");
            builder.AddAttribute(799, "class", "field");
            builder.AddMarkupContent(800, "<span>File name</span>\n                ");
            builder.OpenElement(801, "input");
            builder.AddAttribute(802, "placeholder", "Untitled.md");
            builder.AddAttribute(803, "value", BindConverter.FormatValue(_newFileName));
            // Both inputs bind on input, so _newFileName and _newFileFolder are current whenever
            // Create or Browse is clicked. The placeholder Untitled.md is only a hint and is never
            // a value.
            builder.AddAttribute(804, "oninput", EventCallback.Factory.CreateBinder(this, value => _newFileName = value, _newFileName));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(805, "\n            ");
            builder.OpenElement(806, "label");
            builder.AddAttribute(807, "class", "field");
            builder.AddMarkupContent(808, "<span>Folder</span>\n                ");
            builder.OpenElement(809, "div");
            builder.AddAttribute(810, "class", "field-row");
            builder.OpenElement(811, "input");
            builder.AddAttribute(812, "placeholder", "Folder path");
            builder.AddAttribute(813, "value", BindConverter.FormatValue(_newFileFolder));
            builder.AddAttribute(814, "oninput", EventCallback.Factory.CreateBinder(this, value => _newFileFolder = value, _newFileFolder));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(815, "\n                    ");
            builder.OpenElement(816, "button");
            builder.AddAttribute(817, "type", "button");
            builder.AddAttribute(818, "class", "ghost-btn");
            builder.AddAttribute(819, "disabled", _busy);
            // BrowseNewFileFolderAsync is disabled while _busy, like the dialog's other actions.
            builder.AddAttribute(820, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BrowseNewFileFolderAsync));
            builder.AddContent(821, "Browse");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            if (!string.IsNullOrEmpty(_newFileError))
            {
                builder.OpenElement(822, "div");
                builder.AddAttribute(823, "class", "banner-error");
                builder.AddContent(824, _newFileError);
                builder.CloseElement();
            }
            builder.OpenElement(825, "div");
            builder.AddAttribute(826, "class", "row-btns");
            builder.OpenElement(827, "button");
            builder.AddAttribute(828, "type", "button");
            builder.AddAttribute(829, "class", "primary-btn");
            builder.AddAttribute(830, "disabled", _busy);
            builder.AddAttribute(831, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmNewFileAsync));
            builder.AddContent(832, "Create");
            builder.CloseElement();
            builder.AddMarkupContent(833, "\n                ");
            builder.OpenElement(834, "button");
            builder.AddAttribute(835, "type", "button");
            builder.AddAttribute(836, "class", "ghost-btn");
            builder.AddAttribute(837, "disabled", _busy);
            builder.AddAttribute(838, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelNewFile));
            builder.AddContent(839, "Cancel");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // ===================== Delete confirmation dialog =====================
        if (_showDeleteConfirm)
        {
            // Delete confirmation, shown while _showDeleteConfirm is set.
            // _pendingDeleteIsDirectory picks the folder or file wording, and _pendingDeletePath
            // names the target.
            builder.OpenElement(840, "div");
            builder.AddAttribute(841, "class", "modal-backdrop");
            builder.OpenElement(842, "div");
            builder.AddAttribute(843, "class", "modal");
            builder.AddEventStopPropagationAttribute(844, "onclick", true);
            builder.AddAttribute(845, "role", "dialog");
            builder.AddAttribute(846, "aria-modal", "true");
            builder.AddAttribute(847, "aria-labelledby", "delete-file-title");
            builder.OpenElement(848, "div");
            builder.AddAttribute(849, "class", "modal-head");
            builder.OpenElement(850, "strong");
            builder.AddAttribute(851, "id", "delete-file-title");
            builder.AddContent(852, _pendingDeleteIsDirectory ? "Delete folder" : "Delete file");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(853, "\n            ");
            builder.OpenElement(854, "p");
            builder.AddAttribute(855, "class", "muted");
            if (_pendingDeleteIsDirectory)
            {
                builder.AddMarkupContent(856, "Delete “");
                // Trailing separators are trimmed first because Path.GetFileName returns an empty
                // string for a path ending in a separator. C:\docs\notes\ would show no name;
                // trimmed, it shows notes. A null path yields null, which renders nothing.
                builder.AddContent(857, Path.GetFileName(_pendingDeletePath?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)));
                builder.AddMarkupContent(858, "” and everything inside it from disk? This cannot be undone. Open tabs for those files will close.");
            }
            else
            {
                builder.AddMarkupContent(859, "Delete “");
                // File paths are used as they are: Path.GetFileName of C:\docs\a.md gives a.md.
                builder.AddContent(860, Path.GetFileName(_pendingDeletePath));
                builder.AddMarkupContent(861, "” from disk? This cannot be undone. An open tab for this file will close.");
            }
            builder.CloseElement();
            builder.AddMarkupContent(862, "\n            ");
            builder.OpenElement(863, "div");
            builder.AddAttribute(864, "class", "row-btns");
            builder.OpenElement(865, "button");
            builder.AddAttribute(866, "type", "button");
            builder.AddAttribute(867, "class", "danger-btn");
            builder.AddAttribute(868, "disabled", _busy);
            // ConfirmPendingDelete sits on the danger-styled button; both buttons are disabled
            // while _busy.
            builder.AddAttribute(869, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmPendingDelete));
            builder.AddContent(870, "Delete");
            builder.CloseElement();
            builder.AddMarkupContent(871, "\n                ");
            builder.OpenElement(872, "button");
            builder.AddAttribute(873, "type", "button");
            builder.AddAttribute(874, "class", "ghost-btn");
            builder.AddAttribute(875, "disabled", _busy);
            builder.AddAttribute(876, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelPendingDelete));
            builder.AddContent(877, "Cancel");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // ===================== Update status dialog =====================
        if (_showUpdateNone || _showUpdateFailed)
        {
            // One dialog serves two outcomes. It is shown when either _showUpdateNone or
            // _showUpdateFailed is set, and if both are set, failure takes precedence in title and
            // body.
            builder.OpenElement(878, "div");
            builder.AddAttribute(879, "class", "modal-backdrop");
            builder.OpenElement(880, "div");
            builder.AddAttribute(881, "class", "modal");
            builder.AddEventStopPropagationAttribute(882, "onclick", true);
            builder.AddAttribute(883, "role", "dialog");
            builder.AddAttribute(884, "aria-modal", "true");
            builder.AddAttribute(885, "aria-labelledby", "update-status-title");
            builder.OpenElement(886, "div");
            builder.AddAttribute(887, "class", "modal-head");
            builder.OpenElement(888, "strong");
            builder.AddAttribute(889, "id", "update-status-title");
            builder.AddContent(890, _showUpdateFailed ? "Update check failed" : "No update available");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(891, "\n            ");
            builder.OpenElement(892, "p");
            builder.AddAttribute(893, "class", "muted");
            if (_showUpdateFailed)
            {
                // A blank or whitespace AppUpdate.ErrorMessage falls back to a fixed message;
                // otherwise the service's message is shown as it is.
                builder.AddContent(894, string.IsNullOrWhiteSpace(AppUpdate.ErrorMessage)
                    ? "DMD could not check for a Windows update. Try again in a moment."
                    : AppUpdate.ErrorMessage);
            }
            else
            {
                builder.AddMarkupContent(895, "You’re on the latest version of DMD.");
            }
            builder.CloseElement();
            builder.AddMarkupContent(896, "\n            ");
            builder.OpenElement(897, "div");
            builder.AddAttribute(898, "class", "row-btns");
            builder.OpenElement(899, "button");
            builder.AddAttribute(900, "type", "button");
            builder.AddAttribute(901, "class", "primary-btn");
            // OK calls CloseUpdatePrompt, the same handler as Cancel in the install dialog, and it
            // is not disabled while busy.
            builder.AddAttribute(902, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseUpdatePrompt));
            builder.AddContent(903, "OK");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // ===================== Update confirmation dialog =====================
        if (_showUpdateConfirm)
        {
            // Install confirmation, shown while _showUpdateConfirm is set.
            builder.OpenElement(904, "div");
            builder.AddAttribute(905, "class", "modal-backdrop");
            builder.OpenElement(906, "div");
            builder.AddAttribute(907, "class", "modal");
            builder.AddEventStopPropagationAttribute(908, "onclick", true);
            builder.AddAttribute(909, "role", "dialog");
            builder.AddAttribute(910, "aria-modal", "true");
            builder.AddAttribute(911, "aria-labelledby", "update-confirm-title");
            builder.AddMarkupContent(912, "<div class=\"modal-head\"><strong id=\"update-confirm-title\">Install update</strong></div>\n            ");
            builder.OpenElement(913, "p");
            builder.AddAttribute(914, "class", "muted");
            // When AvailableVersion has text, the prompt names that version; when it is blank or
            // whitespace, the prompt uses generic wording.
            builder.AddContent(915, string.IsNullOrWhiteSpace(AppUpdate.AvailableVersion)
                ? "A newer Windows build of DMD is ready. Install it now? DMD will restart."
                : "Install DMD " + AppUpdate.AvailableVersion + "? DMD will download the update and restart.");
            builder.CloseElement();
            builder.AddMarkupContent(916, "\n            ");
            builder.OpenElement(917, "div");
            builder.AddAttribute(918, "class", "row-btns");
            builder.OpenElement(919, "button");
            builder.AddAttribute(920, "type", "button");
            builder.AddAttribute(921, "class", "primary-btn");
            builder.AddAttribute(922, "disabled", _busy);
            // Install and Cancel are both disabled while _busy.
            builder.AddAttribute(923, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmInstallUpdateAsync));
            builder.AddContent(924, "Install");
            builder.CloseElement();
            builder.AddMarkupContent(925, "\n                ");
            builder.OpenElement(926, "button");
            builder.AddAttribute(927, "type", "button");
            builder.AddAttribute(928, "class", "ghost-btn");
            builder.AddAttribute(929, "disabled", _busy);
            builder.AddAttribute(930, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseUpdatePrompt));
            builder.AddContent(931, "Cancel");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Closes app-root, the element opened first. Each OpenElement and OpenComponent in this
        // method needs a matching close on every branch, or the render tree is malformed.
        builder.CloseElement();
    }
}
