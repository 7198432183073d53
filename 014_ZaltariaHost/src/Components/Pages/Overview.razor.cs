/*
 * Renders the /ui landing page: metric cards, the host's listen, MCP and config locations,
 * quick-action buttons, and a getting-started checklist while agents or apps are missing. All
 * displayed values come from one snapshot field. OnInitialized takes it from the operator console
 * and a timer refreshes it every five seconds, going through InvokeAsync before it redraws. The
 * copy button writes the listen URL to the browser clipboard through JS interop and swaps its
 * label for a moment. Dispose stops the timer so the refresh ends with the page.
 */
using Zaltaria.Host.Components.Shared;
using Zaltaria.Host.Ui;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Zaltaria.Host.Components.Pages;

[Route("/ui")]
public class Overview : ComponentBase, IDisposable
{
    [Inject] private IJSRuntime Js { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private OperatorConsole Console { get; set; } = null!;

    /// <summary>
    /// Read by every render; OnInitialized assigns it before the first render and the timer
    /// callback replaces it.
    /// </summary>
    private HostSnapshot _s;
    private string _copyLabel = "Copy URL";
    /// <summary>
    /// Kept only so Dispose can stop the periodic refresh; null until OnInitialized runs.
    /// </summary>
    private System.Threading.Timer? _timer;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "metrics");
        // Each AddMetric call takes five sequence numbers, seq through seq+4. Starting at 2, 8, 14
        // and 20 keeps the ranges apart, and the next literal, 26, stays clear; resizing the
        // helper means respacing these starts.
        AddMetric(builder, 2, "Agents", _s.EnabledAgentCount.ToString(), "enabled", "mint");
        AddMetric(builder, 8, "Apps", _s.EnabledAppCount.ToString(), "allowlisted", "blue");
        AddMetric(builder, 14, "Uptime", FmtUptime(_s.UptimeSeconds), "this process", "amber");
        AddMetric(builder, 20, "Build", _s.Version, "UTC stamp", "mint");
        builder.CloseElement();

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "split");

        builder.OpenElement(28, "section");
        builder.AddAttribute(29, "class", "panel");
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "panel-head");
        builder.AddMarkupContent(32, "<h2>Host</h2>\n            ");
        builder.OpenElement(33, "button");
        builder.AddAttribute(34, "class", "btn");
        builder.AddAttribute(35, "type", "button");
        builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyListen));
        builder.AddContent(37, _copyLabel);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "panel-body stack");

        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "kv");
        // Only this tag sets a Tone; the MCP and config tags use the component's default.
        builder.OpenComponent<Tag>(43);
        builder.AddComponentParameter(44, "Tone", "blue");
        builder.AddAttribute(45, "ChildContent", (RenderFragment)(b => b.AddContent(46, "listen")));
        builder.CloseComponent();
        builder.OpenElement(48, "code");
        builder.AddAttribute(49, "class", "mono");
        builder.AddContent(50, _s.ListenUrl);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(52, "div");
        builder.AddAttribute(53, "class", "kv");
        builder.OpenComponent<Tag>(54);
        builder.AddAttribute(55, "ChildContent", (RenderFragment)(b => b.AddContent(56, "MCP")));
        builder.CloseComponent();
        builder.OpenElement(58, "code");
        builder.AddAttribute(59, "class", "mono");
        builder.AddContent(60, _s.McpUrl);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(62, "div");
        builder.AddAttribute(63, "class", "kv");
        builder.OpenComponent<Tag>(64);
        builder.AddAttribute(65, "ChildContent", (RenderFragment)(b => b.AddContent(66, "config")));
        builder.CloseComponent();
        builder.OpenElement(68, "code");
        builder.AddAttribute(69, "class", "mono");
        builder.AddContent(70, _s.ConfigRoot);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(72, "section");
        builder.AddAttribute(73, "class", "panel");
        builder.AddMarkupContent(74, "<div class=\"panel-head\"><h2>Quick actions</h2></div>\n        ");
        builder.OpenElement(75, "div");
        builder.AddAttribute(76, "class", "panel-body actions-col");
        // Each nav button also spans five sequence numbers, here 77–81, 83–87 and 89–93, which
        // leaves 94 free for the callout below.
        AddNavButton(builder, 77, "btn primary block", "New agent", "/ui/agents");
        AddNavButton(builder, 83, "btn block", "Approve app", "/ui/apps");
        AddNavButton(builder, 89, "btn ghost block", "MCP setup", "/ui/connect");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        // The callout stays until both lists have entries. It tests the lists' Count, not the
        // enabled counts shown in the metric cards.
        if (_s.Agents.Count == 0 || _s.Apps.Count == 0)
        {
            builder.OpenElement(94, "section");
            builder.AddAttribute(95, "class", "panel callout");
            builder.OpenElement(96, "div");
            builder.AddAttribute(97, "class", "panel-body");
            builder.AddMarkupContent(98, "<h2 class=\"callout-title\">Getting started</h2>\n            ");
            builder.OpenElement(99, "ol");
            builder.AddAttribute(100, "class", "steps");

            builder.OpenElement(101, "li");
            // A finished step gets the done class; an unfinished one gets an empty class.
            builder.AddAttribute(102, "class", _s.Agents.Count > 0 ? "done" : "");
            builder.AddMarkupContent(103, "<strong>Create an agent</strong>\n                    ");
            builder.AddMarkupContent(104, "<span>Issue a bearer token for Cursor, Claude, Codex, or Grok.</span>");
            builder.CloseElement();

            builder.OpenElement(106, "li");
            builder.AddAttribute(107, "class", _s.Apps.Count > 0 ? "done" : "");
            builder.AddMarkupContent(108, "<strong>Approve apps</strong>\n                    ");
            builder.AddMarkupContent(109, "<span>Only allowlisted processes can be automated.</span>");
            builder.CloseElement();

            builder.AddMarkupContent(111, "<li><strong>Connect via MCP</strong>\n                    <span>Paste the config from Connect into your client.</span></li>");

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    private static void AddMetric(RenderTreeBuilder builder, int seq, string label, string value, string hint, string accent)
    {
        builder.OpenComponent<MetricCard>(seq);
        builder.AddComponentParameter(seq + 1, "Label", label);
        builder.AddComponentParameter(seq + 2, "Value", value);
        builder.AddComponentParameter(seq + 3, "Hint", hint);
        builder.AddComponentParameter(seq + 4, "Accent", accent);
        builder.CloseComponent();
    }

    private void AddNavButton(RenderTreeBuilder builder, int seq, string cssClass, string text, string href)
    {
        builder.OpenElement(seq, "button");
        builder.AddAttribute(seq + 1, "class", cssClass);
        builder.AddAttribute(seq + 2, "type", "button");
        // Each quick-action button goes to the page its label names.
        builder.AddAttribute(seq + 3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo(href)));
        builder.AddContent(seq + 4, text);
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        _s = Console.Snapshot();
        // Timer callbacks run on a thread-pool thread, so InvokeAsync moves the update onto the
        // component's dispatcher before StateHasChanged. The first tick comes after five seconds
        // because the initial snapshot was just taken.
        _timer = new System.Threading.Timer(_ => _ = InvokeAsync(() =>
        {
            _s = Console.Snapshot();
            StateHasChanged();
        }), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
    }

    private async Task CopyListen()
    {
        try
        {
            // Any failure of the interop call, for instance the browser refusing clipboard access,
            // goes to the catch block and shows "Copy failed".
            await Js.InvokeVoidAsync("navigator.clipboard.writeText", _s.ListenUrl);
            _copyLabel = "Copied";
            // The explicit render shows the temporary label while the handler is still waiting;
            // the reset to "Copy URL" appears when the handler's task completes and the event
            // callback renders again.
            StateHasChanged();
            await Task.Delay(1500);
            _copyLabel = "Copy URL";
        }
        catch
        {
            _copyLabel = "Copy failed";
            StateHasChanged();
            await Task.Delay(1500);
            _copyLabel = "Copy URL";
        }
    }

    /// <summary>
    /// Whole hours, minutes and seconds are split from the seconds count, and only the two largest
    /// units are shown: 3725 gives "1h 2m", 125 gives "2m 5s" and 42 gives "42s".
    /// </summary>
    private static string FmtUptime(long sec)
    {
        var h = sec / 3600;
        var m = (sec % 3600) / 60;
        var s = sec % 60;
        return h > 0 ? $"{h}h {m}m" : m > 0 ? $"{m}m {s}s" : $"{s}s";
    }

    /// <summary>
    /// Stops the five-second refresh once the component is removed.
    /// </summary>
    public void Dispose() => _timer?.Dispose();
}
