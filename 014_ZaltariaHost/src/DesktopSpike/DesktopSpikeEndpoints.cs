/*
 * Exposes a desktop viewer on the management listener: a status route describing screens, a
 * single-frame JPEG route, and a WebSocket route that streams capture frames. Each route first
 * rejects non-loopback callers and then answers as disabled unless DesktopSpikeOptions enables it.
 * The socket route checks DesktopRemoteGate before upgrading and registers the viewer with
 * RemoteSessionTracker for the socket's lifetime. It runs the capture loop alongside
 * WatchClientCloseAsync, and both share one cancellation source, so a client close, request abort
 * or gate abort stops the capture loop.
 */
using System.IO;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using Zaltaria.Abstractions.Desktop;
using Zaltaria.Contracts;
using Zaltaria.Host.Api;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Options;

namespace Zaltaria.Host.DesktopSpike;

/// <summary>
/// Read-only desktop viewer endpoints on the loopback management listener.
/// JPEG frames only — no remote input.
/// </summary>
public static class DesktopSpikeEndpoints
{
    /// <summary>
    /// Uses camel-case names and enum strings and omits null properties; applied to the successful
    /// status body.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    public static IEndpointRouteBuilder MapDesktopSpike(this IEndpointRouteBuilder app)
    {
        app.MapGet("/ui/desktop-spike/status", GetStatus);
        app.MapGet("/ui/desktop-spike/still", GetStill);
        app.MapGet("/ui/desktop-spike/ws", AcceptSocket);
        return app;
    }

    private static async Task<IResult> GetStatus(
        HttpContext http,
        IDisplayDesktop desktop,
        IOptions<DesktopSpikeOptions> options,
        DesktopRemoteGate remote,
        CancellationToken ct)
    {
        // Remote callers get 403 with a JSON error, while the disabled case below still returns
        // 200, so a client can tell "off" apart from "forbidden".
        if (!ManagementApi.IsLoopback(http))
        {
            return Results.Json(new { error = "loopback_only" }, statusCode: 403);
        }

        if (!options.Value.EnableDesktopSpike)
        {
            return Results.Json(new { enabled = false, screenIds = Array.Empty<object>() });
        }

        try
        {
            var layout = await desktop.GetLayoutAsync(ct).ConfigureAwait(false);
            // Screens are numbered from 1, left to right and then top to bottom by their bounds,
            // so display numbers follow the physical arrangement; e.g. screens at X=1920 and X=0
            // become displays 2 and 1.
            var screens = layout.Screens
                .OrderBy(s => s.Bounds.X).ThenBy(s => s.Bounds.Y)
                .Select((s, i) => new
                {
                    display = i + 1,
                    screenId = s.ScreenId,
                    bounds = s.Bounds,
                    scaleFactor = s.ScaleFactor,
                    deviceName = s.GdiDeviceName,
                    primary = s.IsPrimary,
                });
            return Results.Json(new
            {
                enabled = true,
                paused = remote.IsPaused,
                layoutGeneration = layout.LayoutGeneration,
                virtualBounds = layout.VirtualBounds,
                screens,
            }, Json);
        }
        catch (Exception ex)
        {
            // Layout failures still answer 200 with enabled=true and the exception message, so the
            // caller sees the feature is on but unavailable.
            return Results.Json(new { enabled = true, error = ex.Message, screenIds = Array.Empty<object>() });
        }
    }

    private static async Task<IResult> GetStill(
        HttpContext http,
        IDisplayDesktop desktop,
        IOptions<DesktopSpikeOptions> options,
        CancellationToken ct)
    {
        if (!ManagementApi.IsLoopback(http))
        {
            return Results.Json(new { error = "loopback_only" }, statusCode: 403);
        }

        if (!options.Value.EnableDesktopSpike)
        {
            return Results.NotFound();
        }

        // An empty screenId is passed through as-is, and maxEdge defaults to 960 when missing or
        // non-numeric. An empty or null capture becomes 503 no_frame.
        var screenId = http.Request.Query["screenId"].ToString();
        var maxEdge = int.TryParse(http.Request.Query["maxEdge"], out var edge) ? edge : 960;
        var jpeg = await desktop.CaptureJpegAsync(screenId, maxEdge, ct).ConfigureAwait(false);
        if (jpeg is { Length: > 0 })
        {
            return Results.File(jpeg, "image/jpeg");
        }

        return Results.Json(new { error = "no_frame" }, statusCode: 503);
    }

    private static byte[]? FlattenJpeg(ZaltariaMediaMessage msg)
    {
        if (msg.Rects.Count == 0)
        {
            return null;
        }

        if (msg.Rects.Count == 1)
        {
            return msg.Rects[0].Bytes;
        }

        var total = msg.Rects.Sum(r => r.Bytes.Length);
        var buf = new byte[total];
        var offset = 0;
        foreach (var r in msg.Rects)
        {
            Buffer.BlockCopy(r.Bytes, 0, buf, offset, r.Bytes.Length);
            offset += r.Bytes.Length;
        }

        return buf;
    }

