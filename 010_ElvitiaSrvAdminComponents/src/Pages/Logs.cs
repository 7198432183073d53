/*
 * Blazor page that lists recent log entries from the admin gateway, filtered by site, minimum
 * level, channel and text, and reloads whenever a filter changes. Filters are held as strings
 * bound to the selects and input, and ReloadAsync turns them into a LogQuery capped at 300
 * entries. The Live toggle starts a background loop that reloads quietly every two seconds; its
 * CancellationTokenSource is cancelled when the toggle turns off or the page is disposed. Clearing
 * takes two clicks: the first sets _confirmClear, the second runs ClearAsync. Any reload resets
 * that confirmation.
 */
using Elvitia.Srv.Abstractions.Admin;
using Elvitia.Srv.Abstractions.Sites;
using Elvitia.Srv.Admin.Components.Services;
using Elvitia.Srv.Admin.Components.Shared;
using Elvitia.Srv.Sdk;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Elvitia.Srv.Admin.Components.Pages;

/// <summary>
/// Recent logs from issues across deployments (stdout/stderr, browser console, HTTP
/// errors, and platform warnings) — the operator's "something's wrong, what?" view.
/// Optional live polling refreshes every two seconds.
/// </summary>
[Route("/logs")]
public class Logs : ComponentBase, IDisposable
{
    [Inject] private IAdminGateway Gateway { get; set; } = null!;

