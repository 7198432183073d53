using System.Buffers;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using Elvitia.Srv.Core.Balancing;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Logging;
using Microsoft.Net.Http.Headers;

namespace Elvitia.Srv.Host.Lead;

/// <summary>
/// The outcome of forwarding one request to a node.
/// </summary>
/// <param name="Status">How the attempt ended.</param>
/// <param name="StatusCode">The status code that was (or would have been) written to the client.</param>
/// <param name="ResponseBytes">Bytes copied back to the client.</param>
/// <param name="UpstreamMicros">How long the node took to answer with its headers (or until it failed).</param>
/// <param name="ResponseStarted">True if the client response was started.</param>
/// <param name="SiteUnavailable">True if the node signalled that the site is not available there.</param>
/// <param name="Upgraded">True if the connection was upgraded and tunnelled.</param>
public readonly record struct ForwardResult(
    ForwardStatus Status,
    int StatusCode,
    long ResponseBytes,
    long UpstreamMicros,
    bool ResponseStarted,
    bool SiteUnavailable = false,
    bool Upgraded = false);

/// <summary>
/// Streams an HTTP request to a node and streams the answer back.
/// </summary>
public sealed class RequestForwarder(
    HttpMessageInvoker invoker,
    ILogger<RequestForwarder> logger)
{
    // Keep-Alive, Proxy-* and Transfer-Encoding never cross a proxy.
    private static readonly HashSet<string> HopByHopHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        HeaderNames.Connection,
        "Keep-Alive",
        "Proxy-Authenticate",
        "Proxy-Authorization",
        "Proxy-Connection",
        HeaderNames.TE,
        HeaderNames.Trailer,
        HeaderNames.TransferEncoding,
        HeaderNames.Upgrade,
    };

    /// <summary>Forwards to the node's registered endpoint.</summary>
    public Task<ForwardResult> ForwardAsync(
        HttpContext context,
        NodeState node,
        TimeSpan timeout,
        CancellationToken cancellationToken,
        bool holdSiteUnavailable = false)
    {
        ArgumentNullException.ThrowIfNull(node);
        context.Items[LeadPipeline.AnsweringNodeKey] = node.Id;
        return ForwardToAsync(context, node.Endpoint, node.Id, timeout, cancellationToken, holdSiteUnavailable);
    }

    /// <summary>
    /// Forwards to an explicit origin, for one shard of one site in a fan-out.
    /// </summary>
    /// <param name="context">The inbound request; its body is streamed straight into the upstream.</param>
    /// <param name="target">The origin to forward to.</param>
    /// <param name="targetName">Human-readable target for logs.</param>
    /// <param name="timeout">Attempt budget; <see cref="TimeSpan.Zero"/> means unbounded.</param>
    /// <param name="cancellationToken">Fires when the client disconnects.</param>
    /// <param name="holdSiteUnavailable">
    /// Suppress a node's signalled "site not available here" answer instead of passing it through,
    /// so the caller can decide what to do from the outcome rather than handing the client a 503.
    /// </param>
    public async Task<ForwardResult> ForwardToAsync(
        HttpContext context,
        Uri target,
        string targetName,
        TimeSpan timeout,
        CancellationToken cancellationToken,
        bool holdSiteUnavailable = false)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(target);

        // Taken before the request is built, so the upstream time covers building it, connecting
        // and waiting for the node's headers.
        long started = Stopwatch.GetTimestamp();

        // Has the client been answered at all? Decides whether a failure can become a status code
        // or has to abort the connection.
        bool responseStarted = false;

        // A WebSocket upgrade is a long-lived bidirectional pipe rather than a normal exchange.
        var upgradeFeature = context.Features.Get<IHttpUpgradeFeature>();
        bool isUpgrade = upgradeFeature is { IsUpgradableRequest: true } &&
                         context.Request.Headers.ContainsKey(HeaderNames.Upgrade);

        // Both a client disconnect and the budget cancel this one token; the catch filters below
        // tell them apart by checking the caller's token.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        // A budget on the request. Long-lived streams - Blazor, SignalR hubs and gRPC - are
        // exempt, and so is an upgraded connection, which idles between messages by design.
        // They still abort when the client disconnects.
        if (timeout > TimeSpan.Zero && !isUpgrade && !IsLongLived(context.Request))
        {
            // A zero or negative timeout leaves the token armed only by the client, so the attempt
            // has no time limit.
            timeoutSource.CancelAfter(timeout);
        }

        var token = timeoutSource.Token;

        try
        {
            using var request = BuildRequest(context, target, isUpgrade);
            using var response = await invoker.SendAsync(request, token).ConfigureAwait(false);
            // Measured once the node's headers are in; time spent copying the body is not
            // included.
            long upstreamMicros = ElapsedMicros(started);

            // The node accepted the upgrade: hand the connection over to a tunnel.
            if (isUpgrade &&
                response.StatusCode == HttpStatusCode.SwitchingProtocols)
            {
                // Only the client token goes in. The budget was never armed for an upgrade, so the
                // tunnel lives until one side closes or the client leaves.
                return await TunnelAsync(context, response, upgradeFeature!, targetName, started, cancellationToken)
                    .ConfigureAwait(false);
            }

            // A node signalling "this site is not available here" is held back for the caller.
            if (holdSiteUnavailable
                && response.StatusCode == HttpStatusCode.ServiceUnavailable
                && response.Headers.Contains("X-Srv-Site-Unavailable"))
            {
                // Nothing has been written to the client, and the node's response is disposed on
                // return, so the caller is still free to answer or try elsewhere.
                return new ForwardResult(
                    ForwardStatus.SiteUnavailable, 503, 0, upstreamMicros, ResponseStarted: false, SiteUnavailable: true);
            }

            bool siteUnavailable = CopyResponseHeaders(response, context);
            context.Response.StatusCode = (int)response.StatusCode;
            // From here a failure can no longer become a clean status code. Headers and status are
            // already set even if Kestrel has not sent them yet.
            responseStarted = true;

            // Copy asynchronously; synchronous writes to the Kestrel response are not used here.
            var upstreamStream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
            long copied = await CopyBodyAsync(upstreamStream, context.Response.Body, token).ConfigureAwait(false);

            // A gRPC method's status and message travel in trailers, not the response head -
            // without this relay every method looks like it succeeded. Must come after the
            // body: until then the collection is read-only.
            CopyTrailers(response, context);

            return new ForwardResult(ForwardStatus.Completed, context.Response.StatusCode, copied, upstreamMicros, responseStarted, siteUnavailable);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // When the client and the budget both fired, this filter reports a client abort. The
            // 499 is only recorded in the result; nothing is written to the client here.
            return new ForwardResult(ForwardStatus.ClientAborted, 499, 0, ElapsedMicros(started), responseStarted);
        }
        catch (OperationCanceledException)
        {
            // Reached only when the budget fired and the client is still connected.
            logger.LogWarning("Request to {Target} exceeded the {Timeout} budget.", targetName, timeout);
            return new ForwardResult(ForwardStatus.TimedOut, StatusCodes.Status504GatewayTimeout, 0, ElapsedMicros(started), responseStarted);
        }
        catch (HttpRequestException ex)
        {
            logger.LogWarning(ex, "{Target} at {Endpoint} failed to answer.", targetName, target);
            return new ForwardResult(ForwardStatus.UpstreamError, StatusCodes.Status502BadGateway, 0, ElapsedMicros(started), responseStarted);
        }
        catch (IOException ex)
        {
            logger.LogWarning(ex, "Stream to {Target} broke mid-response.", targetName);
            // The body may already be partly sent, so no new code is chosen; the result carries
            // whatever status the client response already holds.
            return new ForwardResult(ForwardStatus.UpstreamError, context.Response.StatusCode, 0, ElapsedMicros(started), responseStarted);
        }
    }

    /// <summary>
    /// Completes an upgrade and shovels bytes both ways until one side closes.
    /// </summary>
    /// <remarks>
    /// Strictly in order: the 101 goes out and the socket is handed over before the first byte of
    /// the pipe moves.
    /// </remarks>
    private async Task<ForwardResult> TunnelAsync(
        HttpContext context,
        HttpResponseMessage response,
        IHttpUpgradeFeature upgradeFeature,
        string targetName,
        long started,
        CancellationToken cancellationToken)
    {
        CopyUpgradeHeaders(response, context);

        Stream client;
        try
        {
            client = await upgradeFeature.UpgradeAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException)
        {
            logger.LogWarning(ex, "Could not upgrade the client connection for {Target}.", targetName);
            // Reported as started so the caller does not try to write a status onto a connection
            // that may already be switching protocols.
            return new ForwardResult(ForwardStatus.UpstreamError, StatusCodes.Status502BadGateway, 0, ElapsedMicros(started), ResponseStarted: true);
        }

        // Disposing the client stream on exit closes the connection taken over from Kestrel.
        await using (client)
        {
            await using var upstream = await response.Content
                .ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);

            long bytes = 0;
            try
            {
                // Whichever side closes first ends the tunnel.
                var clientToNode = CopyBodyAsync(client, upstream, cancellationToken);
                // The content stream of a 101 response from HttpClient is both readable and
                // writable, so it serves as the node side of the pipe in both directions.
                var nodeToClient = CopyBodyAsync(upstream, client, cancellationToken);
                var first = await Task.WhenAny(clientToNode, nodeToClient).ConfigureAwait(false);
                // Only the direction that finished first is counted, so the byte total covers one
                // side of the tunnel.
                bytes = await first.ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException)
            {
                logger.LogDebug(ex, "Tunnel to {Target} closed.", targetName);
            }

            // If the tunnel ended with an error, the byte count stays 0.
            return new ForwardResult(ForwardStatus.Upgraded, 101, bytes, ElapsedMicros(started), ResponseStarted: true, Upgraded: true);
        }
    }

    private static bool IsUpgradeHeader(string name) =>
        string.Equals(name, HeaderNames.Connection, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(name, HeaderNames.Upgrade, StringComparison.OrdinalIgnoreCase);

    private static void CopyUpgradeHeaders(HttpResponseMessage response, HttpContext context)
    {
        context.Response.StatusCode = StatusCodes.Status101SwitchingProtocols;

        foreach (var header in response.Headers)
        {
            // Connection and Upgrade are deliberately kept here, because the client needs them to
            // accept the 101.
            if (!IsSiteUnavailableSignal(header.Key))
            {
                context.Response.Headers[header.Key] = header.Value.ToArray();
            }
        }

        foreach (var header in response.Content.Headers)
        {
            if (!IsSiteUnavailableSignal(header.Key))
            {
                context.Response.Headers[header.Key] = header.Value.ToArray();
            }
        }

        // Hijacking reuses this connection for the new protocol; these still describe a body.
        context.Response.Headers.Remove(HeaderNames.ContentLength);
        context.Response.Headers.Remove(HeaderNames.TransferEncoding);
    }

    /// <summary>
    /// Rebuilds the inbound request against the node's URI.
    /// </summary>
    private static HttpRequestMessage BuildRequest(HttpContext context, Uri origin, bool isUpgrade = false)
    {
        // The origin's own path is replaced, not prefixed. UriBuilder prepends '?' to Query, so
        // "?a=1" is trimmed to "a=1" to avoid "??a=1".
        var uri = new UriBuilder(origin)
        {
            Path = context.Request.Path.Value ?? "/",
            Query = context.Request.QueryString.Value?.TrimStart('?') ?? string.Empty,
        }.Uri;

        bool grpc = IsGrpc(context.Request);

        // Native gRPC to a loopback origin goes out as HTTP/2; an upgrade stays on HTTP/1.1.
        bool preferH2 = IsNativeGrpc(context.Request) && !isUpgrade && IsLoopback(origin);

        // With the exact policy there is no fallback. HTTP/2 to a plain-http loopback origin is
        // sent with prior knowledge, and every other request uses HTTP/1.1 only.
        var message = new HttpRequestMessage(new HttpMethod(context.Request.Method), uri)
        {
            Version = preferH2 ? HttpVersion.Version20 : HttpVersion.Version11,
            VersionPolicy = HttpVersionPolicy.RequestVersionExact,
        };

        // Deciding "has a body" from ContentLength alone strips the body off any chunked request.
        bool hasBody = (context.Request.ContentLength is > 0) ||
                       (context.Request.Headers.ContentLength is null);

        // "Content-Length: 0" means no body, and an absent Content-Length (chunked or unknown)
        // means the body is streamed. GET, HEAD, DELETE and TRACE never carry one.
        if (hasBody && CanHaveBody(context.Request.Method))
        {
            // The inbound body is wrapped without buffering, so this request can be sent only
            // once.
            message.Content = new StreamContent(context.Request.Body);
        }

        foreach (var header in context.Request.Headers)
        {
            // An upgrade needs Connection and Upgrade, and a gRPC call needs TE and Trailer,
            // although all four are normally hop-by-hop and therefore stripped.
            if (HopByHopHeaders.Contains(header.Key) &&
                !((isUpgrade && IsUpgradeHeader(header.Key)) || (grpc && IsGrpcHopHeader(header.Key))))
            {
                continue;
            }

            // Headers the request collection rejects belong on the content.
            if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value.ToArray()))
            {
                // Content headers such as Content-Type go onto the content. If there is no
                // content, they are dropped.
                message.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value.ToArray());
            }
        }

        // Sites keying off Host see the same host the browser asked for, not the node address.
        if (context.Request.Host.HasValue)
        {
            // Set after the header loop so it replaces any Host copied there.
            message.Headers.Host = context.Request.Host.Value;
        }

        // Append the client address to any forwarding chain already present.
        var remote = context.Connection.RemoteIpAddress;
        if (remote is not null)
        {
            if (message.Headers.TryGetValues("X-Forwarded-For", out var existing))
            {
                message.Headers.Remove("X-Forwarded-For");
                message.Headers.TryAddWithoutValidation(
                    "X-Forwarded-For", $"{string.Join(", ", existing)}, {remote}");
            }
            else
            {
                message.Headers.TryAddWithoutValidation("X-Forwarded-For", remote.ToString());
            }
        }

        // An inbound X-Forwarded-Proto or X-Forwarded-Host is kept rather than overwritten.
        if (!message.Headers.Contains("X-Forwarded-Proto"))
        {
            message.Headers.TryAddWithoutValidation("X-Forwarded-Proto", context.Request.Scheme);
        }

        if (!message.Headers.Contains("X-Forwarded-Host"))
        {
            if (context.Request.Host.HasValue)
            {
                message.Headers.TryAddWithoutValidation("X-Forwarded-Host", context.Request.Host.Value);
            }
        }

        return message;
    }

    /// <summary>
    /// True when a response is expected to be open-ended and must not be cut off by the request budget.
    /// </summary>
    /// <remarks>
    /// Blazor's circuit traffic and SignalR hubs are long-lived by design - a call that finishes
    /// past the nominal budget is not a hung call, it is a slow one.
    /// </remarks>
    internal static bool IsLongLived(PathString path) => IsLongLivedPath(path.Value);

    /// <summary>
    /// Covers grpc-web as well, since IsGrpc matches every "application/grpc" prefix.
    /// </summary>
    internal static bool IsLongLived(HttpRequest request) =>
        IsLongLivedPath(request.Path.Value) || IsGrpc(request);

    /// <summary>
    /// True for any gRPC call, native or grpc-web.
    /// </summary>
    internal static bool IsGrpc(HttpRequest request)
    {
        var type = request.ContentType;

        // Matches "application/grpc", "application/grpc+proto" and "application/grpc-web".
        return type is not null
            && type.StartsWith("application/grpc", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True for a native gRPC call. grpc-web is the shim carrying gRPC over HTTP/1.1, so the two
    /// are different problems despite sharing a prefix.
    /// </summary>
    internal static bool IsNativeGrpc(HttpRequest request)
    {
        var type = request.ContentType;

        // "application/grpc-web+proto" gives false, and "application/grpc+proto" gives true.
        return type is not null
            && !type.StartsWith("application/grpc-web", StringComparison.OrdinalIgnoreCase)
            && type.StartsWith("application/grpc", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True when <paramref name="origin"/> names this machine.
    /// </summary>
    internal static bool IsLoopback(Uri origin) =>
        origin.IsLoopback || (IPAddress.TryParse(origin.Host, out var ip) && IPAddress.IsLoopback(ip));

    /// <summary>
    /// "/hubs/" needs its trailing slash, so a bare "/hubs" path keeps the budget.
    /// </summary>
    private static bool IsLongLivedPath(string? value) =>
        !string.IsNullOrEmpty(value) &&
        (value.StartsWith("/_blazor", StringComparison.OrdinalIgnoreCase) ||
         value.StartsWith("/hubs/", StringComparison.OrdinalIgnoreCase));

    private static bool IsGrpcHopHeader(string name) =>
        // The two headers that are hop-by-hop in HTTP/1.1 but end-to-end in gRPC.
        string.Equals(name, "TE", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(name, "Trailer", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Copies HTTP/2 response trailers from the node onto the client response.
    /// </summary>
    /// <remarks>
    /// A gRPC method's outcome - OK or not, and the message - rides in trailers the node sends
    /// after the body, and they arrive here on <c>TrailingHeaders</c> rather than
    /// <c>Response.Headers</c>. Missing, a failed method looks successful.
    ///
    /// <c>Trailers</c> is null on an HTTP/1.1 client response and read-only until the body has
    /// been consumed, so this must run after <see cref="CopyBodyAsync"/> or not at all.
    /// </remarks>
    internal static void CopyTrailers(HttpResponseMessage response, HttpContext context)
    {
        var feature = context.Features.Get<IHttpResponseTrailersFeature>();
        if (feature?.Trailers is null || feature.Trailers.IsReadOnly)
        {
            return;
        }

        foreach (var trailer in response.TrailingHeaders)
        {
            if (!IsSiteUnavailableSignal(trailer.Key))
            {
                feature.Trailers[trailer.Key] = trailer.Value.ToArray();
            }
        }
    }

    // The site-unavailable signal is meant for the lead, never for the client.
    private static bool IsSiteUnavailableSignal(string name)
        => string.Equals(name, "X-Srv-Site-Unavailable", StringComparison.OrdinalIgnoreCase);

    private static bool CopyResponseHeaders(HttpResponseMessage response, HttpContext context)
    {
        bool siteUnavailable = false;

        foreach (var header in response.Headers)
        {
            // Only a signal in the response headers sets the flag. In content headers it is just
            // dropped.
            if (string.Equals(header.Key, "X-Srv-Site-Unavailable", StringComparison.OrdinalIgnoreCase))
            {
                siteUnavailable = true;
                continue;
            }

            if (HopByHopHeaders.Contains(header.Key))
            {
                continue;
            }

            context.Response.Headers[header.Key] = header.Value.ToArray();
        }

        foreach (var header in response.Content.Headers)
        {
            if (string.Equals(header.Key, "X-Srv-Site-Unavailable", StringComparison.OrdinalIgnoreCase)
                || HopByHopHeaders.Contains(header.Key))
            {
                continue;
            }

            context.Response.Headers[header.Key] = header.Value.ToArray();
        }

        // Let Kestrel choose the framing of the response itself.
        context.Response.Headers.Remove(HeaderNames.TransferEncoding);
        return siteUnavailable;
    }

    /// <summary>
    /// Copies a stream through a pooled buffer and flushes the destination at the end.
    /// </summary>
    private static async Task<long> CopyBodyAsync(Stream source, Stream destination, CancellationToken token)
    {
        // Rent may return an array larger than 64 KiB, and each read uses the whole array.
        byte[] buffer = ArrayPool<byte>.Shared.Rent(65536);
        long total = 0;

        try
        {
            while (true)
            {
                int read = await source.ReadAsync(buffer, token).ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }

                await destination.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                total += read;
            }

            // Flushed once, after the source ends. An empty source still flushes and returns 0.
            await destination.FlushAsync(token).ConfigureAwait(false);
        }
        finally
        {
            // Returned in the finally block, so a cancelled or failed copy does not keep the
            // pooled array.
            ArrayPool<byte>.Shared.Return(buffer);
        }

        return total;
    }

    private static bool CanHaveBody(string method) =>
        !HttpMethods.IsGet(method) && !HttpMethods.IsHead(method) &&
        !HttpMethods.IsDelete(method) && !HttpMethods.IsTrace(method);

    /// <summary>
    /// 1.5 ms elapsed gives 1500. The fraction below one microsecond is truncated.
    /// </summary>
    private static long ElapsedMicros(long startTimestamp) =>
        (long)Stopwatch.GetElapsedTime(startTimestamp).TotalMicroseconds;
}
