/*
 * Shows two status links, inbound and outbound, and keeps them current. SampleAsync builds a
 * MailIoLights from three checks: whether an InboundSmtpServer service resolves, a TCP probe of
 * the outbound endpoint, and the worst queue state read from the store. ApplyLights stores the
 * result in Lights, which BuildRenderTree reads for CSS classes and tooltips. One sample is taken
 * during initialization. After the first interactive render, a four-second timer loop resamples
 * and re-renders until DisposeAsync cancels it.
 */
using Elvitia.Mail.Smtp;
using System.Net.Sockets;
using Elvitia.Mail.Store;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Elvitia.Mail.Host.Components.Layout;

/// <summary>Inbox and outbox glyphs for everyone; clicks open admin telemetry.</summary>
[MailIoStrip.InteractiveServerRenderModeAttribute]
public class MailIoStrip : ComponentBase, IAsyncDisposable
{
    [Inject] private IServiceProvider Services { get; set; } = default!;
    [Inject] private ServeOptions Options { get; set; } = default!;
    [Inject] private MailboxStore Store { get; set; } = default!;

    /// <summary>
    /// Shared with LoopAsync; disposing it in DisposeAsync also ends the loop's wait.
    /// </summary>
    private readonly PeriodicTimer _timer = new(TimeSpan.FromSeconds(4));
    private Task? _loop;
    private CancellationTokenSource _cts = new();

    /// <summary>
    /// Picks the link target in BuildRenderTree: admins go to /admin/traffic, everyone else to
    /// /admin.
    /// </summary>
    [Parameter] public bool Admin { get; set; }

    /// <summary>
    /// This is what the strip shows before the first sample finishes: inbound down, outbound
    /// omitted.
    /// </summary>
    internal MailIoLights Lights { get; private set; } = new("down", "omitted");

    protected override async Task OnInitializedAsync()
    {
        var lights = await SampleAsync().ConfigureAwait(false);
        // The await above does not resume on the render context, so the assignment goes back
        // through InvokeAsync.
        await InvokeAsync(() => ApplyLights(lights));
    }