    /// <summary>
    /// Starts true so the PageState child gets the loading flag before the first fetch finishes.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Disables the clear and cancel buttons while ClearAsync is running.
    /// </summary>
    private bool _busy;
    private bool _confirmClear;
    private string _siteId = string.Empty;
    /// <summary>
    /// Must be a LogLevel name, because ReloadAsync parses it with Enum.Parse&lt;LogLevel&gt;.
    /// </summary>
    private string _level = "Information";
    /// <summary>
    /// Empty means all channels and is sent as a null Kind.
    /// </summary>
    private string _kind = string.Empty;
    private string _contains = string.Empty;
    private string? _error;
    private IReadOnlyList<LogEntry> _entries = Array.Empty<LogEntry>();
    private IReadOnlyList<Site> _sites = Array.Empty<Site>();
    private bool _live;
    /// <summary>
    /// Non-null only while a live loop is running. The page owns it and disposes it on toggle-off
    /// or in Dispose.
    /// </summary>
    private CancellationTokenSource? _liveCts;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Logs — Srv")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.AddMarkupContent(4, "<h1>Logs</h1>\n");
        builder.AddMarkupContent(5, "<p class=\"srv-sub\">App stdout/stderr, browser console lines, HTTP 4xx/5xx, and platform warnings. Kept 7 days. Sites post to <code>/.elvitia/logs</code>; include <code>/.elvitia/logs.js</code> for the browser collector.</p>\n\n");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "srv-actions");
        builder.AddAttribute(8, "style", "margin-bottom:1rem");

        builder.OpenElement(9, "select");
        builder.AddAttribute(10, "style", "width:auto");
        builder.AddAttribute(11, "value", _siteId);
        // Stores the chosen option, then re-queries. SetUpdatesAttributeName tells the renderer
        // the browser changes "value" itself, so the rendered value stays in sync.
        builder.AddAttribute(12, "onchange", ChangeThenRefresh(value => _siteId = value));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(13, "option");
        // An empty value maps to an empty _siteId, which ReloadAsync and ClearAsync send as null.
        builder.AddAttribute(14, "value");
        builder.AddContent(15, "All sites");
        builder.CloseElement();
        foreach (var site in _sites)
        {
            builder.OpenElement(16, "option");
            builder.AddAttribute(17, "value", site.Id);
            builder.AddContent(18, site.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(19, "\n\n    ");

        builder.OpenElement(20, "select");
        builder.AddAttribute(21, "style", "width:auto");
        builder.AddAttribute(22, "value", _level);
        builder.AddAttribute(23, "onchange", ChangeThenRefresh(value => _level = value));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(24, "option");
        // These values must match LogLevel names exactly, since Enum.Parse is case-sensitive by
        // default and is not guarded here.
        builder.AddAttribute(25, "value", "Trace");
        builder.AddContent(26, "Trace and up");
        builder.CloseElement();
        builder.AddMarkupContent(27, "\n        ");
        builder.OpenElement(28, "option");
        builder.AddAttribute(29, "value", "Information");
        builder.AddContent(30, "Information and up");
        builder.CloseElement();
        builder.AddMarkupContent(31, "\n        ");
        builder.OpenElement(32, "option");
        builder.AddAttribute(33, "value", "Warning");
        builder.AddContent(34, "Warning and up");
        builder.CloseElement();
        builder.AddMarkupContent(35, "\n        ");
        builder.OpenElement(36, "option");
        builder.AddAttribute(37, "value", "Error");
        builder.AddContent(38, "Errors only");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(39, "\n\n    ");

        builder.OpenElement(40, "select");
        builder.AddAttribute(41, "style", "width:auto");
        builder.AddAttribute(42, "value", _kind);
        builder.AddAttribute(43, "onchange", ChangeThenRefresh(value => _kind = value));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(44, "option");
        builder.AddAttribute(45, "value");
        builder.AddContent(46, "All channels");
        builder.CloseElement();
        builder.AddMarkupContent(47, "\n        ");
        builder.OpenElement(48, "option");
        // These values must match LogKind names, for the same Enum.Parse reason as the level
        // options.
        builder.AddAttribute(49, "value", "Stdout");
        builder.AddContent(50, "stdout");
        builder.CloseElement();
        builder.AddMarkupContent(51, "\n        ");
        builder.OpenElement(52, "option");
        builder.AddAttribute(53, "value", "Stderr");
        builder.AddContent(54, "stderr");
        builder.CloseElement();
        builder.AddMarkupContent(55, "\n        ");
        builder.OpenElement(56, "option");
        builder.AddAttribute(57, "value", "Browser");
        builder.AddContent(58, "browser");
        builder.CloseElement();
        builder.AddMarkupContent(59, "\n        ");
        builder.OpenElement(60, "option");
        builder.AddAttribute(61, "value", "Access");
        builder.AddContent(62, "access 4xx/5xx");
        builder.CloseElement();
        builder.AddMarkupContent(63, "\n        ");
        builder.OpenElement(64, "option");
        builder.AddAttribute(65, "value", "Platform");
        builder.AddContent(66, "platform");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(67, "\n\n    ");

        builder.OpenElement(68, "input");
        builder.AddAttribute(69, "type", "text");
        builder.AddAttribute(70, "placeholder", "contains…");
        builder.AddAttribute(71, "style", "width:auto;min-width:200px");
        builder.AddAttribute(72, "value", _contains);
        // A text input's change event fires on blur or Enter, not on each keystroke, so typing
        // does not trigger a reload per character.
        builder.AddAttribute(73, "onchange", ChangeThenRefresh(value => _contains = value));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(74, "\n\n    ");

        builder.OpenElement(75, "button");
        builder.AddAttribute(76, "class", "srv-btn");
        builder.AddAttribute(77, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshAsync));
        builder.AddContent(78, "Refresh");
        builder.CloseElement();
        builder.AddMarkupContent(79, "\n    ");
        builder.OpenElement(80, "button");
        builder.AddAttribute(81, "class", "srv-btn");
        builder.AddAttribute(82, "type", "button");
        builder.AddAttribute(83, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleLiveAsync));
        builder.AddContent(84, _live ? "Live on" : "Live");
        builder.CloseElement();

        // Two-step clear: the first click only swaps in the confirm and cancel buttons.
        if (!_confirmClear)
        {
            builder.OpenElement(85, "button");
            builder.AddAttribute(86, "class", "srv-btn danger");
            builder.AddAttribute(87, "type", "button");
            builder.AddAttribute(88, "disabled", _busy);
            builder.AddAttribute(89, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _confirmClear = true));
            // The label follows the site filter because ClearAsync clears the selected site, or
            // everything when none is chosen.
            builder.AddContent(90, string.IsNullOrEmpty(_siteId) ? "Clear all logs" : "Clear this site");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(91, "button");
            builder.AddAttribute(92, "class", "srv-btn danger");
            builder.AddAttribute(93, "type", "button");
            builder.AddAttribute(94, "disabled", _busy);
            builder.AddAttribute(95, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearAsync));
            builder.AddContent(96, string.IsNullOrEmpty(_siteId) ? "Yes, clear everything" : "Yes, clear this site");
            builder.CloseElement();
            builder.AddMarkupContent(97, "\n        ");
            builder.OpenElement(98, "button");
            builder.AddAttribute(99, "class", "srv-btn");
            builder.AddAttribute(100, "type", "button");
            builder.AddAttribute(101, "disabled", _busy);
            builder.AddAttribute(102, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _confirmClear = false));
            builder.AddContent(103, "Cancel");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(104, "\n\n");

        // Passes the loading, error and empty flags with the entry list as ChildContent; PageState
        // decides which of them to display.
        builder.OpenComponent<PageState>(105);
        builder.AddComponentParameter(106, "Loading", _loading);
        builder.AddComponentParameter(107, "Error", _error);
        builder.AddComponentParameter(108, "Empty", _entries.Count == 0);
        builder.AddComponentParameter(109, "EmptyMessage", "No matching log lines.");
        builder.AddAttribute(110, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(111, "div");
            content.AddAttribute(112, "class", "srv-log");
            foreach (var entry in _entries)
            {
                content.OpenElement(113, "div");
                content.AddAttribute(114, "class", "srv-log-entry");
                content.OpenElement(115, "span");
                content.AddAttribute(116, "class", "ts");
                content.AddContent(117, Format.Stamp(entry.TimestampUtc));
                content.CloseElement();
                content.AddMarkupContent(118, "\n                ");
                content.OpenElement(119, "span");
                // The class is built from the enum name, e.g. Warning gives "lvl-Warning".
                content.AddAttribute(120, "class", "lvl-" + entry.Level.ToString());
                content.AddContent(121, (object)entry.Level);
                content.CloseElement();
                content.AddMarkupContent(122, "\n                ");
                content.OpenElement(123, "span");
                content.AddAttribute(124, "class", "src");
                content.AddContent(125, (object)entry.Kind);
                content.AddContent(126, " ");
                content.AddContent(127, entry.Source ?? "-");
                content.CloseElement();
                content.AddMarkupContent(128, "\n                ");
                content.OpenElement(129, "pre");
                content.AddAttribute(130, "class", "srv-log-msg");
                content.AddContent(131, entry.Message);
                content.CloseElement();
                content.CloseElement();
            }
            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds a change handler that stores the new value, with a null value becoming an empty
    /// string, then awaits a full reload.
    /// </summary>
    private EventCallback<ChangeEventArgs> ChangeThenRefresh(Action<string> assign) =>
        EventCallback.Factory.Create<ChangeEventArgs>(this, async e =>
        {
            assign(e.Value?.ToString() ?? string.Empty);
            await RefreshAsync();
        });

    /// <summary>
    /// A failed site list is replaced by an empty one, so the logs still load and only the site
    /// dropdown loses its options.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try { _sites = await Gateway.ListSitesAsync(); }
        catch (Exception ex) when (ex is SrvApiException or HttpRequestException) { _sites = Array.Empty<Site>(); }
        await RefreshAsync();
    }

    /// <summary>
    /// Button refreshes are non-quiet, so they show the loading state.
    /// </summary>
    private Task RefreshAsync() => ReloadAsync();

    private async Task ToggleLiveAsync()
    {
        // The flag flips first, and any existing source is cancelled and dropped before a new one
        // may be created, so turning Live on does not reuse an old token.
        _live = !_live;
        if (_liveCts is not null)
        {
            await _liveCts.CancelAsync();
            _liveCts.Dispose();
            _liveCts = null;
        }

        if (!_live)
            return;

        _liveCts = new CancellationTokenSource();
        var token = _liveCts.Token;
        // Fire-and-forget: the loop runs until its token is cancelled and nothing awaits it.
        _ = RunLiveAsync(token);
    }

    private async Task RunLiveAsync(CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                // A quiet reload leaves _loading false so the list is not replaced by the loading
                // state every tick. InvokeAsync is needed because this loop is not an event
                // handler, so the re-render must be dispatched to the renderer.
                await ReloadAsync(quiet: true);
                await InvokeAsync(StateHasChanged);
                // Cancellation during the delay throws OperationCanceledException, which ends the
                // loop below. A cancel during a reload is seen at the next check or delay.
                await Task.Delay(2000, token);
            }
        }
        catch (OperationCanceledException)
        {
            /* live polling stopped */
        }
    }

    private async Task ReloadAsync(bool quiet = false)
    {
        if (!quiet)
            _loading = true;
        _error = null;
        // Drops a pending "Yes, clear" on any reload, so a filter change or live tick cannot leave
        // a stale confirmation aimed at a different site.
        _confirmClear = false;

        try
        {
            // Example: site "", level "Warning", kind "Browser", contains "  " gives SiteId null,
            // MinLevel Warning, Kind Browser, Contains null, Limit 300.
            _entries = await Gateway.LogsAsync(new LogQuery
            {
                SiteId = string.IsNullOrEmpty(_siteId) ? null : _siteId,
                MinLevel = Enum.Parse<LogLevel>(_level),
                Kind = string.IsNullOrEmpty(_kind) ? null : Enum.Parse<LogKind>(_kind),
                Contains = string.IsNullOrWhiteSpace(_contains) ? null : _contains,
                Limit = 300
            });
        }
        catch (Exception ex) when (ex is SrvApiException or HttpRequestException)
        {
            _error = ex.Message;
        }
        finally
        {
            // Runs even after a failure, so the error is not left behind the loading state.
            _loading = false;
        }
    }

    /// <summary>
    /// On success the confirmation closes and a normal reload follows. On failure _confirmClear
    /// stays set, so the user can retry or cancel.
    /// </summary>
    private async Task ClearAsync()
    {
        _busy = true;
        _error = null;
        try
        {
            await Gateway.ClearLogsAsync(string.IsNullOrEmpty(_siteId) ? null : _siteId);
            _confirmClear = false;
            await ReloadAsync();
        }
        catch (Exception ex) when (ex is SrvApiException or HttpRequestException)
        {
            _error = ex.Message;
            // The reload did not run on this path, so the flag is cleared here to keep the page
            // out of its loading state while the error shows.
            _loading = false;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Stops the live loop when the page goes away. Synchronous Cancel is used because Dispose
    /// cannot await.
    /// </summary>
    public void Dispose()
    {
        _liveCts?.Cancel();
        _liveCts?.Dispose();
        _liveCts = null;
    }
}
