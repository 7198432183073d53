/*
 * Renders the host's app shell: a sidebar with navigation, toggle buttons and status pips, a top
 * bar with the page title, the routed page body, a footer, and overlays for sign-in and toast
 * notices. What the shell shows comes from private fields that Pull copies from the injected
 * services. Pull runs at start-up, on every navigation, when the viewer state changes, after each
 * toggle, on Refresh, and every five seconds from a timer while unlocked. The page body appears
 * only once _unlocked is set, either in OnInitialized from pairing or a matching sign-in, or later
 * through SsoGate's SignedIn callback. The event handlers hooked in OnInitialized are unhooked in
 * Dispose, which also stops the timer and cancels any pending toast dismissal.
 */
using Zaltaria.Abstractions.Desktop;
using Zaltaria.Host.Components.Shared;
using Zaltaria.Host.Orc;
using Zaltaria.Host.Ui;
using Zaltaria.Sso;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;

namespace Zaltaria.Host.Components.Layout;

/// <summary>
/// Implements IDisposable so Dispose can unhook the service and navigation events and stop the
/// timer when the layout is removed; otherwise those services would keep calling into a dead
/// component.
/// </summary>
public class MainLayout : LayoutComponentBase, IDisposable
{
    [Inject] HostUpdateService Updates { get; set; } = default!;
    [Inject] RemoteSessionTracker Viewers { get; set; } = default!;
    [Inject] FileShareGate Files { get; set; } = default!;
    [Inject] DesktopRemoteGate Remote { get; set; } = default!;
    [Inject] BrabevexOrcStatus BrabevexOrc { get; set; } = default!;
    [Inject] NodeEnrollmentStore Enroll { get; set; } = default!;
    [Inject] ElvitiaSsoService Sso { get; set; } = default!;
    [Inject] NavigationManager Nav { get; set; } = default!;
    /// <summary>
    /// Because this property is named Console, the bare name Console inside this class means this
    /// service, not System.Console.
    /// </summary>
    [Inject] OperatorConsole Console { get; set; } = default!;

    /// <summary>
    /// Polling timer created in OnInitialized and disposed in Dispose.
    /// </summary>
    private System.Threading.Timer? _timer;
    /// <summary>
    /// Enabled-agent count from the last snapshot; the Agents badge shows only when it is above
    /// zero.
    /// </summary>
    private int _agents;
    private bool _orc;
    /// <summary>
    /// True only when the remote gate is enabled and not paused; it drives both the sidebar icon
    /// button and the footer pip.
    /// </summary>
    private bool _remoteReady;
    /// <summary>
    /// These nav flags are set by UpdateTitle from the current path and only add the active class
    /// to their sidebar rows.
    /// </summary>
    private bool _remoteNav;
    private bool _filesNav;
    private bool _filesOn;
    private bool _agentsNav;
    private bool _viewer;
    /// <summary>
    /// Overwritten from Updates.AutoEnabled in OnInitialized, which runs before the first render.
    /// </summary>
    private bool _autoUpdate = true;
    /// <summary>
    /// These defaults match the fallback arm of UpdateTitle's switch.
    /// </summary>
    private string _title = "Overview";
    private string _subtitle = "Local agent desktop control";
    /// <summary>
    /// Null or empty hides the toast element.
    /// </summary>
    private string? _toast;
    /// <summary>
    /// Appended to the "toast " class; callers here pass "ok" or "err".
    /// </summary>
    private string _toastKind = "ok";
    /// <summary>
    /// One source per shown toast; showing a new one cancels the previous source so its delayed
    /// dismissal never runs.
    /// </summary>
    private System.Threading.CancellationTokenSource? _toastCts;
    /// <summary>
    /// Gates the page body, the Logout button and the timer's polling.
    /// </summary>
    private bool _unlocked;
    /// <summary>
    /// While true and still locked, the main area shows the session-check placeholder and SsoGate
    /// is not rendered; OnInitialized sets it to false.
    /// </summary>
    private bool _restoring = true;

