using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Elvitia.Srv.Abstractions.Admin;
using Elvitia.Srv.Abstractions.Analytics;
using Elvitia.Srv.Abstractions.Control;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Http;
using Elvitia.Srv.Abstractions.Nodes;
using System.Diagnostics;
using Elvitia.Srv.Abstractions.Config;
using Elvitia.Srv.Abstractions.Sites;
using Elvitia.Srv.Core.Analytics;
using Elvitia.Srv.Core.Balancing;
using Elvitia.Srv.Core.Membership;
using Elvitia.Srv.Host.Logging;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using SiteLogLevel = Elvitia.Srv.Abstractions.Admin.LogLevel;

namespace Elvitia.Srv.Host.Lead;

/// <summary>
/// The lead's per-request routing pipeline. Terminates client TLS (the listener supplies the
/// lead identity: the platform wildcard for hosted subdomains, ACME per-site otherwise), answers
/// ACME HTTP-01 challenges for the lead's own domains, resolves the Host header to a site,
/// selects a member node, and forwards the request.
/// </summary>
public sealed class LeadPipeline
{
    private readonly SrvRuntime _runtime;
    private readonly NodeRegistry _registry;
    private readonly INodeSelector _selector;
    private readonly RequestForwarder _forwarder;
    private readonly AnalyticsRecorder _analytics;
    private readonly HostLogBuffer _logs;
    private readonly ILogger<LeadPipeline> _logger;

    /// <summary>
    /// Ordinal prefix, including the trailing slash, so the token is everything after it.
    /// </summary>
    private const string AcmeChallengePrefix = "/.well-known/acme-challenge/";

    /// <summary>
    /// Context item carrying the member node that answered the current request. Lets the
    /// site-unavailable body name the node whose membership is stale — or that died mid-request.
    /// </summary>
    internal const string AnsweringNodeKey = "srv.answering-node";

    /// <summary>
    /// Last time each site produced a stale-deploy warning, on the stopwatch clock
    /// (<see cref="Stopwatch.GetTimestamp"/>). Bounds the warning to once per
    /// <see cref="StaleWarningInterval"/> per site instead of once per request.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, long> _staleWarned = new(StringComparer.Ordinal);

    internal static readonly TimeSpan StaleWarningInterval = TimeSpan.FromMinutes(1);

    public LeadPipeline(
        SrvRuntime runtime,
        NodeRegistry registry,
        INodeSelector selector,
        RequestForwarder forwarder,
        AnalyticsRecorder analytics,
        HostLogBuffer logs,
        ILogger<LeadPipeline> logger)
    {
        _runtime = runtime;
        _registry = registry;
        _selector = selector;
        _forwarder = forwarder;
        _analytics = analytics;
        _logs = logs;
        _logger = logger;
    }

    /// <summary>ASP.NET Core middleware entry point: measures and records every request.</summary>
    public async Task HandleAsync(HttpContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        long start = Stopwatch.GetTimestamp();
        RequestMeasurement m = default;
        m.Method = AnalyticsRecorder.MethodOf(context.Request.Method.AsSpan());
        m.ClientAddress = context.Connection.RemoteIpAddress;
        // A missing Content-Length, as with chunked or no body, counts as 0 request bytes.
        m.RequestBytes = context.Request.ContentLength ?? 0;
        m.Flags = FlagsFor(context);
        try
        {
            // RouteAsync returns an updated copy of the struct; reassigning it keeps the outcome
            // fields it filled in.
            m = await RouteAsync(context, m).ConfigureAwait(false);
        }
        finally
        {
            // Recorded even when OperationCanceledException propagates past this middleware —
            // aborted connections are part of what the histogram should show.
            m.DurationMicros = (long)Stopwatch.GetElapsedTime(start).TotalMicroseconds;
            // The response status is read back here for every path, including those that only set
            // StatusCode and returned.
            m.StatusCode = (ushort)context.Response.StatusCode;
            _analytics.Record(in m);
            RecordAccess(context, m);
        }
    }

