/*
 * Answers the HTTP requests that cluster nodes send to a lead: enrollment, joining, heartbeats,
 * config polling, node listing, health probes, log batches, and downloads of bundle and release
 * archives. TryHandleAsync is the single entry point. It matches path and method, hands the
 * request to one private handler, and returns false for anything it does not own so the caller can
 * pass it on. Handlers share a few helpers: ReadAsync turns malformed JSON into null, and
 * WriteAsync and WriteProblemAsync emit JSON bodies. Both download paths fill an on-disk cache by
 * streaming into a uniquely named partial file that is then moved into place. Join decisions come
 * from the node registry, with one refresh of approved enrollments before a join is refused.
 */
using System.Buffers;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Elvitia.Srv.Abstractions.Admin;
using Elvitia.Srv.Abstractions.Config;
using Elvitia.Srv.Abstractions.Control;
using Elvitia.Srv.Abstractions.Json;
using Elvitia.Srv.Core.Membership;
using Elvitia.Srv.Host.Logging;
using Elvitia.Srv.Host.Node;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;

namespace Elvitia.Srv.Host.Lead;

/// <summary>
/// The control plane's node-facing API.
/// </summary>
public sealed class LeadControlApi
{
    /// <summary>
    /// Characters refused in a bundle id: both path separators, a colon, any dot and NUL. Refusing
    /// them keeps the id from leaving the cache directory or carrying its own extension before
    /// ".zip" is appended. SearchValues precomputes the set for the span search in BundleAsync.
    /// </summary>
    private static readonly SearchValues<char> InvalidIdChars = SearchValues.Create("/\\:.\0");
    /// <summary>
    /// Collaborators are assigned once in the constructor and only read afterwards. The runtime
    /// supplies the current config snapshot and the version that config, enroll, join and heartbeat
    /// responses use.
    /// </summary>
    private SrvRuntime runtime;
    private NodeRegistry registry;
    private EnrollmentBook enrollments;
    private ApprovedEnrollmentSync approvals;
    private SrvOptions options;
    private IBundleSource bundles;
    private IUpdateSource updates;
    private IHttpClientFactory httpClientFactory;
    private TcpRelayService relay;
    private HostLogBuffer logs;
    private ILogger<LeadControlApi> logger;

    /// <summary>Creates the API.</summary>
    public LeadControlApi(
        SrvRuntime runtime,
        NodeRegistry registry,
        EnrollmentBook enrollments,
        ApprovedEnrollmentSync approvals,
        SrvOptions options,
        IBundleSource bundles,
        IUpdateSource updates,
        IHttpClientFactory httpClientFactory,
        TcpRelayService relay,
        HostLogBuffer logs,
        ILogger<LeadControlApi> logger)
    {
        this.runtime = runtime;
        this.registry = registry;
        this.enrollments = enrollments;
        this.approvals = approvals;
        this.options = options;
        this.bundles = bundles;
        this.updates = updates;
        this.httpClientFactory = httpClientFactory;
        this.relay = relay;
        this.logs = logs;
        this.logger = logger;
    }

