/*
 * Renders a remote-access control page that shows the signed-in account, this machine's name and
 * the remote pause state, plus buttons that flip the gate's pause, agent-permission and
 * full-control flags. On initialization it loads or creates the node enrollment and saves a
 * default display name when none is stored. It then starts a 500 ms timer that re-reads the mux
 * frame rate and re-renders. The click handlers and the timer both go through PullFps, which sets
 * the text, hint and accent fields that BuildRenderTree passes to the metric card. Dispose stops
 * the timer.
 */
using Zaltaria.Abstractions.Desktop;
using Zaltaria.Host.Orc;
using Zaltaria.Sso;
using Zaltaria.Host.Components.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Zaltaria.Host.Components.Pages;

/// <summary>Simple remote gate — pause/resume, MCP agent permission, and live FPS.</summary>
[Route("/ui/remote")]
public class Remote : ComponentBase, IDisposable
{
    /// <summary>Shared mux FPS counter; polled on a timer.</summary>
    [Inject] OrcMuxStatus Mux { get; set; } = default!;

    [Inject] ElvitiaSsoService Sso { get; set; } = default!;

    [Inject] DesktopRemoteGate Gate { get; set; } = default!;
    [Inject] NodeEnrollmentStore Enroll { get; set; } = default!;

    /// <summary>
    /// Starts as a fresh instance so the field is never null, then OnInitialized replaces it with
    /// the loaded or created enrollment.
    /// </summary>
    NodeEnrollment _enr = new();
    string _hostName = "";
    string _fpsText = "0.0";
    string _fpsHint = "frame updates / sec";
    string _fpsAccent = "amber";
    Timer? _timer;