    /// <summary>
    /// Resolves the site, selects a member, forwards. <paramref name="measurement"/> carries what
    /// HandleAsync measured; RouteAsync fills in the outcome fields. Need-a-response paths
    /// (ACME answers, 404s, 503s) write straight to the response and leave the status for
    /// HandleAsync to read back.
    /// </summary>
    private async Task<RequestMeasurement> RouteAsync(HttpContext context, RequestMeasurement measurement)
    {
        string? host = context.Request.Host.Host;
        string path = context.Request.Path.Value ?? "/";

        // ACME HTTP-01 validation — answered on the lead's own identity rather than proxied
        // (so certificate issuance works even for a site not yet routed), and answered with a
        // 404 until the worker has registered a challenge: a visitor hitting the path during
        // issuance must not be forwarded into the site and served its 404 page as the "proof".
        if (_runtime.IsLeadHost(host))
        {
            // Ordinal, case-sensitive match on the challenge path. It is checked only for the
            // lead's own hosts; other hosts fall through to site routing.
            if (path.StartsWith(AcmeChallengePrefix, StringComparison.Ordinal))
            {
                await ServeAcmeChallengeAsync(context, path).ConfigureAwait(false);
                return measurement;
            }
        }

        // An unknown host ends here with 404 before SiteId is set, so it is counted without a
        // site.
        if (!_runtime.TryResolveSite(host, out Site site))
        {
            context.Response.StatusCode = 404;
            return measurement;
        }

        // Continue counting against a site we'd otherwise have failed — an unresolved request
        // is noise, the 503s are the point of this histogram.
        measurement.SiteRuntimeId = site.RuntimeId;
        // RecordAccess reads the site back from here.
        context.Items[SiteLogs.HttpContextSiteKey] = site;

        // A managed app on a dynamic port won't serve until it has bound a port. Answer 503 with
        // a retry hint so the client retries and the page loads on the next beat. This follows
        // the site's own status: once it is serving, the 503 is gone.
        if (site.Workload.Kind == WorkloadKind.ManagedApp)
        {
            IReadOnlyList<SiteRuntimeStatus> statuses = _registry.StatusFor(site.Id);
            // Any phase other than Ready on every node, including one not yet reported, gets the 503.
            if (!statuses.Any(status => status.Phase == WorkloadPhase.Ready))
            {
                context.Response.StatusCode = 503;
                // A short hint (2 seconds), against 5 in WriteUnavailableAsync, because a port
                // binding is expected within moments.
                context.Response.Headers.RetryAfter = "2";
                return measurement;
            }
        }

        SitePolicy policy = EffectivePolicy(site);
        // Eligibility is per-site: a node that is draining or unreachable is excluded, and so is a
        // node whose heartbeat doesn't yet list this site as serving. Balancing therefore only ever
        // weighs nodes that can actually serve the request — a managed app starting on one node
        // never bounces its traffic.
        IReadOnlyList<NodeState> eligible = [.. _registry.Eligible.Where(n => n.CanAcceptSite(site.Id))];

        // A node whose heartbeat still claims the site but whose serving bundle is older than
        // the site's active release answers visits with the old code — a deploy regression —
        // while the fleet looks healthy. Route around such a node while an on-release node can
        // serve; keep it only as the last resort (the wrong page is still a page) and warn.
        IReadOnlyList<NodeState> candidates = CurrentReleaseCandidates(eligible, site);

        ReadOnlyMemory<char> affinity = ResolveAffinityKey(context, policy);
        // The pinned node id is passed through even though stale filtering may already have
        // narrowed the candidates.
        if (!_selector.TrySelect(candidates, affinity.Span, site.Id, out NodeState? node, policy.PinnedNodeId))
        {
            await WriteUnavailableAsync(context, site).ConfigureAwait(false);
            return measurement;
        }

        // Set-Cookie has to go out with the member's headers, so the pin is made as the response
        // starts, for the member that answered (the forwarder records it).
        context.Response.OnStarting(() =>
        {
            // Pin only once the member actually answered: committing a user to a node that then
            // fails cleanly (ResponseStarted == false) would bind them to it for the cookie
            // lifetime and defeat the failover.
            if (context.Response.StatusCode < 500 && context.Items[AnsweringNodeKey] is string answering)
            {
                PinAffinityCookie(context, policy, answering);
            }
            return Task.CompletedTask;
        });
        (ForwardResult result, RequestFlags flags, NodeState servedBy) =
            await ForwardWithRetryAsync(context, node, site, candidates, affinity, measurement.Flags).ConfigureAwait(false);
        // The forwarder leaves a failure unwritten; without this the client got an empty 200.
        Elvitia.Srv.Host.Node.NodePipeline.Answer(context, result);
        measurement.StatusCode = (ushort)result.StatusCode;
        measurement.ResponseBytes = result.ResponseBytes;
        measurement.Flags = flags;
        measurement.NodeRuntimeId = servedBy.RuntimeId;
        return measurement;
    }