    /// <summary>
    /// Sequence numbers are fixed literals that rise in source order; Blazor's diff matches frames
    /// by them across renders, so each call site keeps its own number and conditional blocks
    /// (badge, Logout, toast, SsoGate) keep theirs whether or not they render.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app-shell");

        // Sidebar
        builder.OpenElement(2, "aside");
        builder.AddAttribute(3, "class", "sidebar");
        // AddMarkupContent inserts raw HTML without encoding, so it is used here only with
        // constant strings; dynamic values below go through AddContent, which encodes text.
        builder.AddMarkupContent(4, "<div class=\"brand\"><div class=\"logo\" aria-hidden=\"true\"><svg viewBox=\"0 0 32 32\" fill=\"none\" xmlns=\"http://www.w3.org/2000/svg\"><path d=\"M8 16h16M16 8v16\" stroke=\"currentColor\" stroke-width=\"2.5\" stroke-linecap=\"round\"></path>\n                    <circle cx=\"16\" cy=\"16\" r=\"5\" stroke=\"#7dd3fc\" stroke-width=\"2\"></circle></svg></div>\n            <div><div class=\"brand-name\">ZALTARIA</div>\n                <div class=\"brand-sub\">Control plane</div></div></div>\n\n        ");

        builder.OpenElement(5, "nav");
        builder.AddAttribute(6, "class", "nav");