    /// <summary>
    /// Sequence numbers are fixed literals tied to each source position so the renderer can match
    /// elements across renders. The conditional blocks keep their own ranges (14–23 and 54), so
    /// showing or hiding them does not shift the numbers of anything else.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Frames-sent metric card
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "metrics");
        builder.OpenComponent<MetricCard>(2);
        builder.AddComponentParameter(3, "Label", "Frames Sent");
        builder.AddComponentParameter(4, "Value", _fpsText);
        builder.AddComponentParameter(5, "Hint", _fpsHint);
        builder.AddComponentParameter(6, "Accent", _fpsAccent);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(7, "\n\n");

        // Remote desktop panel
        builder.OpenElement(8, "section");
        builder.AddAttribute(9, "class", "panel");
        builder.AddMarkupContent(10, "<div class=\"panel-head\"><h2>Remote desktop</h2></div>\n    ");
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "panel-body stack-lg");
        builder.AddMarkupContent(13,
            "<p class=\"lede\">\n            This machine belongs to the Elvitia account below. Who can remote in is not the whole account —\n            manage it on <a href=\"https://portal.example/access\">portal.example/access</a>.\n        </p>");

        // The account and user lines appear only when signed in. A blank or whitespace name is
        // replaced by a generic phrase rather than rendering an empty bold tag.
        if (Sso.IsSignedIn)
        {
            var session = Sso.Current;
            var accountName = string.IsNullOrWhiteSpace(session.AccountName)
                ? "your Elvitia account"
                : session.AccountName;
            var userName = string.IsNullOrWhiteSpace(session.UserName)
                ? "a member of this account"
                : session.UserName;

            builder.OpenElement(14, "p");
            builder.AddContent(15, "Account: ");
            builder.OpenElement(16, "strong");
            builder.AddContent(17, accountName);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(18, "\n            ");
            builder.OpenElement(19, "p");
            builder.AddAttribute(20, "class", "muted tiny");
            builder.AddContent(21, "You are signed in as ");
            builder.AddContent(22, userName);
            builder.AddContent(23, ".");
            builder.CloseElement();
        }

        builder.OpenElement(24, "p");
        builder.AddContent(25, "This computer: ");
        builder.OpenElement(26, "strong");
        builder.AddContent(27, _hostName);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(28, "\n        ");

        builder.OpenElement(29, "p");
        builder.AddContent(30, "Remote paused: ");
        builder.OpenElement(31, "strong");
        // Gate flags are read live during each render, so the page shows whatever the gate holds
        // at the last click or timer tick, including changes made elsewhere.
        builder.AddContent(32, Gate.IsPaused ? "yes" : "no");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(33, "\n        ");

        // Pause / resume
        builder.OpenElement(34, "button");
        builder.AddAttribute(35, "class", "btn primary");
        builder.AddAttribute(36, "type", "button");
        builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePause));
        builder.AddContent(38, Gate.IsPaused ? "Resume remote" : "Pause remote");
        builder.CloseElement();
        builder.AddMarkupContent(39, "\n        ");

        // Agents on other hosts
        builder.OpenElement(40, "p");
        builder.OpenElement(41, "button");
        builder.AddAttribute(42, "class", "btn sm");
        builder.AddAttribute(43, "type", "button");
        builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAgents));
        builder.AddContent(45, Gate.AllowAgents
            ? "Stop MCP agents on other hosts"
            : "Allow MCP agents on other hosts to control approved apps");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(46, "\n        ");

        // Full control for agents
        builder.OpenElement(47, "p");
        builder.OpenElement(48, "button");
        builder.AddAttribute(49, "class", "btn sm");
        builder.AddAttribute(50, "type", "button");
        builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleFullControl));
        builder.AddAttribute(52, "title",
            "One switch: screenshot, mouse, keyboard, move/resize, and launch on every approved app, ignoring per-app toggles");
        builder.AddContent(53, Gate.AgentFullControl
            ? "Turn off full control for agents on other hosts"
            : "Give MCP agents on other hosts full control of approved apps");
        builder.CloseElement();
        // The extra note is emitted only while full control is on, inside the same paragraph as
        // its button.
        if (Gate.AgentFullControl)
        {
            builder.AddMarkupContent(54,
                "<span class=\"muted tiny\"> Full control is on — includes opening approved apps.</span>");
        }
        builder.CloseElement();
        builder.AddMarkupContent(55, "\n        ");

        builder.AddMarkupContent(56,
            "<p class=\"muted tiny\">\n            When that is on (and remote is not paused), an approved agent connected to any ZALTARIA host in this Elvitia account can list, screenshot, click, and type into apps you approved here. They call <code>zaltaria_list_hosts</code> then pass this machine’s hostId to <code>zaltaria_list_apps</code> / <code>zaltaria_launch_app</code> / <code>zaltaria_screenshot_window</code> / mouse and keyboard tools.\n        </p>\n        ");
        builder.AddMarkupContent(57,
            "<p class=\"foot-note\">Viewer: <a href=\"http://127.0.0.1:17380/\">http://127.0.0.1:17380/</a></p>");
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // Runs once per component instance, before the first render, so _hostName is set before
        // BuildRenderTree reads it.
        _enr = Enroll.LoadOrCreate();
        // A blank or whitespace display name falls back to the machine name plus " ZALTARIA", e.g.
        // "DESK01 ZALTARIA".
        _hostName = string.IsNullOrWhiteSpace(_enr.DisplayName)
            ? Environment.MachineName + " ZALTARIA"
            : _enr.DisplayName;
        // Tests the loaded name again, not _hostName, so Save is called only when the stored
        // display name was blank and the generated fallback has to be written back.
        if (string.IsNullOrWhiteSpace(_enr.DisplayName))
        {
            _enr.DisplayName = _hostName;
            Enroll.Save(_enr);
        }

        // Called once synchronously so the first render shows a real frame rate instead of waiting
        // for the first timer tick.
        PullFps();
        // The timer callback runs off the renderer's context, so it goes through InvokeAsync
        // before touching fields and calling StateHasChanged. The returned task is discarded. The
        // first tick comes after 500 ms and then every 500 ms.
        _timer = new Timer(_ =>
        {
            _ = InvokeAsync(() =>
            {
                PullFps();
                StateHasChanged();
            });
        }, null, TimeSpan.FromMilliseconds(500), TimeSpan.FromMilliseconds(500));
    }

    void TogglePause()
    {
        // The handler refreshes the hint right away so the card matches the new pause state. The
        // event callback, bound to this component, triggers the re-render itself.
        Gate.SetPaused(!Gate.IsPaused);
        PullFps();
    }

    void ToggleFullControl()
    {
        Gate.SetAgentFullControl(!Gate.AgentFullControl);
        PullFps();
    }

    void ToggleAgents()
    {
        Gate.SetAllowAgents(!Gate.AllowAgents);
        PullFps();
    }

    /// <summary>
    /// Pause is checked before connection, so a paused and disconnected mux shows "paused — not
    /// sending" in amber, not rose. When running and connected, the accent is mint only when fps is
    /// above zero, otherwise amber. The value always uses one decimal, e.g. 29.96 becomes "30.0".
    /// </summary>
    void PullFps()
    {
        var fps = Mux.FramesPerSecond;
        _fpsText = fps.ToString("0.0");

        if (Gate.IsPaused)
        {
            _fpsHint = "paused — not sending";
            _fpsAccent = "amber";
            return;
        }

        if (!Mux.IsConnected)
        {
            _fpsHint = "mux disconnected";
            _fpsAccent = "rose";
            return;
        }

        _fpsHint = "frame updates / sec";
        _fpsAccent = fps > 0 ? "mint" : "amber";
    }

    /// <summary>
    /// The null-conditional covers disposal before OnInitialized has created the timer.
    /// </summary>
    public void Dispose() => _timer?.Dispose();
}