    private async Task<(ForwardResult Result, RequestFlags Flags, NodeState ServedBy)> ForwardWithRetryAsync(
        HttpContext context, NodeState node, Site site, IReadOnlyList<NodeState> candidates, ReadOnlyMemory<char> affinity, RequestFlags flags)
    {
        ClusterSettings cluster = _runtime.Snapshot.Cluster;
        long started = Stopwatch.GetTimestamp();
        // Reads the site's own policy, not the effective one: implicit managed-app affinity never
        // counts as a pin.
        bool pinned = !string.IsNullOrEmpty(site.Policy.PinnedNodeId);
        bool upgradable = context.Features.Get<IHttpUpgradeFeature>() is { IsUpgradableRequest: true }
            || HeaderContainsUpgrade(context.Request.Headers.Connection)
            || HeaderContainsUpgrade(context.Request.Headers.Upgrade);

        // A plain request may be retried by the forwarder on a connect failure — but only when
        // the verb/body make a second delivery safe and the site is not pinned to exactly one
        // node. Streamed bodies can't be replayed; upgradable calls are not plain.
        bool canRetry = cluster.RetryIdempotentOnNodeFailure && !pinned && !upgradable
            && IsSafeMethod(context.Request.Method) && HasNoBody(context.Request);

        // Begin and End are paired through finally, so the node's request bookkeeping stays
        // balanced when ForwardAsync throws, including on cancellation.
        node.BeginRequest();
        ForwardResult result;
        try
        {
            // canRetry lets the forwarder retry a connect failure itself. Both second attempts
            // below pass false, so a request is forwarded at most twice from this pipeline.
            result = await _forwarder.ForwardAsync(context, node, site.Policy.RequestTimeout, context.RequestAborted, canRetry)
                .ConfigureAwait(false);
        }
        finally
        {
            node.EndRequest();
        }
        if (result.Status == ForwardStatus.Completed)
        {
            // Latency is recorded only for completed forwards: on a transport failure it is the
            // failure, not the node, that is timing out.
            node.ObserveLatency((long)Stopwatch.GetElapsedTime(started).TotalMicroseconds, cluster.LoadEwmaAlpha);
        }

        // A pinned site's node is never marked, since routing around it would leave the pin with
        // nothing to serve.
        if (result.SiteUnavailable && !pinned)
        {
            // The node said it cannot serve this site though its membership claimed otherwise.
            // Fix our picture now rather than waiting for its next heartbeat: later visits skip it.
            node.MarkSiteUnavailable(site.Id);
            _logger.LogDebug("Node {Node} reports it cannot serve {Slug}; routing around it.", node.Id, site.Slug);
        }

        if (result.Status != ForwardStatus.SiteUnavailable)
        {
            // An upstream error before anything was written, on a safe request without a body and
            // without an upgrade, is retried once on another member when the cluster allows it;
            // the failed node is marked unreachable.
            bool retryConnect5xx = cluster.RetryIdempotentOnNodeFailure && result.Status == ForwardStatus.UpstreamError && !result.ResponseStarted
                && IsSafeMethod(context.Request.Method) && HasNoBody(context.Request);
            bool retry = retryConnect5xx && !upgradable;
            if (retry && !pinned)
            {
                node.Health = NodeHealth.Unhealthy;
                // Marking the node unreachable comes before the second selection. The Id
                // comparison still guards against a selector that returns the failed node again,
                // which would mean repeating the same failure.
                if (_selector.TrySelect(candidates, affinity.Span, site.Id, out NodeState? alternate, site.Policy.PinnedNodeId)
                    && alternate.Id != node.Id)
                {
                    _logger.LogInformation("Retrying {Path} on node {Alternate} after {Failed} failed.",
                        context.Request.Path, alternate.Id, node.Id);
                    long healTimestamp = Stopwatch.GetTimestamp();
                    alternate.BeginRequest();
                    ForwardResult second;
                    try
                    {
                        second = await _forwarder.ForwardAsync(context, alternate, site.Policy.RequestTimeout, context.RequestAborted, false).ConfigureAwait(false);
                    }
                    finally
                    {
                        alternate.EndRequest();
                    }
                    if (second.Status == ForwardStatus.Completed)
                        alternate.ObserveLatency((long)Stopwatch.GetElapsedTime(healTimestamp).TotalMicroseconds, cluster.LoadEwmaAlpha);

                    return (second, flags | RequestFlags.Retried, alternate);
                }
            }
            return (result, flags, node);
        }

        // Every SiteUnavailable outcome takes this path, pinned or not. It then either serves the
        // request from another member or writes the unavailable answer itself.
        return await RetrySiteUnavailableAsync(context, node, site, candidates, affinity, flags, result).ConfigureAwait(false);
    }