    /// <summary>
    /// Streams capture frames over a WebSocket, keeping a cached logical layout. Only polls when absent or stale.
    /// </summary>
    private static async Task AcceptSocket(
        HttpContext http,
        IDisplayDesktop desktop,
        IOptions<DesktopSpikeOptions> options,
        RemoteSessionTracker sessions,
        DesktopRemoteGate remote)
    {
        // Each rejection sets a status before any upgrade, so only loopback, enabled, genuine
        // WebSocket requests reach AcceptWebSocketAsync.
        if (!ManagementApi.IsLoopback(http))
        {
            http.Response.StatusCode = StatusCodes.Status403Forbidden;
            return;
        }

        if (!options.Value.EnableDesktopSpike)
        {
            http.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        if (!http.WebSockets.IsWebSocketRequest)
        {
            http.Response.StatusCode = StatusCodes.Status400BadRequest;
            await http.Response.WriteAsync("Expected WebSocket upgrade.");
            return;
        }

        var query = http.Request.Query;
        var screenId = query["screenId"].ToString();
        // Here maxEdge defaults to 0 rather than 960, and maxFps defaults to 20; an empty screenId
        // yields an empty id list in the capture request.
        var maxEdge = int.TryParse(query["maxEdge"], out var edge) ? edge : 0;
        var maxFps = int.TryParse(query["maxFps"], out var fps) ? fps : 20;
        var ids = string.IsNullOrWhiteSpace(screenId) ? [] : new[] { screenId };
        // The gate is checked before accepting, so a paused or disabled remote gets a plain 503
        // response instead of an opened socket.
        if (remote.IsPaused || !remote.IsEnabled)
        {
            http.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
            await http.Response.WriteAsync("desktop remote paused");
            return;
        }

        using var ws = await http.WebSockets.AcceptWebSocketAsync();
        // BeginViewer runs only after a successful accept and is paired with EndViewer in the
        // finally block, so the tracker stays balanced even if sending throws.
        sessions.BeginViewer();
        // Linked to the request abort and the gate's abort token; the close watcher also cancels
        // it, so any of the three ends the capture enumeration.
        using var run = CancellationTokenSource.CreateLinkedTokenSource(http.RequestAborted, remote.AbortToken);
        // Started without awaiting, so client messages are drained while frames are sent.
        var watchClose = WatchClientCloseAsync(ws, run);

        try
        {
            var request = new CaptureSessionRequest(ids, maxEdge, maxFps, "jpeg");
            try
            {
                DisplayLayout? cachedLayout = null;
                var lastLayoutPoll = DateTimeOffset.MinValue;
                await foreach (var msg in desktop.SubscribeCaptureAsync(request, run.Token).ConfigureAwait(false))
                {
                    if (ws.State != WebSocketState.Open || run.IsCancellationRequested)
                    {
                        break;
                    }

                    try
                    {
                        // A layout carried on the frame wins; otherwise the cache is refreshed
                        // when it is empty or at least 2 seconds old. E.g. frames without a layout
                        // at 0 s, 1 s and 2.5 s trigger polls only at 0 s and 2.5 s.
                        if (msg.Layout is { } frameLayout)
                        {
                            cachedLayout = frameLayout;
                        }
                        else if (cachedLayout is null || DateTimeOffset.UtcNow - lastLayoutPoll >= TimeSpan.FromSeconds(2))
                        {
                            cachedLayout = await desktop.GetLayoutAsync(http.RequestAborted).ConfigureAwait(false);
                            // The poll time advances only after a successful poll, so a failed
                            // poll is retried on the next frame while the old cache stays.
                            lastLayoutPoll = DateTimeOffset.UtcNow;
                        }
                    }
                    catch
                    {
                        // keep last good cache
                    }

                    var proto = MediaProtoMapper.ToProto(msg);
                    // Frames without their own layout are sent with the cached one, so every
                    // message carries a layout once any is known.
                    if (proto.Layout is null && cachedLayout is not null)
                    {
                        proto.Layout = MediaProtoMapper.ToProto(cachedLayout);
                    }

                    // Each frame is one complete binary message; a send cancelled by run.Token
                    // reaches the OperationCanceledException handler and ends the loop quietly.
                    await ws.SendAsync(
                        new ArraySegment<byte>(MediaSpikeJson.ToBinary(proto)),
                        WebSocketMessageType.Binary,
                        endOfMessage: true,
                        run.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
            }

            // Cancelling first ends the watcher's pending ReceiveAsync, so awaiting it below does
            // not hang when capture ended on its own.
            run.Cancel();
            try
            {
                await watchClose.ConfigureAwait(false);
            }
            catch
            {
                // ignore close watcher errors during capture teardown
            }

            // The socket is closed only if still open, so one the client already closed or aborted
            // is left alone; CancellationToken.None is used because run is already cancelled.
            if (ws.State == WebSocketState.Open)
            {
                await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "end", CancellationToken.None);
            }
        }
        finally
        {
            sessions.EndViewer();
        }
    }

    /// <summary>
    /// Reads and discards client messages through a small buffer until a close frame, a socket
    /// error or cancellation. The finally block cancels run, so a client disconnect also stops the
    /// capture loop.
    /// </summary>
    private static async Task WatchClientCloseAsync(WebSocket ws, CancellationTokenSource run)
    {
        var buf = new byte[16];
        try
        {
            while (ws.State == WebSocketState.Open && !run.IsCancellationRequested)
            {
                var result = await ws.ReceiveAsync(new ArraySegment<byte>(buf), run.Token).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    break;
                }

                if (result.CloseStatus.HasValue)
                {
                    break;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (WebSocketException)
        {
        }
        finally
        {
            run.Cancel();
        }
    }

}