    /// <summary>Handles the request when it is part of the control surface. Returns false otherwise.</summary>
    public async Task<bool> TryHandleAsync(HttpContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // An empty path becomes "/", which matches no case or prefix below, so such a request
        // returns false.
        var path = context.Request.Path.Value ?? "/";
        // Each case's when clause checks the method. A known path with the wrong method, such as
        // GET /control/enroll, skips its case and falls to the prefix checks, where it matches
        // nothing and false is returned.
        switch (path)
        {
            case "/control/enroll" when HttpMethods.IsPost(context.Request.Method):
                await EnrollAsync(context).ConfigureAwait(false);
                return true;
            case "/control/join" when HttpMethods.IsPost(context.Request.Method):
                await JoinAsync(context).ConfigureAwait(false);
                return true;
            case "/control/heartbeat" when HttpMethods.IsPost(context.Request.Method):
                await HeartbeatAsync(context).ConfigureAwait(false);
                return true;
            case "/control/config" when HttpMethods.IsGet(context.Request.Method):
                await ConfigAsync(context).ConfigureAwait(false);
                return true;
            case "/control/nodes" when HttpMethods.IsGet(context.Request.Method):
                await NodesAsync(context).ConfigureAwait(false);
                return true;
            // The health probe has no method guard, so it answers any method. Its headers report
            // whether the TCP relay listener is bound and, when set, the relay's last error.
            case "/health":
                context.Response.StatusCode = (int)HttpStatusCode.OK;
                context.Response.Headers["X-Srv-Tcp-Relay-Bound"] = relay.TcpRelayBound ? "1" : "0";
                var relayError = relay.LastError;
                if (relayError is not null)
                {
                    context.Response.Headers["X-Srv-Tcp-Relay-Error"] = AsciiHeader(relayError);
                }

                await context.Response.WriteAsync("ok").ConfigureAwait(false);
                return true;
            case "/control/updates/current" when HttpMethods.IsGet(context.Request.Method):
                await CurrentUpdateAsync(context).ConfigureAwait(false);
                return true;
            case "/control/logs" when HttpMethods.IsPost(context.Request.Method):
                await IngestLogsAsync(context).ConfigureAwait(false);
                return true;
        }

        // Only GET reaches the archive prefixes; a POST to /control/bundles/x returns false.
        if (!HttpMethods.IsGet(context.Request.Method))
        {
            return false;
        }
        if (path.StartsWith("/control/bundles/", StringComparison.Ordinal))
        {
            // The remainder after the prefix is the id, so "/control/bundles/web-1" passes
            // "web-1".
            await BundleAsync(context, path["/control/bundles/".Length..]).ConfigureAwait(false);
            return true;
        }
        // A GET to exactly "/control/updates/current" was already taken by the switch, so only
        // other routes under this prefix reach UpdateAsync.
        if (path.StartsWith("/control/updates/", StringComparison.Ordinal))
        {
            await UpdateAsync(context, path["/control/updates/".Length..]).ConfigureAwait(false);
            return true;
        }
        return false;
    }

    /// <summary>What a fresh node should install, or 204 when it is current.</summary>
    private async Task CurrentUpdateAsync(HttpContext context)
    {
        // A null result means there is nothing to install, and the reply is 204 with no body.
        var update = await updates.CurrentAsync(context.RequestAborted).ConfigureAwait(false);
        if (update is null)
        {
            context.Response.StatusCode = (int)HttpStatusCode.NoContent;
            return;
        }
        await WriteAsync(context, update, SrvJsonContext.Default.AvailableUpdate).ConfigureAwait(false);
    }