    /// <summary>
    /// The node has not started the site: serve it from another member instead. With no other
    /// member available, the site-unavailable answer is written and <paramref name="held"/> is
    /// returned with the status that answer produced.
    /// </summary>
    private async Task<(ForwardResult Result, RequestFlags Flags, NodeState ServedBy)> RetrySiteUnavailableAsync(
        HttpContext context, NodeState node, Site site, IReadOnlyList<NodeState> candidates, ReadOnlyMemory<char> affinity, RequestFlags flags, ForwardResult held)
    {
        if (!_selector.TrySelect(candidates, affinity.Span, site.Id, out NodeState? alternate, site.Policy.PinnedNodeId) || alternate.Id == node.Id)
        {
            await WriteUnavailableAsync(context, site).ConfigureAwait(false);
            ForwardResult answered = held with
            {
                StatusCode = context.Response.StatusCode,
                ResponseStarted = context.Response.HasStarted,
            };
            return (answered, flags, node);
        }
        _logger.LogInformation("Retrying {Path} for {Slug} on node {Alternate}: {Node} has not started it yet.",
            context.Request.Path, site.Slug, alternate.Id, node.Id);
        ClusterSettings cluster = _runtime.Snapshot.Cluster;
        long siteRetryTimestamp = Stopwatch.GetTimestamp();
        alternate.BeginRequest();
        ForwardResult second;
        try
        {
            second = await _forwarder.ForwardAsync(context, alternate, site.Policy.RequestTimeout, context.RequestAborted, false).ConfigureAwait(false);
        }
        finally
        {
            alternate.EndRequest();
        }
        if (second.Status == ForwardStatus.Completed)
            alternate.ObserveLatency((long)Stopwatch.GetElapsedTime(siteRetryTimestamp).TotalMicroseconds, cluster.LoadEwmaAlpha);

        // The alternate is marked too, so later visits skip both nodes that reported the site as
        // not started.
        if (second.SiteUnavailable)
            alternate.MarkSiteUnavailable(site.Id);
        return (second, flags | RequestFlags.Retried, alternate);
    }

    /// <summary>
    /// Answers a site-unavailable request. A managed app gets the platform's restarting page;
    /// anything else gets a 503 with a retry hint.
    /// </summary>
    private static Task WriteUnavailableAsync(HttpContext context, Site site)
    {
        if (site.Workload.Kind == WorkloadKind.ManagedApp)
        {
            return PlatformPages.RestartingAsync(context, site);
        }
        context.Response.StatusCode = 503;
        // Invariant culture keeps the header value a plain ASCII "5" whatever the server's
        // culture.
        context.Response.Headers.RetryAfter = 5.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return Task.CompletedTask;
    }

    /// <summary>
    /// RFC 9110 §9.2.3: GET, HEAD and OPTIONS are the methods whose repetition is harmless.
    /// </summary>
    internal static bool IsSafeMethod(string method)
        => HttpMethods.IsGet(method) || HttpMethods.IsHead(method) || HttpMethods.IsOptions(method);

    /// <summary>
    /// A request may be repeated only when its content length is known to be zero (or no
    /// content-length is declared and the body-detection feature confirms there is none) — a streamed body is consumed as it is sent, so
    /// there is nothing left to repeat and the forwarder declines to retry.
    /// </summary>
    internal static bool HasNoBody(HttpRequest request)
    {
        if (request.ContentLength is { } length)
        {
            return length == 0;
        }
        IHttpRequestBodyDetectionFeature? detection = request.HttpContext.Features.Get<IHttpRequestBodyDetectionFeature>();
        if (detection is not null)
        {
            return !detection.CanHaveBody;
        }
        // No body-detection feature: an explicit Transfer-Encoding means a body, and for any
        // other absence of a framing declaration there is no body to replay.
        return !request.Headers.ContainsKey(Microsoft.Net.Http.Headers.HeaderNames.TransferEncoding);
    }