        builder.OpenComponent<NavLink>(7);
        builder.AddComponentParameter(8, "class", "nav-item");
        builder.AddComponentParameter(9, "href", "/ui");
        // Match All keeps Overview highlighted only on exactly /ui; with the default prefix match
        // it would light up on every /ui/... page.
        builder.AddComponentParameter(10, "Match", NavLinkMatch.All);
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(child =>
            child.AddMarkupContent(12, "<span class=\"nav-ico\" aria-hidden=\"true\">◈</span> Overview\n            ")));
        builder.CloseComponent();
        builder.AddMarkupContent(13, "\n            ");

        builder.OpenComponent<NavLink>(14);
        // The active class is added by hand because this tab also covers /ui/apps, /ui/sessions,
        // /ui/history and /ui/connect, which NavLink's own matching on /ui/agents would not catch.
        builder.AddComponentParameter(15, "class", _agentsNav ? "nav-item active" : "nav-item");
        builder.AddComponentParameter(16, "href", "/ui/agents");
        builder.AddAttribute(17, "ChildContent", (RenderFragment)(child =>
        {
            child.AddMarkupContent(18, "<span class=\"nav-ico\" aria-hidden=\"true\">◎</span> Agents\n");
            // A count of zero renders no badge at all.
            if (_agents > 0)
            {
                child.OpenElement(19, "span");
                child.AddAttribute(20, "class", "nav-badge");
                child.AddContent(21, _agents);
                child.CloseElement();
            }
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(22, "\n            ");

        // Remote is a div rather than a NavLink so one row can hold both a toggle button and a
        // link; its active state comes from _remoteNav.
        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "nav-item " + (_remoteNav ? "active" : ""));
        builder.OpenElement(25, "button");
        builder.AddAttribute(26, "type", "button");
        builder.AddAttribute(27, "class", "nav-ico-btn " + (_remoteReady ? "on" : ""));
        builder.AddAttribute(28, "title", _remoteReady ? "Remote on — click to pause" : "Remote paused — click to resume");
        builder.AddAttribute(29, "aria-label", _remoteReady ? "Remote on, click to pause" : "Remote paused, click to resume");
        builder.AddAttribute(30, "aria-pressed", _remoteReady);
        // Same handler as the remote pip in the footer, so both controls toggle the same pause
        // state.
        builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleRemote));
        builder.AddMarkupContent(32, "<span class=\"nav-ico\" aria-hidden=\"true\">◌</span>");
        builder.CloseElement();
        builder.AddMarkupContent(33, "\n                ");
        builder.OpenComponent<NavLink>(34);
        builder.AddComponentParameter(35, "class", "nav-item-label");
        builder.AddComponentParameter(36, "href", "/ui/remote");
        builder.AddAttribute(37, "ChildContent", (RenderFragment)(child => child.AddContent(38, "Remote")));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(39, "\n            ");

        // Updates has no route; the whole row is a button that flips the auto-update setting.
        builder.OpenElement(40, "button");
        builder.AddAttribute(41, "type", "button");
        builder.AddAttribute(42, "class", "nav-item nav-item-btn");
        builder.AddAttribute(43, "title", _autoUpdate ? "Auto-update on — click to turn off" : "Auto-update off — click to turn on");
        builder.AddAttribute(44, "aria-pressed", _autoUpdate);
        builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAutoUpdate));
        builder.OpenElement(46, "span");
        builder.AddAttribute(47, "class", "nav-ico-btn " + (_autoUpdate ? "on" : ""));
        builder.AddAttribute(48, "aria-hidden", "true");
        builder.AddMarkupContent(49, "<svg class=\"nav-ico\" viewBox=\"0 0 24 24\"><path d=\"M21 12a9 9 0 1 1-2.6-6.3\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\"></path>\n                        <path d=\"M21 4v6h-6\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"></path></svg>");
        builder.CloseElement();
        builder.AddMarkupContent(50, "\n                ");
        builder.AddMarkupContent(51, "<span class=\"nav-item-label\">Updates</span>");
        builder.CloseElement();
        builder.AddMarkupContent(52, "\n            ");

        // Files follows the Remote pattern: an icon button that toggles sharing plus a separate
        // link to the Files page.
        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "class", "nav-item " + (_filesNav ? "active" : ""));
        builder.OpenElement(55, "button");
        builder.AddAttribute(56, "type", "button");
        builder.AddAttribute(57, "class", "nav-ico-btn " + (_filesOn ? "on" : ""));
        builder.AddAttribute(58, "title", _filesOn ? "File share on — click to turn off" : "File share off — click to turn on");
        builder.AddAttribute(59, "aria-label", _filesOn ? "File share on, click to turn off" : "File share off, click to turn on");
        builder.AddAttribute(60, "aria-pressed", _filesOn);
        builder.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleFiles));
        builder.AddMarkupContent(62, "<span class=\"nav-ico\" aria-hidden=\"true\">▤</span>");
        builder.CloseElement();
        builder.AddMarkupContent(63, "\n                ");
        builder.OpenComponent<NavLink>(64);
        builder.AddComponentParameter(65, "class", "nav-item-label");
        builder.AddComponentParameter(66, "href", "/ui/files");
        builder.AddAttribute(67, "ChildContent", (RenderFragment)(child => child.AddContent(68, "Files")));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(69, "\n            ");

        builder.OpenComponent<NavLink>(70);
        builder.AddComponentParameter(71, "class", "nav-item");
        builder.AddComponentParameter(72, "href", "/ui/settings");
        builder.AddAttribute(73, "ChildContent", (RenderFragment)(child =>
            child.AddMarkupContent(74, "<span class=\"nav-ico\" aria-hidden=\"true\">⚙</span> Settings\n            ")));
        builder.CloseComponent();
        builder.CloseElement(); // nav
        builder.AddMarkupContent(75, "\n\n        ");

        builder.OpenElement(76, "div");
        builder.AddAttribute(77, "class", "sidebar-foot");
        builder.OpenElement(78, "div");
        builder.AddAttribute(79, "class", "status-pips");
        builder.AddAttribute(80, "role", "group");
        builder.AddAttribute(81, "aria-label", "Remote status");

        builder.OpenElement(82, "span");
        // The Orc pip is a span and only shows state, unlike the remote and files pips, which are
        // buttons.
        builder.AddAttribute(83, "class", "pip " + (_orc ? "on" : "off"));
        builder.AddAttribute(84, "title", _orc ? "FenviNor host: Orc connected" : "FenviNor host: Orc disconnected");
        builder.AddAttribute(85, "aria-label", _orc ? "FenviNor host connected" : "FenviNor host disconnected");
        builder.AddMarkupContent(86, "<svg viewBox=\"0 0 16 16\" aria-hidden=\"true\"><path d=\"M3.5 11.5c1.2-3 2.6-4.5 4.5-4.5s3.3 1.5 4.5 4.5M2 13c1.8-4.2 3.9-6.5 6-6.5s4.2 2.3 6 6.5M8 4.5V2\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.4\" stroke-linecap=\"round\"></path></svg>");
        builder.CloseElement();
        builder.AddMarkupContent(87, "\n                ");

        builder.OpenElement(88, "button");
        builder.AddAttribute(89, "type", "button");
        builder.AddAttribute(90, "class", "pip " + (_remoteReady ? "on" : "off"));
        builder.AddAttribute(91, "title", _remoteReady ? "Remote on — click to pause" : "Remote paused — click to resume");
        builder.AddAttribute(92, "aria-label", _remoteReady ? "Remote on, click to pause" : "Remote paused, click to resume");
        builder.AddAttribute(93, "aria-pressed", _remoteReady);
        builder.AddAttribute(94, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleRemote));
        builder.AddMarkupContent(95, "<svg viewBox=\"0 0 16 16\" aria-hidden=\"true\"><rect x=\"2\" y=\"3.5\" width=\"12\" height=\"8\" rx=\"1.2\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.4\"></rect><path d=\"M6 13.5h4\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.4\" stroke-linecap=\"round\"></path></svg>");
        builder.CloseElement();
        builder.AddMarkupContent(96, "\n                ");

        builder.OpenElement(97, "button");
        builder.AddAttribute(98, "type", "button");
        builder.AddAttribute(99, "class", "pip " + (_filesOn ? "on" : "off"));
        builder.AddAttribute(100, "title", _filesOn ? "File share on — click to turn off" : "File share off — click to turn on");
        builder.AddAttribute(101, "aria-label", _filesOn ? "File share on, click to turn off" : "File share off, click to turn on");
        builder.AddAttribute(102, "aria-pressed", _filesOn);
        builder.AddAttribute(103, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleFiles));
        builder.AddMarkupContent(104, "<svg viewBox=\"0 0 16 16\" aria-hidden=\"true\"><path d=\"M3 13.5V4.5h4l1.2 1.5H13v7.5H3Z\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.4\" stroke-linejoin=\"round\"></path></svg>");
        builder.CloseElement();
        builder.AddMarkupContent(105, "\n                ");

        builder.OpenElement(106, "span");
        // Display only; it reflects Viewers.IsRemoteConnected as of the last Pull.
        builder.AddAttribute(107, "class", "pip " + (_viewer ? "on" : "off"));
        builder.AddAttribute(108, "title", _viewer ? "Viewer: remote session connected" : "Viewer: no remote session");
        builder.AddAttribute(109, "aria-label", _viewer ? "Viewer connected" : "No viewer");
        builder.AddMarkupContent(110, "<svg viewBox=\"0 0 16 16\" aria-hidden=\"true\"><path d=\"M1.5 8s2.5-4.5 6.5-4.5S14.5 8 14.5 8 12 12.5 8 12.5 1.5 8 1.5 8Z\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.4\"></path><circle cx=\"8\" cy=\"8\" r=\"1.7\" fill=\"currentColor\"></circle></svg>");
        builder.CloseElement();
        builder.CloseElement(); // status-pips
        builder.AddMarkupContent(111, "\n            ");

        builder.OpenElement(112, "div");
        builder.AddAttribute(113, "class", "mono tiny muted footer-version");
        builder.AddAttribute(114, "title", "ZALTARIA host build stamp (UTC)");
        builder.AddContent(115, "host ");
        // The same version stamp is rendered again in the main footer.
        builder.AddContent(116, ZaltariaVersion.Current);
        builder.CloseElement();
        builder.CloseElement(); // sidebar-foot
        builder.CloseElement(); // aside
        builder.AddMarkupContent(117, "\n\n    ");

        // Main column
        builder.OpenElement(118, "div");
        builder.AddAttribute(119, "class", "main");

        builder.OpenElement(120, "header");
        builder.AddAttribute(121, "class", "topbar");
        builder.OpenElement(122, "div");
        builder.OpenElement(123, "h1");
        builder.AddContent(124, _title);
        builder.CloseElement();
        builder.AddMarkupContent(125, "\n                ");
        builder.OpenElement(126, "p");
        builder.AddAttribute(127, "class", "top-sub");
        builder.AddContent(128, _subtitle);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(129, "\n            ");

        builder.OpenElement(130, "div");
        builder.AddAttribute(131, "class", "top-actions");
        builder.OpenElement(132, "button");
        builder.AddAttribute(133, "class", "btn ghost");
        builder.AddAttribute(134, "type", "button");
        builder.AddAttribute(135, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Refresh));
        builder.AddContent(136, "Refresh");
        builder.CloseElement();
        // Requires both flags: a host unlocked by pairing alone, with no current sign-in, gets no
        // Logout button.
        if (_unlocked && Sso.IsSignedIn)
        {
            builder.OpenElement(137, "button");
            builder.AddAttribute(138, "class", "btn ghost");
            builder.AddAttribute(139, "type", "button");
            builder.AddAttribute(140, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Logout));
            builder.AddContent(141, "Logout");
            builder.CloseElement();
        }
        builder.CloseElement(); // top-actions
        builder.CloseElement(); // header
        builder.AddMarkupContent(142, "\n\n        ");

        builder.OpenElement(143, "main");
        builder.AddAttribute(144, "class", "content");
        // Three outcomes: unlocked shows Body; locked while restoring shows the placeholder;
        // locked afterwards leaves main empty and renders SsoGate below the shell.
        if (_unlocked)
        {
            builder.AddContent(145, Body);
        }
        else if (_restoring)
        {
            builder.AddMarkupContent(146, "<div class=\"empty-state\"><p class=\"muted\">Checking Elvitia session…</p></div>");
        }
        builder.CloseElement();
        builder.AddMarkupContent(147, "\n\n        ");

        builder.OpenElement(148, "footer");
        builder.AddAttribute(149, "class", "app-footer");
        builder.OpenElement(150, "span");
        builder.AddContent(151, "© ");
        // Evaluated on each render, in UTC.
        builder.AddContent(152, DateTime.UtcNow.Year);
        builder.AddContent(153, " Example Corp");
        builder.CloseElement();
        builder.AddMarkupContent(154, "\n            ");
        builder.OpenElement(155, "span");
        builder.AddAttribute(156, "class", "footer-version mono");
        builder.AddAttribute(157, "title", "ZALTARIA host build stamp (UTC)");
        builder.AddContent(158, "host ");
        builder.AddContent(159, ZaltariaVersion.Current);
        builder.CloseElement();
        builder.CloseElement(); // footer
        builder.CloseElement(); // main
        builder.CloseElement(); // app-shell

        // SsoGate is emitted after app-shell closes, so it is a sibling of the shell rather than
        // nested inside the layout's elements.
        if (!_unlocked && !_restoring)
        {
            builder.OpenComponent<SsoGate>(160);
            // Created with this as receiver, so Blazor re-renders the layout after OnUnlocked runs
            // and the body replaces the gate.
            builder.AddComponentParameter(161, "SignedIn", EventCallback.Factory.Create(this, OnUnlocked));
            builder.CloseComponent();
        }

        // The toast is also outside the shell and is shown whenever the text is non-empty.
        if (!string.IsNullOrEmpty(_toast))
        {
            builder.OpenElement(162, "div");
            builder.AddAttribute(163, "class", "toast " + _toastKind);
            builder.AddAttribute(164, "role", "status");
            builder.AddContent(165, _toast);
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Order matters: a mismatched sign-in is cleared first so the unlock check below cannot pass
    /// on it, then services are read, events hooked and the title set before the first render.
    /// </summary>
    protected override void OnInitialized()
    {
        // A stale SSO token that doesn't match the paired account is not a
        // valid login anymore — drop it rather than leaving a signed-in-but-
        // unusable state sitting on every page.
        if (Sso.IsSignedIn && !SsoAllowed()) Sso.SignOut();

        // Pairing alone unlocks, even with no sign-in. Example: an unpaired host signed in to an
        // account while the enrollment has no AccountId passes SsoAllowed and is unlocked.
        _unlocked = Paired() || SsoAllowed();
        // Cleared before the first render, so the user sees either the body or the gate, not the
        // placeholder.
        _restoring = false;
        _autoUpdate = Updates.AutoEnabled;
        Pull();
        // Each subscription here is removed in Dispose; adding one means removing it there too.
        Nav.LocationChanged += OnLocation;
        Viewers.Changed += OnViewerChanged;
        Updates.AutoEnabledChanged += OnAutoUpdateChanged;
        UpdateTitle();
        // The timer fires on a thread-pool thread, so InvokeAsync moves the work onto the
        // renderer's context. It first fires after 5 seconds and then every 5 seconds, and does
        // nothing while the layout is locked.
        _timer = new System.Threading.Timer(_ => InvokeAsync(() =>
        {
            if (_unlocked)
            {
                Pull();
                StateHasChanged();
            }
        }), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
    }

    /// <summary>
    /// Sets _unlocked without rechecking pairing or the account match; the EventCallback's
    /// re-render then shows Body.
    /// </summary>
    private void OnUnlocked()
    {
        _unlocked = true;
        Pull();
    }

    /// <summary>
    /// Locks even a paired host: with _restoring already false, the next render shows SsoGate until
    /// it signals again.
    /// </summary>
    private Task Logout()
    {
        Sso.SignOut();
        _unlocked = false;
        return Task.CompletedTask;
    }

    /// <summary>True once this host holds an Orc host_id + secret (paired).</summary>
    private bool Paired()
    {
        var e = Enroll.LoadOrCreate();
        // Both the host id and the secret must be non-blank; whitespace counts as missing.
        return !string.IsNullOrWhiteSpace(e.OrcHostId) && !string.IsNullOrWhiteSpace(e.OrcHostSecret);
    }

    /// <summary>
    /// True when the persisted SSO sign-in belongs to the account this
    /// machine is paired to — i.e. the login flow has actually happened for
    /// this identity, not just any leftover token from another account.
    /// </summary>
    private bool SsoAllowed()
    {
        // Returns before the enrollment is loaded, so Sso.Current is read only when a sign-in
        // exists.
        if (!Sso.IsSignedIn) return false;
        var e = Enroll.LoadOrCreate();
        var bound = e.AccountId;
        var signedIn = Sso.Current.AccountId;
        if (string.IsNullOrWhiteSpace(bound)) return true; // enrolled before AccountId existed; do not lock out
        // Ordinal comparison, so case matters: a bound id of "Abc" and a signed-in id of "abc" do
        // not match.
        return string.Equals(bound, signedIn, StringComparison.Ordinal);
    }

    /// <summary>
    /// Runs on every navigation: the highlight and title follow the new path, and the status is
    /// re-read.
    /// </summary>
    private void OnLocation(object? s, LocationChangedEventArgs a)
    {
        UpdateTitle();
        Pull();
        StateHasChanged();
    }

    private void UpdateTitle()
    {
        string pageRoute = new Uri(Nav.Uri).AbsolutePath.TrimEnd('/').ToLowerInvariant();
        _remoteNav = pageRoute == "/ui/remote";
        _filesNav = pageRoute == "/ui/files";
        // Only exact paths match, so "/ui/agents/5" is not highlighted and gets the Overview
        // title.
        _agentsNav = pageRoute is "/ui/agents" or "/ui/apps" or "/ui/sessions" or "/ui/history" or "/ui/connect";
        (_title, _subtitle) = pageRoute switch
        {
            "/ui/agents" or "/ui/apps" or "/ui/sessions" or "/ui/history" or "/ui/connect" => ("Agents", "MCP agents, apps, sessions, history, and connect"),
            "/ui/settings" => ("Settings", "FenviNor host, models, and this box"),
            "/ui/remote" => ("Remote", "Pair this node for remote desktop"),
            "/ui/files" => ("Files", "Shared folders for viewer and MCP"),
            _ => ("Overview", "Local agent desktop control")
        };
    }

    /// <summary>
    /// All reads share one try. If any of them throws, the four status flags drop to false, but
    /// _agents keeps its last value because it is not reset in the catch.
    /// </summary>
    private void Pull()
    {
        try
        {
            var snap = Console.Snapshot();
            _agents = snap.EnabledAgentCount;
            _orc = BrabevexOrc.IsConnected;
            // Enabled but paused counts as not ready, matching the labels that offer to resume.
            _remoteReady = Remote.IsEnabled && !Remote.IsPaused;
            _filesOn = Files.IsEnabled;
            _viewer = Viewers.IsRemoteConnected;
        }
        catch
        {
            _orc = false;
            _remoteReady = false;
            _filesOn = false;
            _viewer = false;
        }
    }

    /// <summary>
    /// Services may raise this event off the renderer thread; InvokeAsync marshals it. The argument
    /// is not used, since Pull reads every status again.
    /// </summary>
    private void OnViewerChanged(bool connected) => InvokeAsync(() =>
    {
        Pull();
        StateHasChanged();
    });

    /// <summary>
    /// Here the event's value is stored directly instead of re-reading the service.
    /// </summary>
    private void OnAutoUpdateChanged(bool on) => InvokeAsync(() =>
    {
        _autoUpdate = on;
        StateHasChanged();
    });

    private void ToggleAutoUpdate()
    {
        // Reads AutoEnabled back after setting it, so the button and toast show what the service
        // actually holds.
        Updates.SetAutoEnabled(!Updates.AutoEnabled);
        _autoUpdate = Updates.AutoEnabled;
        ShowToast(_autoUpdate ? "Auto-update on — checks every 15 minutes" : "Auto-update off", "ok");
    }

    private void ToggleRemote()
    {
        // When the policy disables remote, nothing changes and only an error toast is shown.
        if (!Remote.IsEnabled)
        {
            ShowToast("Remote is disabled in policy", "err");
            return;
        }

        Remote.SetPaused(!Remote.IsPaused);
        Pull();
        // The message is chosen from IsPaused as read after the change.
        ShowToast(Remote.IsPaused ? "Remote paused" : "Remote resumed", "ok");
    }

    private void ToggleFiles()
    {
        // Flips the service state, then Pull re-reads it so the icon button and pip agree.
        Files.SetEnabled(!Files.IsEnabled);
        Pull();
        ShowToast(Files.IsEnabled ? "File share on" : "File share off", "ok");
    }

    private void Refresh()
    {
        // Refresh re-reads status and renders through ShowToast; it does not re-check the lock.
        Pull();
        ShowToast("Refreshed", "ok");
    }

    /// <summary>Shows a standard notification that auto-dismisses.</summary>
    public void ShowToast(string message, string kind = "ok")
    {
        _toast = message;
        _toastKind = kind;
        // Cancels the earlier toast's pending dismissal so it cannot clear the new message.
        _toastCts?.Cancel();
        _toastCts = new System.Threading.CancellationTokenSource();
        // A local copy keeps this toast's token in the closure after _toastCts is replaced.
        var cts = _toastCts;
        _ = Task.Run(async () =>
        {
            // After 3200 ms the toast is cleared on the renderer context, but only if the text is
            // unchanged. A cancelled delay throws TaskCanceledException, which is ignored.
            try { await Task.Delay(3200, cts.Token); await InvokeAsync(() =>
            {
                if (_toast == message)
                {
                    _toast = null;
                    StateHasChanged();
                }
            }); }
            catch (TaskCanceledException) { }
        });
        // Renders at once so the toast appears without waiting for another event.
        StateHasChanged();
    }

    /// <summary>
    /// Unhooks the same three handlers and stops the timer. Cancelling the toast source ends any
    /// pending delay, so it does not call InvokeAsync on the removed component.
    /// </summary>
    public void Dispose()
    {
        Nav.LocationChanged -= OnLocation;
        Viewers.Changed -= OnViewerChanged;
        Updates.AutoEnabledChanged -= OnAutoUpdateChanged;
        _timer?.Dispose();
        _toastCts?.Cancel();
        _toastCts?.Dispose();
    }
}