    /// <summary>
    /// One release archive, cached by version + rid the way bundles are. The release keeps
    /// its deterministic archive name so its hash file still applies.
    /// </summary>
    private async Task UpdateAsync(HttpContext context, string route)
    {
        // The route must be "version/rid". For "1.4.0/linux-x64", split is 5, giving "1.4.0" and
        // "linux-x64". A missing slash (-1), a leading slash (0) or a trailing slash is refused
        // here. An extra slash ends up in rid and fails IsSafeSegment.
        var split = route.IndexOf('/', StringComparison.Ordinal);
        if (split <= 0 || split == route.Length - 1)
        {
            await WriteProblemAsync(context, 400, "bad_request", "Malformed update path.").ConfigureAwait(false);
            return;
        }
        var version = route[..split];
        var rid = route[(split + 1)..];
        if (!IsSafeSegment(version) || !IsSafeSegment(rid))
        {
            await WriteProblemAsync(context, 400, "bad_request", "Malformed update path.").ConfigureAwait(false);
            return;
        }

        // The archive is cached as "{version}-{rid}.zip" under the state directory's "updates"
        // folder, with a sibling ".sha256" file. An archive already present is served without
        // contacting the update source.
        var cached = Path.Combine(options.StateDirectory, "updates", $"{version}-{rid}.zip");
        var hashFile = cached + ".sha256";
        if (!File.Exists(cached) && !await CacheUpdateAsync(version, rid, cached, hashFile, context.RequestAborted).ConfigureAwait(false))
        {
            await WriteProblemAsync(context, 404, "update_not_found", $"The control plane has no release {version} for {rid}.").ConfigureAwait(false);
            return;
        }

        // The hash header is added only when the hash file exists and reads cleanly; an archive
        // cached from a release without a hash is still sent.
        var hash = ReadHash(hashFile);
        if (hash is not null)
        {
            context.Response.Headers["X-Srv-Update-Hash"] = hash;
        }
        // The content type must be set before SendFileAsync, because headers go out with the first
        // bytes of the file.
        context.Response.ContentType = "application/zip";
        await context.Response.SendFileAsync(cached, context.RequestAborted).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns true when the archive is on disk after the call, whether this call or a concurrent
    /// one wrote it. Returns false when the source fails over HTTP, has no such release, or the
    /// write fails with nothing cached.
    /// </summary>
    private async Task<bool> CacheUpdateAsync(string version, string rid, string cached, string hashFile, CancellationToken cancellationToken)
    {
        UpdateDownload? release;
        try
        {
            // Only HttpRequestException is turned into false; other exceptions, including
            // cancellation, propagate to the request.
            release = await updates.OpenAsync(version, rid, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            logger.LogWarning("Could not fetch release {Version} for {Rid}: {Message}", version, rid, ex.Message);
            return false;
        }
        if (release is null)
        {
            return false;
        }
        // The download is disposed when the method exits, on every path past this point.
        await using var _ = release.ConfigureAwait(false);

        Directory.CreateDirectory(Path.GetDirectoryName(cached)!);
        // The GUID gives each attempt its own staging name, so concurrent requests for the same
        // release write separate files. File.Move with overwrite then lets the last one to finish
        // replace the archive.
        var staging = cached + "." + Guid.NewGuid().ToString("n") + ".partial";
        try
        {
            await using (var output = File.Create(staging))
            {
                await release.Content.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
            }
            // The hash file is written only after the archive is in place. If writing it throws an
            // I/O error, the catch below still returns true, because the archive exists.
            File.Move(staging, cached, overwrite: true);
            if (release.Hash is not null)
            {
                File.WriteAllText(hashFile, release.Hash);
            }
            logger.LogInformation("Cached release {Version} for {Rid}.", version, rid);
            // Pruning runs only after a successful fetch and keeps files named with this version.
            PruneUpdateCache(Path.GetDirectoryName(cached)!, version);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            TryDelete(staging);
            // An I/O failure while the archive is present means another request put it there
            // first, so the caller can still serve it.
            if (File.Exists(cached))
            {
                return true;
            }
            logger.LogWarning("Could not cache release {Version} for {Rid}: {Message}", version, rid, ex.Message);
            return false;
        }
        finally
        {
            // The finally block removes the staging file on every exit, including cancellation and
            // exceptions not caught above. After a successful move the file is gone and TryDelete
            // does nothing.
            TryDelete(staging);
        }
    }

    /// <summary>Drops cached archives of superseded releases, keeping the new one's.</summary>
    private void PruneUpdateCache(string directory, string keep)
    {
        try
        {
            foreach (var file in Directory.GetFiles(directory))
            {
                var name = Path.GetFileName(file);
                // A file is deleted unless its name starts with the kept version or ends in
                // ".partial". The ".partial" rule leaves alone a download that another request is
                // still staging. Keeping "1.5.0" removes "1.4.0-linux-x64.zip" and its ".sha256",
                // but keeps "1.5.0-win-x64.zip".
                if (name.StartsWith(keep, StringComparison.Ordinal) || name.EndsWith(".partial", StringComparison.Ordinal))
                {
                    continue;
                }
                File.Delete(file);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failure ends the sweep at the first file that cannot be removed and is logged only
            // at debug level; the fetch still reports success.
            logger.LogDebug(ex, "Could not remove superseded release archives.");
        }
    }

    private static string? ReadHash(string path)
    {
        try
        {
            // Trim drops a trailing newline or spaces in the hash file. A missing file gives null,
            // and so does an IOException while reading.
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>A path segment safe to splice into a cache file name.</summary>
    private static bool IsSafeSegment(string value)
    {
        // Accepts 1 to 40 ASCII letters, digits, '-' and '.', with no "..". So "1.4.0" and
        // "linux-x64" pass, while "../x", "a/b" and an empty string fail.
        if (value.Length is 0 or > 40 || value.Contains("..", StringComparison.Ordinal))
        {
            return false;
        }
        foreach (var ch in value)
        {
            if (!char.IsAsciiLetterOrDigit(ch) && ch != '-' && ch != '.')
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// A bundle archive, cached on demand. A control plane without the file refuses with 404.
    /// </summary>
    private async Task BundleAsync(HttpContext context, string bundleId)
    {
        // An empty id (a request to exactly "/control/bundles/") or any character from
        // InvalidIdChars gives 400.
        if (bundleId.Length == 0 || bundleId.AsSpan().ContainsAny(InvalidIdChars))
        {
            await WriteProblemAsync(context, 400, "bad_request", "Malformed bundle id.").ConfigureAwait(false);
            return;
        }

        // Bundles are cached as "{id}.zip" in the bundle cache directory from options. Unlike
        // releases, they get no hash header and no pruning.
        var cached = Path.Combine(options.ResolveBundleCacheDirectory(), bundleId + ".zip");
        if (!File.Exists(cached) && !await CacheAsync(bundleId, cached, context.RequestAborted).ConfigureAwait(false))
        {
            await WriteProblemAsync(context, 404, "bundle_not_found", "The control plane does not have bundle " + bundleId + ".").ConfigureAwait(false);
            return;
        }

        context.Response.ContentType = "application/zip";
        await context.Response.SendFileAsync(cached, context.RequestAborted).ConfigureAwait(false);
    }

    /// <summary>Streams the bundle to disk under a partial name, so a reader never sees a half file.</summary>
    private async Task<bool> CacheAsync(string bundleId, string cached, CancellationToken cancellationToken)
    {
        Stream? archive;
        try
        {
            // As with releases, only HttpRequestException becomes false. A null stream means the
            // source has no such bundle, which also becomes false and a 404.
            archive = await bundles.OpenAsync(bundleId, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            logger.LogWarning("Could not fetch bundle {BundleId}: {Message}", bundleId, ex.Message);
            return false;
        }
        if (archive is null)
        {
            return false;
        }
        await using var _ = archive.ConfigureAwait(false);

        Directory.CreateDirectory(Path.GetDirectoryName(cached)!);
        // Same per-attempt staging name as for releases, so parallel fetches of one bundle never
        // share a file.
        var staging = cached + "." + Guid.NewGuid().ToString("n") + ".partial";
        try
        {
            await using (var output = File.Create(staging))
            {
                await archive.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
            }
            File.Move(staging, cached, overwrite: true);
            logger.LogInformation("Cached bundle {BundleId} for the cluster.", bundleId);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            TryDelete(staging);
            if (File.Exists(cached))
            {
                return true; // another request finished the same fetch first
            }
            logger.LogWarning("Could not cache bundle {BundleId}: {Message}", bundleId, ex.Message);
            return false;
        }
        finally
        {
            TryDelete(staging);
        }
    }

    /// <summary>
    /// Best-effort delete. An IOException is swallowed, so cleanup in catch and finally blocks
    /// cannot replace the outcome already decided. Other exceptions, such as
    /// UnauthorizedAccessException, still propagate.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
        }
    }

    private async Task EnrollAsync(HttpContext context)
    {
        var request = await ReadAsync<NodeEnrollRequest>(context, SrvJsonContext.Default.NodeEnrollRequest).ConfigureAwait(false);
        if (request is null)
        {
            await WriteProblemAsync(context, 400, "bad_request", "Malformed enroll request.").ConfigureAwait(false);
            return;
        }

        // The enrollment is recorded locally before forwarding. The forward is awaited, so a slow
        // control plane delays this reply.
        var enrollment = enrollments.Enroll(request);
        await ForwardEnrollmentAsync(enrollment, context.RequestAborted).ConfigureAwait(false);
        // Approved is true when the registry already approves the id or the current snapshot's
        // cluster config lists it, compared ordinally.
        var alreadyApproved = registry.IsEnrollmentApproved(enrollment.Id)
            || runtime.Snapshot.Cluster.ApprovedEnrollmentIds.Contains(enrollment.Id, StringComparer.Ordinal);
        logger.LogInformation("Node {Name} enrolled as {EnrollmentId}.", request.Name, enrollment.Id);
        await WriteAsync(
            context,
            new NodeEnrollResponse
            {
                EnrollmentId = enrollment.Id,
                AdminUrl = AdminUrlFor(context, enrollment.Id),
                Approved = alreadyApproved,
            },
            SrvJsonContext.Default.NodeEnrollResponse).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends the enrollment to the control plane so its dashboard shows the request. The
    /// control plane is optional: without an address nothing is sent, and a failed send is
    /// only logged.
    /// </summary>
    private async Task ForwardEnrollmentAsync(NodeEnrollment enrollment, CancellationToken cancellationToken)
    {
        // With no control plane address the method returns at once, and enrollment works purely
        // locally.
        if (options.ControlPlaneEndpoint is null)
        {
            return;
        }
        try
        {
            var client = httpClientFactory.CreateClient("control-plane");
            // The relative path resolves against the base address of the named "control-plane"
            // client.
            using var response = await client
                .PostAsJsonAsync("api/v1/nodes/enrollments", enrollment, SrvJsonContext.Default.NodeEnrollment, cancellationToken)
                .ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                // Only a success status marks the enrollment forwarded. Rejections, HTTP errors
                // and timeouts are logged at debug level and never fail the enroll request.
                enrollments.MarkForwarded(enrollment.Id);
            }
            else
            {
                logger.LogDebug("Control plane did not accept enrollment {Id}: {Status}.", enrollment.Id, (int)response.StatusCode);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            logger.LogDebug(ex, "Could not forward enrollment {Id} to the control plane.", enrollment.Id);
        }
    }

    /// <summary>Where an operator opens the approval page for the code a node was handed.</summary>
    private string AdminUrlFor(HttpContext context, string enrollmentId)
    {
        // A loopback or wildcard control plane address is not somewhere an operator on
        // another machine can navigate; use the address the node reached this lead on instead.
        if (options.ControlPlaneEndpoint is null)
        {
            // Without a control plane address there is no approval page, so AdminUrl is an empty
            // string.
            return "";
        }
        var endpoint = options.ControlPlaneEndpoint;
        var host = endpoint.Host;
        if (IsUnreachableFromAnotherBox(host))
        {
            host = context.Request.Host.Host;
        }
        var builder = new UriBuilder(endpoint) { Host = host, Path = "enroll/" + enrollmentId, Query = "" };
        return builder.Uri.ToString();
    }

    private static bool IsUnreachableFromAnotherBox(string host)
        => string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
            || host is "127.0.0.1" or "::1" or "0.0.0.0" or "+" or "*";

    private async Task JoinAsync(HttpContext context)
    {
        var request = await ReadAsync<NodeJoinRequest>(context, SrvJsonContext.Default.NodeJoinRequest).ConfigureAwait(false);
        if (request is null)
        {
            await WriteProblemAsync(context, 400, "bad_request", "Malformed join request.").ConfigureAwait(false);
            return;
        }

        // A missing join token is passed as an empty string, and the registry decides acceptance
        // using it and the runtime version.
        var response = registry.Join(request, options.JoinToken ?? string.Empty, runtime.Version);
        // The retry runs only for a refused request that names an enrollment, and at most once.
        if (!response.Accepted && !string.IsNullOrWhiteSpace(request.EnrollmentId))
        {
            // The approval may have just been made in the admin UI; look once before refusing.
            await approvals.RefreshAsync(context.RequestAborted).ConfigureAwait(false);
            response = registry.Join(request, options.JoinToken ?? string.Empty, runtime.Version);
        }

        if (!response.Accepted)
        {
            // A refusal answers 403 with the join response as the body, so the node receives the
            // reason. The log line records how many enrollment ids the registry currently admits.
            logger.LogWarning("Refused join from {Name} enrollment {EnrollmentId}: {Reason}. Lead admits {Approved}.", request.Name, request.EnrollmentId ?? "(none)", response.Reason, registry.ApprovedEnrollmentIds.Count);
            context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
            await WriteAsync(context, response, SrvJsonContext.Default.NodeJoinResponse).ConfigureAwait(false);
            return;
        }

        logger.LogInformation("Node {Name} joined as {NodeId}.", request.Name, response.NodeId);
        await WriteAsync(context, response, SrvJsonContext.Default.NodeJoinResponse).ConfigureAwait(false);
    }

    private async Task IngestLogsAsync(HttpContext context)
    {
        // The body must be a JSON array of log entries; a literal JSON null counts as malformed
        // and gets 400.
        var entries = await ReadAsync<IReadOnlyList<LogEntry>>(context, SrvJsonContext.Default.IReadOnlyListLogEntry).ConfigureAwait(false);
        if (entries is null)
        {
            await WriteProblemAsync(context, 400, "bad_request", "Malformed log batch.").ConfigureAwait(false);
            return;
        }
        // FirstOrDefault gives null when the header is absent, and then entries keep their own,
        // possibly empty, node id.
        var fallbackNode = context.Request.Headers["X-Srv-Node"].FirstOrDefault();
        var accepted = 0;
        foreach (var entry in entries)
        {
            // An entry without a node id takes the node name from the request header.
            var e = string.IsNullOrEmpty(entry.NodeId) && !string.IsNullOrEmpty(fallbackNode)
                ? entry with { NodeId = fallbackNode }
                : entry;
            logs.Enqueue(e);
            // Every entry is enqueued, so Accepted equals the batch length, and an empty array is
            // acknowledged with 0.
            accepted++;
        }
        await WriteAsync(context, new LogIngestAck { Accepted = accepted }, SrvJsonContext.Default.LogIngestAck).ConfigureAwait(false);
    }

    private async Task HeartbeatAsync(HttpContext context)
    {
        var heartbeat = await ReadAsync<NodeHeartbeat>(context, SrvJsonContext.Default.NodeHeartbeat).ConfigureAwait(false);
        // ControlDefaults.WithDefaults is applied only to a parsed heartbeat, so the registry
        // always receives the defaulted value.
        heartbeat = heartbeat is null ? null : ControlDefaults.WithDefaults(heartbeat);
        if (heartbeat is null)
        {
            await WriteProblemAsync(context, 400, "bad_request", "Malformed heartbeat.").ConfigureAwait(false);
            return;
        }

        var response = registry.Heartbeat(heartbeat, runtime.Version);
        await WriteAsync(context, response, SrvJsonContext.Default.NodeHeartbeatResponse).ConfigureAwait(false);
    }

    private async Task ConfigAsync(HttpContext context)
    {
        var snapshot = runtime.Snapshot;
        // The since query lets a node poll cheaply. With snapshot version 7, since=7 or since=9
        // returns 304 with no body, while since=6 returns the full snapshot. A missing or
        // non-numeric value always returns the snapshot.
        if (long.TryParse((string?)context.Request.Query["since"], out var since) && since >= snapshot.Version)
        {
            context.Response.StatusCode = (int)HttpStatusCode.NotModified;
            return;
        }

        await WriteAsync(context, snapshot, SrvJsonContext.Default.ConfigSnapshot).ConfigureAwait(false);
    }

    private async Task NodesAsync(HttpContext context)
    {
        // Returns every descriptor the registry describes, with no filtering by caller.
        await WriteAsync(context, registry.Describe(), SrvJsonContext.Default.IReadOnlyListNodeDescriptor).ConfigureAwait(false);
    }

    /// <summary>
    /// Malformed JSON yields default, which is null for these reference types and makes each caller
    /// answer 400. Cancellation and I/O errors are not caught here.
    /// </summary>
    private static async Task<T?> ReadAsync<T>(HttpContext context, JsonTypeInfo<T> typeInfo)
    {
        try
        {
            return await JsonSerializer.DeserializeAsync(context.Request.Body, typeInfo, context.RequestAborted).ConfigureAwait(false);
        }
        catch (JsonException)
        {
            return default;
        }
    }

    private static async Task WriteAsync<T>(HttpContext context, T value, JsonTypeInfo<T> typeInfo)
    {
        // The content type is set before serializing, because the headers are sent as soon as the
        // body starts.
        context.Response.ContentType = "application/json; charset=utf-8";
        await JsonSerializer.SerializeAsync(context.Response.Body, value, typeInfo, context.RequestAborted).ConfigureAwait(false);
    }

    private static async Task WriteProblemAsync(HttpContext context, int status, string code, string message)
    {
        // The status has to be set before WriteAsync starts the body. The payload pairs the
        // machine-readable code and message with the request's TraceIdentifier.
        context.Response.StatusCode = status;
        await WriteAsync(
            context,
            new ProblemPayload { Code = code, Message = message, TraceId = context.TraceIdentifier },
            SrvJsonContext.Default.ProblemPayload).ConfigureAwait(false);
    }

    /// <summary>Header values are ASCII on the wire; replace anything else rather than throw.</summary>
    private static string AsciiHeader(string value)
    {
        var chars = value.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            // Each char above 127 becomes '?', one for one, so "café" becomes "caf?". ASCII
            // control characters are left as they are.
            if (chars[i] > 127)
            {
                chars[i] = '?';
            }
        }
        return new string(chars);
    }
}
