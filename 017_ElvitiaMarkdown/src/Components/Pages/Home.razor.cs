/*
 * Declares the per-instance state of the Blazor page component routed at "/". The state covers
 * visibility flags for dialogs and menus, and pending targets for rename, delete and tab-close
 * actions. It also holds pointer and position values for the folder and toolbar menus, element and
 * .NET object references for JavaScript interop, and integer generation counters. Storage key
 * names and width limits for the navigation sidebar round it out. Because the component implements
 * IDisposable, Blazor calls its Dispose when the component is removed from the render tree.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Elvitia.Markdown.Services;

namespace Elvitia.Markdown.Components.Pages
{
	[Route("/")]
	public partial class Home : ComponentBase, IDisposable
	{
		private string? _error;
		private bool _busy;
		private bool _showLogin;
		private bool _showCloseUnsaved;
		private bool _showNewFile;
		private bool _showDeleteConfirm;
		private bool _showUpdateNone;
		private bool _showUpdateFailed;
		private bool _showUpdateConfirm;
		private bool _showFolderMenu;
		private bool _folderMenuNeedsPlace;
		private bool _folderMenuIsDirectory;
		private string? _folderMenuPath;
		private double _folderMenuClientX;
		private double _folderMenuClientY;
		private double _folderMenuLeft;
		private double _folderMenuTop;
		private ElementReference _folderMenuRef;
		/// <summary>
		/// Starts at None, so no toolbar menu is open when the component is created.
		/// </summary>
		private ToolbarMenuKind _toolbarMenu = ToolbarMenuKind.None;
		private bool _toolbarMenuNeedsPlace;
		private double _toolbarMenuClientX;
		private double _toolbarMenuClientY;
		private double _toolbarMenuLeft;
		private double _toolbarMenuTop;
		private ElementReference _toolbarMenuRef;
		private ElementReference _formatChipRef;
		private ElementReference _listsChipRef;
		private ElementReference _insertChipRef;
		private bool _showRename;
		private bool _renameIsDirectory;
		private string? _renamePath;
		private string? _renameError;
		private string? _pendingDeletePath;
		private bool _pendingDeleteIsDirectory;
		private bool _formattedEditSync;
		private string? _newFileError;
		private string? _pendingCloseTabId;
		private bool _codeSent;
		private string? _loginError;
		private FormattedPreview? _formattedPreview;
		private RawEditor? _rawEditor;
		private int _previewGeneration;
		private ElementReference _tabBarRef;
		private bool _tabBarWired;
		private bool _navLogoPulse;
		private int _navLogoPulseGen;
		private string? _spellMenuWireKey;
		private bool _bootstrapped;
		private string? _boundTabId;

		// ── In-doc scroll restore ────────────────────────────────────────────
		private DotNetObjectReference<Home>? _dotNetRef;
		private string? _pendingScrollAnchor;
		/// <summary>
		/// Nullable, so having no pending selection stays distinct from a selection that starts at
		/// offset zero; the same holds for the end offset below.
		/// </summary>
		private int? _pendingSelStart;
		private int? _pendingSelEnd;

		// ── Sidebar collapse ─────────────────────────────────────────────────
		private bool _navCollapsed;
		private ElementReference _shellRef;
		private ElementReference _navSplitterRef;
		private ElementReference _folderListRef;
		private const string NavCollapsedPrefKey = "md_nav_collapsed_v1";

		private ElementReference _linkMapViewportRef;
		private bool _navSplitterWired;
		private bool _linkMapViewportWired;
		private string? _linkMapWireKey;
		/// <summary>
		/// Starts as Split until another panel value is assigned.
		/// </summary>
		private NavPanel _navPanel = NavPanel.Split;
		private const string NavPanelPrefKey = "md_nav_panel_v1";

		/// <summary>
		/// Starts true, so the details area begins open.
		/// </summary>
		private bool _detailsOpen = true;
		private const string DetailsOpenPrefKey = "md_details_open_v1";

		// ── Link map ─────────────────────────────────────────────────────────
		private bool _linkMapLoading;
		private int _linkMapBuildGen;
		private Elvitia.Markdown.Services.LinkMapSnapshot? _linkMap;

		// ── Folder-switch breadcrumb flash ───────────────────────────────────
		private string? _folderFlashPath;
		private System.Threading.CancellationTokenSource? _folderFlashCts;

		// ── Auto-center the active file ─────────────────────────────────────
		private bool _scrollFolderActivePending;

		private const string NavWidthPrefKey = "md_nav_width_v1";
		/// <summary>
		/// The default of 240 lies inside the range of 160 to 520 set by the other two constants.
		/// </summary>
		private const double NavWidthDefault = 240, NavWidthMin = 160, NavWidthMax = 520;

		private GitConflictState _gitConflict;

		// ── Remote desktop save scope ─────────────────────────────────────────
		private Func<MarkdownTab, CancellationToken, Task>? _remoteSaver;
	}
}