    protected override void OnAfterRender(bool firstRender)
    {
        // A prerendered page is not interactive, so the polling loop starts once, on the first
        // interactive render only.
        if (firstRender && RendererInfo.IsInteractive)
        {
            _loop = LoopAsync(_cts.Token);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first ends the pending WaitForNextTickAsync with OperationCanceledException.
        // The loop can then finish before the token source is disposed at the end.
        await _cts.CancelAsync().ConfigureAwait(false);
        _timer.Dispose();
        if (_loop is not null)
        {
            try
            {
                // Awaiting the loop means no sample or InvokeAsync is still running after
                // disposal. Cancellation is the expected way it ends.
                await _loop.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }

        _cts.Dispose();
    }

    private async Task LoopAsync(CancellationToken cancellationToken)
    {
        // Cancellation and a disposed timer both count as a normal stop. Any other exception ends
        // the stored task.
        try
        {
            // Each tick takes a sample off the render thread, then applies it and re-renders
            // inside InvokeAsync. A disposed timer makes this return false, which also ends the
            // loop.
            while (await _timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
            {
                var lights = await SampleAsync().ConfigureAwait(false);
                await InvokeAsync(() =>
                {
                    ApplyLights(lights);
                    StateHasChanged();
                });
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
    }

    internal void ApplyLights(MailIoLights lights) => Lights = lights;

    internal async Task RefreshAsync()
        => ApplyLights(await SampleAsync());

    internal async Task<MailIoLights> SampleAsync()
    {
        // Inbound counts as up when the service can be resolved at all; no connection is tried.
        var inboundUp = Services.GetService(typeof(InboundSmtpServer)) is not null;
        var outbound = await ProbeOutboundAsync(Options).ConfigureAwait(false);
        var worst = MailIoStatus.QueueWorst(Store.Database);
        return MailIoStatus.Combine(inboundUp, outbound, worst);
    }

    /// <summary>
    /// Probes <c>OutboundProxy</c> first, then <c>DeliverySink</c>. If that target is omitted, the arrow stays off.
    /// </summary>
    internal static Task<string> ProbeOutboundAsync(ServeOptions options)
        => ProbeOutboundAsync(options, TimeSpan.FromSeconds(2));

    internal static async Task<string> ProbeOutboundAsync(ServeOptions options, TimeSpan timeout)
    {
        // OutboundProxy is used whenever it parses as host:port. DeliverySink is tried only when
        // OutboundProxy is blank or malformed, and it reuses the same out variables. If neither
        // parses, the result is "omitted".
        if (TryEndpoint(options.OutboundProxy, out var host, out var port)
            || TryEndpoint(options.DeliverySink, out host, out port))
        {
            var ok = await ReachableAsync(host, port, timeout).ConfigureAwait(false);
            return ok ? "up" : "down";
        }

        return "omitted";
    }

    /// <summary>
    /// The tooltip depends only on the state; the direction is just the prefix. For example,
    /// ("Outbound", "down") gives "Outbound — not reachable", and "omitted" or any unknown state
    /// gives "not configured".
    /// </summary>
    internal static string Title(string direction, string state) => (direction, state) switch
    {
        (_, "up") => $"{direction} — healthy",
        (_, "down") => $"{direction} — not reachable",
        (_, "deferred") => $"{direction} — deferred",
        (_, "queued") => $"{direction} — queued",
        (_, "bounced") => $"{direction} — bounced",
        _ => $"{direction} — not configured"
    };

    private static bool TryEndpoint(string? value, out string host, out int port)
    {
        host = "";
        port = 0;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // The last colon splits host from port, so "[::1]:25" gives host "[::1]" and port 25. A
        // colon at the start or end is rejected, and so is a port that is not a number or is 0 or
        // below.
        var colon = value.LastIndexOf(':');
        if (colon <= 0 || colon == value.Length - 1)
        {
            return false;
        }

        host = value[..colon];
        return int.TryParse(value[(colon + 1)..], out port) && port > 0;
    }

    private static async Task<bool> ReachableAsync(string host, int port, TimeSpan timeout)
    {
        try
        {
            using var cts = new CancellationTokenSource(timeout);
            // IP literals, with brackets removed, connect using a socket of the matching address
            // family. Anything else is passed to ConnectAsync as a host name, still bounded by the
            // same timeout.
            if (System.Net.IPAddress.TryParse(UnwrapBrackets(host), out var address))
            {
                using var tcp = new TcpClient(address.AddressFamily);
                await tcp.ConnectAsync(new System.Net.IPEndPoint(address, port), cts.Token).ConfigureAwait(false);
                return tcp.Connected;
            }

            using var named = new TcpClient();
            await named.ConnectAsync(host, port, cts.Token).ConfigureAwait(false);
            return named.Connected;
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException or ObjectDisposedException or ArgumentOutOfRangeException or IOException)
        {
            // Refused, unreachable, timed-out and invalid-port attempts count as down. Exceptions
            // of other types are not caught here.
            return false;
        }
    }

    /// <summary>
    /// "[::1]" becomes "::1". A string shorter than two characters, or one not wrapped at both
    /// ends, is returned unchanged.
    /// </summary>
    private static string UnwrapBrackets(string host)
        => host.Length >= 2 && host[0] == '[' && host[^1] == ']'
            ? host[1..^1]
            : host;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var href = Admin ? "/admin/traffic" : "/admin";

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mail-io");
        builder.AddAttribute(2, "role", "group");
        builder.AddAttribute(3, "aria-label", "Inbound and outbound status");

        builder.OpenElement(4, "a");
        // The state is added as a second CSS class, for example "mail-io-in up", so styling
        // follows the state.
        builder.AddAttribute(5, "class", "mail-io-in " + Lights.Inbound);
        builder.AddAttribute(6, "href", href);
        builder.AddAttribute(7, "title", Title("Inbound", Lights.Inbound));
        builder.AddMarkupContent(8, "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 16 16\" width=\"16\" height=\"16\" aria-hidden=\"true\"><path fill=\"currentColor\" d=\"M8 2v8.2L5.4 7.6 4.3 8.7 8 12.4l3.7-3.7-1.1-1.1L9 10.2V2zM3 13h10v1.5H3z\"></path></svg>\n        ");
        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "visually-hidden");
        builder.AddContent(11, "Inbound ");
        builder.AddContent(12, Lights.Inbound);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(13, "\n    ");

        builder.OpenElement(14, "a");
        builder.AddAttribute(15, "class", "mail-io-out " + Lights.Outbound);
        builder.AddAttribute(16, "href", href);
        builder.AddAttribute(17, "title", Title("Outbound", Lights.Outbound));
        builder.AddMarkupContent(18, "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 16 16\" width=\"16\" height=\"16\" aria-hidden=\"true\"><path fill=\"currentColor\" d=\"M8 14V5.8l2.6 2.6 1.1-1.1L8 3.6 4.3 7.3l1.1 1.1L7 5.8V14zM3 1.5h10V3H3z\"></path></svg>\n        ");
        builder.OpenElement(19, "span");
        builder.AddAttribute(20, "class", "visually-hidden");
        builder.AddContent(21, "Outbound ");
        builder.AddContent(22, Lights.Outbound);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Applies interactive server rendering through an attribute on the class; the timer loop
    /// depends on this.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