    /// <summary>
    /// The candidates the selector should choose from for <paramref name="site"/>. While some
    /// eligible node serves an older bundle than the site's release, the fleet is mid-rollout or
    /// stuck: routing that node serves the wrong code, so stale nodes are dropped from the choice
    /// (pinned sites narrow within their pin only) and the condition logged. When no on-release
    /// node is available the stale nodes are all there is, and they serve — a wrong page is
    /// still a page — after one warning per site.
    /// </summary>
    private IReadOnlyList<NodeState> CurrentReleaseCandidates(IReadOnlyList<NodeState> eligible, Site site)
    {
        bool anyStale = false;
        // A first pass without allocation: in the usual case, with no stale node, the eligible
        // list is returned as is and no copy is made.
        for (int i = 0; i < eligible.Count; i++)
        {
            if (eligible[i].IsStaleFor(site.Id))
            {
                anyStale = true;
                break;
            }
        }
        if (!anyStale)
        {
            return eligible;
        }

        NodeState? stale = null;
        List<NodeState>? current = null;
        string? pin = site.Policy.PinnedNodeId;
        for (int i = 0; i < eligible.Count; i++)
        {
            NodeState node = eligible[i];
            // With a pin, only the pinned node is weighed. If that node is stale, current stays
            // null and the whole eligible list is returned.
            if (!string.IsNullOrEmpty(pin) && !string.Equals(node.Id, pin, StringComparison.Ordinal))
            {
                continue;
            }
            if (node.IsStaleFor(site.Id))
            {
                // Only the first stale node is kept; the warning names that node alone.
                stale ??= node;
            }
            else if (node.CanAcceptSite(site.Id))
            {
                (current ??= []).Add(node);
            }
        }

        if (current is not null)
        {
            WarnStale(site, stale, routedAway: true);
            return current;
        }
        // No on-release node can accept the site, so stale nodes keep serving; this warning is
        // logged at Error level rather than Warning.
        WarnStale(site, stale, routedAway: false);
        return eligible;
    }

    private void WarnStale(Site site, NodeState? stale, bool routedAway)
    {
        if (stale is null)
        {
            return;
        }
        long now = Stopwatch.GetTimestamp();
        // Throttle per site: with a one-minute interval, a warning at t suppresses those at t+30s
        // and logs again at t+61s.
        if (_staleWarned.TryGetValue(site.Id, out long last)
            && Stopwatch.GetElapsedTime(last, now) < StaleWarningInterval)
        {
            return;
        }
        // The timestamp is stored before the message is built, so concurrent requests reading it
        // afterwards see the fresh time and return early.
        _staleWarned[site.Id] = now;

        // "unknown" when the registry lists no entry for this site on the stale node.
        string servingBundleId = _registry.SitesOn(stale.Id).FirstOrDefault(s => string.Equals(s.SiteId, site.Id, StringComparison.Ordinal))?.ServingBundleId ?? "unknown";
        string activeBundleId = SiteRelease.ActiveBundleId(site) ?? "unknown";
        string message = routedAway
            ? $"Node {stale.Id} is serving {site.Slug} from bundle {servingBundleId}, not the active release {activeBundleId}; "
                + "routing to nodes on the active release."
            : $"No node is serving the active release {activeBundleId} of {site.Slug}; node {stale.Id} is answering " +
              $"from old bundle {servingBundleId}. Visitors are seeing old code.";
        _logger.LogWarning("{Message}", message);
        _logs.Enqueue(SiteLogs.Capture(site.Id, stale.Id, LogKind.Platform,
            routedAway ? SiteLogLevel.Warning : SiteLogLevel.Error, "srv", message));
    }

    private async Task ServeAcmeChallengeAsync(HttpContext context, string path)
    {
        // "/.well-known/acme-challenge/abc" gives token "abc"; a path equal to the prefix gives an
        // empty token.
        string token = path[AcmeChallengePrefix.Length..];
        if (_runtime.TryGetChallenge(token, out AcmeHttpChallenge challenge))
        {
            context.Response.StatusCode = 200;
            context.Response.ContentType = "text/plain";
            await context.Response.WriteAsync(challenge.KeyAuthorization).ConfigureAwait(false);
            return;
        }
        // No registered challenge: 404 ends the validation attempt — never forward a
        // half-issued challenge into the site as a normal request.
        context.Response.StatusCode = 404;
    }

    /// <summary>
    /// Managed apps are implicitly cookie-sticky even when the policy leaves affinity unset:
    /// the app's session state lives in process, so a visitor must not be split between two
    /// copies of it. Explicit affinity always wins.
    /// </summary>
    private static SitePolicy EffectivePolicy(Site site)
    {
        SitePolicy policy = site.Policy;
        // Explicit affinity of any kind, and every workload other than ManagedAppWorkload, keeps
        // the configured policy unchanged.
        if (policy.Affinity != SessionAffinity.None || site.Workload is not ManagedAppWorkload)
        {
            return policy;
        }
        return policy with
        {
            Affinity = SessionAffinity.Cookie,
            AffinityCookieName = string.IsNullOrEmpty(policy.AffinityCookieName) ? DefaultAffinityCookie : policy.AffinityCookieName,
        };
    }

