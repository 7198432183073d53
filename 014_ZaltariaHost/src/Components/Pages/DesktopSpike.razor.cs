/*
 * Blazor page that lists the host's screens as still thumbnails and shows one chosen screen
 * full-view, streamed over a WebSocket into a canvas by a JavaScript module. On first render it
 * reads a JSON status endpoint, sorts the reported screens left to right and builds numbered
 * cards. A tile click or key press only stops any current stream and sets `_openIndex`. The next
 * `OnAfterRenderAsync` sees an open view with no connection and starts the stream. When the socket
 * drops, JS calls `NotifySpikeClosed`, which shows a pause dialog and polls the status until the
 * host is no longer paused, then reconnects. `_conn`, `_starting` and `_waitingResume` are shared
 * by these paths so that only one start runs at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Zaltaria.Host.Components.Pages;

/// <summary>
/// Served at this path. The same relative prefix is used for the status, still and socket endpoints
/// below.
/// </summary>
[Route("/ui/desktop-spike")]
public class DesktopSpike : ComponentBase, IAsyncDisposable
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IJSRuntime Js { get; set; } = default!;

    /// <summary>
    /// Taken from the status field "enabled". While false, the refresh button is disabled and the
    /// panel shows only the "off" message.
    /// </summary>
    private bool _enabled;
    private string _error = "";
    /// <summary>
    /// Cache-busting counter appended to every still URL. Raising it changes each img src, so the
    /// browser fetches fresh images.
    /// </summary>
    private int _bust;
    private readonly List<ScreenCard> _screens = new();

    /// <summary>
    /// Zero-based position in `_screens` of the screen shown full-view, or null when no view is
    /// open. It is used directly as a list index while rendering.
    /// </summary>
    private int? _openIndex;
    /// <summary>
    /// Full-view overlay element. It gets focus after a stream starts so that arrow and digit keys
    /// reach `OnFsKey`.
    /// </summary>
    private ElementReference _fs;

    /// <summary>
    /// `_mod` is the imported JS module, loaded once and reused. `_conn` is the handle for the
    /// current stream, and null means no stream is running.
    /// </summary>
    private IJSObjectReference? _mod;
    private IJSObjectReference? _conn;
    /// <summary>
    /// Lets JS call `NotifySpikeClosed`. It is created once on the first stream start and disposed
    /// in `DisposeAsync`.
    /// </summary>
    private DotNetObjectReference<DesktopSpike>? _self;
    /// <summary>
    /// Set while `StartStreamAsync` is awaited. Renders can happen during that await, and without
    /// this flag they would start a second connection.
    /// </summary>
    private bool _starting;
    /// <summary>
    /// True after the socket dropped while a view was open. It shows the pause dialog and keeps
    /// `OnAfterRenderAsync` from reconnecting, leaving that to the polling loop.
    /// </summary>
    private bool _waitingResume;

    /// <summary>
    /// `Index` is the 1-based number after sorting. `X` and `Y` are the screen's bounds origin.
    /// </summary>
    private sealed record ScreenCard(int Index, string Id, string Label, int X, int Y);

    /// <summary>
    /// Renders the panel in this order: the off message, the error, the empty notice, or the grid
    /// of tiles. When a view is open it adds the full-view overlay.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "section");
        __builder.AddAttribute(1, "class", "panel");
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "panel-head");
        __builder.AddMarkupContent(4, "<h2>Displays</h2>\n        ");
        __builder.OpenElement(5, "button");
        __builder.AddAttribute(6, "class", "btn sm");
        __builder.AddAttribute(7, "type", "button");
        __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(8, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Func<System.Threading.Tasks.Task>(RefreshStills)));
        __builder.AddAttribute(9, "disabled", !_enabled);
        __builder.AddContent(10, "Refresh stills");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(11, "\n    ");
        __builder.OpenElement(12, "div");
        __builder.AddAttribute(13, "class", "panel-body");
        if (!_enabled)
        {
            __builder.AddMarkupContent(14, "<p>Spike is off. Set <code>Zaltaria:EnableDesktopSpike</code> to <code>true</code> and restart the host.</p>");
        }
        else if (!string.IsNullOrEmpty(_error))
        {
            __builder.OpenElement(15, "p");
            __builder.AddAttribute(16, "class", "muted");
            __builder.AddContent(17, _error);
            __builder.CloseElement();
        }
        else if (_screens.Count == 0)
        {
            __builder.AddMarkupContent(18, "<p class=\"muted\">No screens reported.</p>");
        }
        else
        {
            __builder.AddMarkupContent(19, "<p class=\"muted\">Left → right in your layout. Screen 1 is the leftmost.</p>\n            ");
            __builder.OpenElement(20, "div");
            __builder.AddAttribute(21, "class", "screen-grid");
            __builder.AddAttribute(22, "style", GridStyle);
            foreach (var g in _screens)
            {
                // `Index` is 1-based, so subtracting one gives the list position. The value is
                // copied into a local so each tile's handler keeps its own value.
                int listIndex = g.Index - 1;
                __builder.OpenElement(23, "button");
                __builder.AddAttribute(24, "class", "screen-tile");
                __builder.AddAttribute(25, "type", "button");
                __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(26, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Func<System.Threading.Tasks.Task>(() => OpenFull(listIndex))));
                __builder.OpenElement(27, "img");
                // Thumbnails are requested with a longest edge of 720.
                __builder.AddAttribute(28, "src", StillUrl(g.Id, 720));
                __builder.AddAttribute(29, "alt", g.Label);
                __builder.CloseElement();
                __builder.AddMarkupContent(30, "\n                        ");
                __builder.OpenElement(31, "span");
                __builder.AddAttribute(32, "class", "screen-tile-cap");
                __builder.AddContent(33, g.Label);
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
    // The overlay's own click closes the view. The bar, the pause scrim, the edge buttons and the
    // canvas stop click propagation, so clicks on them do not close it.
    if (_openIndex is int oi)
    {
        var cur = _screens[oi];
        __builder.OpenElement(34, "div");
        __builder.AddAttribute(35, "class", "screen-fs");
        __builder.AddAttribute(36, "tabindex", "0");
        __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(37, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Func<System.Threading.Tasks.Task>(CloseFull)));
        __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(38, "onkeydown", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, new System.Func<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs, System.Threading.Tasks.Task>(OnFsKey)));
        __builder.AddElementReferenceCapture(39, new System.Action<Microsoft.AspNetCore.Components.ElementReference>(__value => _fs = __value));
        __builder.OpenElement(40, "div");
        __builder.AddAttribute(41, "class", "screen-fs-bar");
        Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 42, "onclick", true);
        __builder.OpenElement(43, "div");
        __builder.AddAttribute(44, "class", "screen-fs-switch");
        __builder.OpenElement(45, "button");
        __builder.AddAttribute(46, "class", "btn sm");
        __builder.AddAttribute(47, "type", "button");
        // Disabled on the first screen. `OpenFull` also ignores an index of -1.
        __builder.AddAttribute(48, "disabled", oi <= 0);
        __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(49, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Func<System.Threading.Tasks.Task>(() => OpenFull(oi - 1))));
        __builder.AddMarkupContent(50, "←");
        __builder.CloseElement();
        for (int o = 0; o < _screens.Count; o++)
        {
            // Copy of the loop variable so each button's handler captures its own index rather
            // than the final value of `o`.
            int idx = o;
            __builder.OpenElement(51, "button");
            __builder.AddAttribute(52, "class", "btn sm " + (idx == oi ? ("primary") : null));
            __builder.AddAttribute(53, "type", "button");
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(54, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Func<System.Threading.Tasks.Task>(() => OpenFull(idx))));
            __builder.AddContent(55, _screens[idx].Index);
            __builder.CloseElement();
        }
        __builder.OpenElement(56, "button");
        __builder.AddAttribute(57, "class", "btn sm");
        __builder.AddAttribute(58, "type", "button");
        __builder.AddAttribute(59, "disabled", oi >= _screens.Count - 1);
        __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(60, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Func<System.Threading.Tasks.Task>(() => OpenFull(oi + 1))));
        __builder.AddMarkupContent(61, "→");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(62, "\n            ");
        __builder.OpenElement(63, "span");
        __builder.AddContent(64, cur.Label);
        __builder.CloseElement();
        __builder.AddMarkupContent(65, "\n            ");
        __builder.OpenElement(66, "button");
        __builder.AddAttribute(67, "class", "btn sm");
        __builder.AddAttribute(68, "type", "button");
        __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(69, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Func<System.Threading.Tasks.Task>(CloseFull)));
        __builder.AddContent(70, "Close");
        __builder.CloseElement();
        __builder.CloseElement();
        // Shown while waiting for resume. Its button closes the whole view, which also clears the
        // wait flag and ends polling.
        if (_waitingResume)
        {
        __builder.OpenElement(71, "div");
        __builder.AddAttribute(72, "class", "pause-dialog-scrim");
        Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 73, "onclick", true);
        __builder.OpenElement(74, "div");
        __builder.AddAttribute(75, "class", "pause-dialog");
        __builder.AddAttribute(76, "role", "alertdialog");
        __builder.AddAttribute(77, "aria-labelledby", "pause-title");
        __builder.AddMarkupContent(78, "<h3 id=\"pause-title\">Connection paused</h3>\n                    ");
        __builder.AddMarkupContent(79, "<p>Remote viewing is paused on this machine. Resume from the ZALTARIA tray menu.</p>\n                    ");
        __builder.OpenElement(80, "button");
        __builder.AddAttribute(81, "class", "btn");
        __builder.AddAttribute(82, "type", "button");
        __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(83, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Func<System.Threading.Tasks.Task>(CloseFull)));
        __builder.AddContent(84, "Close view");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        }
        __builder.OpenElement(85, "div");
        __builder.AddAttribute(86, "class", "screen-fs-stage");
        // An edge arrow appears only when a neighbouring screen exists. Its title shows that
        // neighbour's 1-based number.
        if (oi > 0)
        {
            __builder.OpenElement(87, "button");
            __builder.AddAttribute(88, "class", "screen-fs-edge left");
            __builder.AddAttribute(89, "type", "button");
            __builder.AddAttribute(90, "title", "Screen " + (_screens[oi - 1].Index));
            Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 91, "onclick", true);
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(92, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Func<System.Threading.Tasks.Task>(() => OpenFull(oi - 1))));
            __builder.AddMarkupContent(93, "‹");
            __builder.CloseElement();
        }
        if (oi < _screens.Count - 1)
        {
            __builder.OpenElement(94, "button");
            __builder.AddAttribute(95, "class", "screen-fs-edge right");
            __builder.AddAttribute(96, "type", "button");
            __builder.AddAttribute(97, "title", "Screen " + (_screens[oi + 1].Index));
            Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 98, "onclick", true);
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(99, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Func<System.Threading.Tasks.Task>(() => OpenFull(oi + 1))));
            __builder.AddMarkupContent(100, "›");
            __builder.CloseElement();
        }
        // The JS module finds this canvas by the id "spike-canvas", passed in `StartStreamAsync`,
        // so the two must match.
        __builder.OpenElement(101, "canvas");
        __builder.AddAttribute(102, "id", "spike-canvas");
        __builder.AddAttribute(103, "class", "screen-fs-canvas");
        Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 104, "onclick", true);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }
    }

    /// <summary>
    /// With one to four screens, the grid gets that many equal columns, for example 3 gives
    /// repeat(3, minmax(0, 1fr)). With more screens, the stylesheet alone decides the layout.
    /// </summary>
    private string GridStyle =>
        _screens.Count is > 0 and <= 4
            ? $"grid-template-columns: repeat({_screens.Count}, minmax(0, 1fr));"
            : "";

    /// <summary>
    /// The first render loads the status and re-renders. After every render, a stream starts if a
    /// view is open with no connection, no start in progress and no pending resume. This is how an
    /// index set by `OpenFull` becomes a stream: the handler's re-render brings control here.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool first)
    {
        if (first)
        {
            await LoadStatusAsync();
            await InvokeAsync(StateHasChanged);
        }

        if (_openIndex is { } && _conn is null && !_starting && !_waitingResume)
        {
            // The flag is cleared in the finally block, so a throwing start does not block later
            // attempts.
            _starting = true;
            try
            {
                await StartStreamAsync(_screens[_openIndex.Value].Id);
                try
                {
                    // A failed focus is ignored; the stream keeps running without keyboard focus.
                    await _fs.FocusAsync();
                }
                catch
                {
                    /* ignore */
                }
            }
            finally
            {
                _starting = false;
            }
        }
    }

    /// <summary>
    /// Fetches the status JSON from the app's base URI and sets `_enabled`, `_error` and
    /// `_screens`. Any exception, such as a network failure, bad JSON or a missing `screenId`, is
    /// stored as `_error`. Because the list is cleared only after parsing finishes, a failure
    /// leaves the previous screens in place.
    /// </summary>
    private async Task LoadStatusAsync()
    {
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri(Nav.BaseUri) };
            var json = await http.GetStringAsync("ui/desktop-spike/status");
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A missing "enabled" field counts as false.
            _enabled = root.TryGetProperty("enabled", out var en) && en.GetBoolean();
            _error = "";
            if (root.TryGetProperty("error", out var er))
                _error = er.GetString() ?? "";

            var raw = new List<(string id, string gdi, bool primary, int x, int y, int w, int h)>();
            if (root.TryGetProperty("screens", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var s in arr.EnumerateArray())
                {
                    // `GetProperty` throws when `screenId` is absent, which fails the whole load
                    // into `_error`. The other screen fields are optional.
                    var id = s.GetProperty("screenId").GetString() ?? "";
                    var gdi = s.TryGetProperty("gdiDeviceName", out var gd) ? gd.GetString() ?? "" : "";
                    var primary = s.TryGetProperty("isPrimary", out var p) && p.GetBoolean();
                    // Missing bounds fields stay at 0, so a screen with no bounds sorts as if at
                    // the origin and is labelled 0×0.
                    int x = 0, y = 0, w = 0, h = 0;
                    if (s.TryGetProperty("bounds", out var b) && b.ValueKind == JsonValueKind.Object)
                    {
                        if (b.TryGetProperty("x", out var bx)) x = bx.GetInt32();
                        if (b.TryGetProperty("y", out var by)) y = by.GetInt32();
                        if (b.TryGetProperty("width", out var bw)) w = bw.GetInt32();
                        if (b.TryGetProperty("height", out var bh)) h = bh.GetInt32();
                    }

                    raw.Add((id, gdi, primary, x, y, w, h));
                }
            }

            _screens.Clear();
            // Sorts by x, then by y, and numbers the screens from 1. Screens at x=1920, x=-1280
            // and x=0 become Screens 3, 1 and 2. The GDI name is read but not kept. A label looks
            // like "Screen 2 · primary · 2560×1440".
            foreach (var ((id, _, primary, x, y, w, h), index) in raw.OrderBy(s => s.x).ThenBy(s => s.y).Select((s, i) => (s, i)))
            {
                var human = index + 1;
                var suffix = primary ? " · primary" : "";
                _screens.Add(new ScreenCard(human, id, $"Screen {human}{suffix} · {w}×{h}", x, y));
            }
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
    }

    /// <summary>
    /// The id is URL-escaped. The `_` parameter carries the bust counter so each refresh yields a
    /// new URL.
    /// </summary>
    private string StillUrl(string id, int edge) =>
        $"ui/desktop-spike/still?screenId={Uri.EscapeDataString(id)}&maxEdge={edge}&_={_bust}";

    /// <summary>
    /// Bumps the counter before reloading, so the rebuilt tiles point at new still URLs.
    /// </summary>
    private async Task RefreshStills()
    {
        _bust++;
        await LoadStatusAsync();
    }

    /// <summary>
    /// An out-of-range index is ignored, for example ArrowLeft on the first screen gives -1. The
    /// current stream is stopped before the index changes, so the following render sees `_conn`
    /// null and starts the newly chosen screen.
    /// </summary>
    private async Task OpenFull(int index)
    {
        if (index < 0 || index >= _screens.Count)
            return;
        await StopAsync();
        _openIndex = index;
    }

    /// <summary>
    /// The wait flag is cleared first. Setting the index to null last also ends any
    /// `ReconnectWhenResumedAsync` loop.
    /// </summary>
    private async Task CloseFull()
    {
        _waitingResume = false;
        await StopAsync();
        _openIndex = null;
    }

    /// <summary>
    /// ArrowLeft and ArrowRight move by one screen. The keys 1 to 9 jump to that screen number, so
    /// '3' opens index 2. A digit beyond the screen count is dropped by `OpenFull`, and '0' is not
    /// handled.
    /// </summary>
    private async Task OnFsKey(KeyboardEventArgs e)
    {
        if (_openIndex is not { } cur)
            return;

        switch (e.Key)
        {
            case "ArrowLeft":
                await OpenFull(cur - 1);
                return;
            case "ArrowRight":
                await OpenFull(cur + 1);
                return;
        }

        if (e.Key is { Length: 1 } k && k[0] is >= '1' and <= '9')
        {
            var human = int.Parse(e.Key);
            await OpenFull(human - 1);
        }
    }

    /// <summary>
    /// Builds an absolute socket URL with a longest edge of 1600 and 12 frames per second, then
    /// swaps the scheme: https becomes wss and http becomes ws. It imports the module on first use
    /// and passes the URL, the canvas id and the .NET reference to `connectSpike`, keeping the
    /// returned handle as `_conn`.
    /// </summary>
    private async Task StartStreamAsync(string screenId)
    {
        var abs = Nav.ToAbsoluteUri($"ui/desktop-spike/ws?screenId={Uri.EscapeDataString(screenId)}" +
                                    "&maxEdge=1600&maxFps=12");
        var wsUrl = abs.ToString().Replace("https://", "wss://", StringComparison.OrdinalIgnoreCase)
            .Replace("http://", "ws://", StringComparison.OrdinalIgnoreCase);

        _mod ??= await Js.InvokeAsync<IJSObjectReference>("import", "./js/desktop-spike.js");
        _self ??= DotNetObjectReference.Create(this);
        _conn = await _mod.InvokeAsync<IJSObjectReference>(
            "connectSpike", wsUrl, "spike-canvas", _self);
    }

    /// <summary>Called from JS when the spike socket drops (e.g. tray pause).</summary>
    [JSInvokable]
    public async Task NotifySpikeClosed()
    {
        // The socket is gone, so the handle is dropped first. If the view is already closed,
        // nothing else happens. Otherwise the pause dialog is rendered through `InvokeAsync`, and
        // polling is started without awaiting it.
        _conn = null;
        if (_openIndex is null)
            return;

        _waitingResume = true;
        await InvokeAsync(StateHasChanged);
        _ = ReconnectWhenResumedAsync();
    }

    /// <summary>
    /// Polls every 400 ms for as long as a view is open; closing the view ends the loop. Once the
    /// host reports not paused, it clears the wait flag and starts the stream on the component's
    /// dispatcher. The conditions are re-checked there because the view or connection may have
    /// changed during the awaits.
    /// </summary>
    private async Task ReconnectWhenResumedAsync()
    {
        while (_openIndex is not null)
        {
            var paused = await FetchPausedAsync();
            if (!paused)
            {
                _waitingResume = false;
                await InvokeAsync(async () =>
                {
                    if (_openIndex is { } oi && _conn is null && !_starting)
                        await StartStreamAsync(_screens[oi].Id);
                    StateHasChanged();
                });
                break;
            }

            await Task.Delay(400);
        }
    }

    /// <summary>
    /// Reads only the "paused" field from the same status endpoint. Any failure returns true, so an
    /// unreachable host keeps the page waiting instead of reconnecting.
    /// </summary>
    private async Task<bool> FetchPausedAsync()
    {
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri(Nav.BaseUri) };
            var json = await http.GetStringAsync("ui/desktop-spike/status");
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.TryGetProperty("paused", out var p) && p.GetBoolean();
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Calls the module-level disconnect, then closes and disposes the connection handle. Each step
    /// ignores its own failure, so teardown always reaches `_conn = null`. It does nothing when no
    /// module or connection exists.
    /// </summary>
    private async Task StopAsync()
    {
        if (_mod is not null)
        {
            try { await _mod.InvokeVoidAsync("disconnectSpike"); }
            catch { /* ignore */ }
        }

        if (_conn is not null)
        {
            try { await _conn.InvokeVoidAsync("close"); }
            catch { /* ignore */ }
            try { await _conn.DisposeAsync(); }
            catch { /* ignore */ }
            _conn = null;
        }
    }

    /// <summary>
    /// Disposes the JS-callable reference and clears the open index so any polling loop exits, then
    /// stops the stream.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _self?.Dispose();
        _self = null;
        _openIndex = null;
        await StopAsync();
    }
}