    internal const string DefaultAffinityCookie = "srv_affinity";

    /// <summary>
    /// With no client address or no cookie, the key is empty and the selector gets an empty span.
    /// </summary>
    private static ReadOnlyMemory<char> ResolveAffinityKey(HttpContext context, SitePolicy policy) => policy.Affinity switch
    {
        SessionAffinity.ClientIp => (context.Connection.RemoteIpAddress?.ToString() ?? string.Empty).AsMemory(),
        SessionAffinity.Cookie => (context.Request.Cookies[CookieName(policy)] ?? string.Empty).AsMemory(),
        _ => ReadOnlyMemory<char>.Empty,
    };

    private static string CookieName(SitePolicy policy)
        => string.IsNullOrEmpty(policy.AffinityCookieName) ? DefaultAffinityCookie : policy.AffinityCookieName;

    /// <summary>
    /// The first response to an unpinned cookie-affinity visitor pins them to the node that
    /// actually produced it, so subsequent requests follow the node holding their session.
    /// </summary>
    private static void PinAffinityCookie(HttpContext context, SitePolicy policy, string nodeId)
    {
        if (policy.Affinity != SessionAffinity.Cookie)
        {
            return;
        }
        string name = CookieName(policy);
        // An existing cookie is never rewritten, so its seven-day lifetime runs from the first pin
        // and is not refreshed on later visits.
        if (!string.IsNullOrEmpty(context.Request.Cookies[name]))
        {
            return;
        }
        context.Response.Cookies.Append(name, nodeId, new CookieOptions
        {
            Path = "/",
            HttpOnly = true,
            IsEssential = true, // affinity is a behavioral invariant, not an added feature
            SameSite = SameSiteMode.Lax,
            Secure = context.Request.IsHttps,
            MaxAge = TimeSpan.FromDays(7),
        });
    }

    private static bool HeaderContainsUpgrade(Microsoft.Extensions.Primitives.StringValues values)
    {
        foreach (string? value in values)
        {
            // Substring match, case-insensitive: a Connection value of "keep-alive, Upgrade"
            // counts.
            if (value is not null && value.Contains("Upgrade", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The transport flags knowable before forwarding: TLS and the HTTP protocol version.
    /// </summary>
    private static RequestFlags FlagsFor(HttpContext context)
    {
        RequestFlags flags = RequestFlags.None;

        if (context.Request.IsHttps)
        {
            flags |= RequestFlags.Tls;
        }

        // HTTP/1.0 and HTTP/1.1 add no protocol flag.
        flags |= context.Request.Protocol switch
        {
            "HTTP/2" => RequestFlags.Http2,
            "HTTP/3" => RequestFlags.Http3,
            _ => RequestFlags.None,
        };

        return flags;
    }

    private void RecordAccess(HttpContext context, RequestMeasurement measurement)
    {
        // Only 4xx and 5xx responses produce an access log entry.
        if (measurement.StatusCode < 400)
        {
            return;
        }
        // TryResolveSite sets this on every route that reaches the members.
        if (context.Items["srv.site"] is not Site site)
        {
            return;
        }
        string path = context.Request.Path.Value ?? "/";
        // The agent's own ingest never produces an access log: errors there are already in the
        // site's buffer — logging them here would recurse.
        if (SiteLogIngest.IsPath(path))
        {
            return;
        }
        SiteLogLevel level = measurement.StatusCode >= 500 ? SiteLogLevel.Error : SiteLogLevel.Warning;
        // Microseconds to milliseconds, with at most one decimal: 1500 gives "1.5ms", 2000 gives
        // "2ms", and 1234567 gives "1234.6ms".
        double ms = measurement.DurationMicros / 1000.0;
        // When no answering node was recorded, as with 404s or answers written here, the entry is
        // attributed to this node.
        string nodeId = (context.Items[AnsweringNodeKey] as string) ?? _runtime.NodeId;
        _logs.Enqueue(SiteLogs.Capture(site.Id, nodeId, LogKind.Access, level, "access",
            $"{context.Request.Method} {path} {measurement.StatusCode} {ms:0.#}ms"));
    }
}
