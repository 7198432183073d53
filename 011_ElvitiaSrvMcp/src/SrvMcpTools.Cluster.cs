/*
 * Exposes cluster-wide operations as MCP tools: listing nodes and component versions, listing and
 * revoking certificates, summarising traffic, querying, tailing and clearing logs, and reading the
 * audit trail. Each tool checks a required Permission through guard or through the shared
 * site-resolving helpers. It then reads or writes through store or revoker and maps the records
 * into summaries or short messages. Bad input is reported by throwing McpException, and the
 * caller's cancellation token is passed to every awaited call.
 */
using System.ComponentModel;
using Elvitia.Srv.Abstractions;
using Elvitia.Srv.Abstractions.Admin;
using Elvitia.Srv.Abstractions.Analytics;
using Elvitia.Srv.Abstractions.Api;
using Elvitia.Srv.Abstractions.Config;
using Elvitia.Srv.Abstractions.Nodes;
using Elvitia.Srv.Data;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace Elvitia.Srv.Mcp;

/// <summary>The cluster and traffic side: nodes, certificates, analytics, logs and the audit trail.</summary>
public sealed partial class SrvMcpTools
{
    /// <summary>
    /// Lists every node the store holds, mapping each through NodeSummary.From into a new list; an
    /// empty store yields an empty list.
    /// </summary>
    [McpServerTool(Name = "srv_node_list"), Description(
        "The worker nodes: health, capacity, current load and when each was last seen. " +
        "Use this when asked whether the cluster is healthy or why requests are slow.")]
    public async Task<IReadOnlyList<NodeSummary>> ListNodesAsync(CancellationToken cancellationToken = default)
    {
        await guard.RequireClusterAsync(Permission.ViewNodes, cancellationToken).ConfigureAwait(false);
        var nodes = await store.Nodes.ListAsync(cancellationToken).ConfigureAwait(false);
        return [.. nodes.Select(NodeSummary.From)];
    }

    [McpServerTool(Name = "srv_versions", ReadOnly = true), Description(
        "Which SRV build every component runs (control plane, lead, each node), the newest " +
        "release the control plane advertises, whether each is up to date, and the Updates settings " +
        "(enabled, server, repository, check interval; never the token). Read-only.")]
    public async Task<ComponentVersions> VersionsAsync(IServiceProvider services, CancellationToken cancellationToken = default)
    {
        await guard.RequireClusterAsync(Permission.ViewNodes, cancellationToken).ConfigureAwait(false);
        // The view is looked up from the per-call service provider with GetService, so a missing
        // registration gives null and falls through to the local answer rather than throwing.
        if (services.GetService(typeof(IComponentVersionsView)) is IComponentVersionsView view)
        {
            return await view.GetAsync(cancellationToken).ConfigureAwait(false);
        }

        var nodes = await store.Nodes.ListAsync(cancellationToken).ConfigureAwait(false);
        // Without a registered view, build the answer from this build's version and the nodes it sees.
        return IComponentVersionsView.Build(
            SrvVersion.Current,
            latest: null,
            new UpdateSettingsView(),
            nodes);
    }

    [McpServerTool(Name = "srv_certificate_list"), Description(
        "Every certificate the cluster holds: what names it covers, where it came from, when it " +
        "expires, and whether it has been revoked. Never returns private keys.")]
    public async Task<IReadOnlyList<CertificateSummary>> ListCertificatesAsync(
        CancellationToken cancellationToken = default)
    {
        // Listing certificates is gated by ViewSites, not by a certificate-specific permission;
        // revoking below needs ManageCertificates.
        await guard.RequireClusterAsync(Permission.ViewSites, cancellationToken).ConfigureAwait(false);
        var certificates = await store.Certificates.ListAsync(cancellationToken).ConfigureAwait(false);
        return [.. certificates.Select(CertificateSummary.From)];
    }

    [McpServerTool(Name = "srv_certificate_revoke"), Description(
        "Revoke a certificate issued by the internal CA and republish the CRL. Use this when a " +
        "private key may have been exposed. Only works for internally issued certificates: a " +
        "publicly issued one must be revoked with the CA that issued it. Clients that have " +
        "already cached a CRL keep accepting the certificate until their copy expires, so this " +
        "is not instant everywhere.")]
    public async Task<string> RevokeCertificateAsync(
        [Description("The certificate id, from srv_certificate_list.")]
        string certificateId,
        [Description(
            "Why: Unspecified, KeyCompromise, Superseded, CessationOfOperation or PrivilegeWithdrawn. " +
            "Use KeyCompromise only when the key may actually have been exposed.")]
        RevocationReason reason = RevocationReason.Unspecified,
        CancellationToken cancellationToken = default)
    {
        await guard.RequireClusterAsync(Permission.ManageCertificates, cancellationToken).ConfigureAwait(false);
        var result = await revoker.RevokeAsync(certificateId, reason, cancellationToken).ConfigureAwait(false);
        // Any result with Revoked false becomes an MCP error carrying the revoker's Problem text,
        // or a generic message when Problem is null.
        if (!result.Revoked)
        {
            throw new McpException(result.Problem ?? "The certificate could not be revoked.");
        }

        // A certificate that was already revoked still comes back with Revoked true, so repeating
        // the call succeeds and reports that the original revocation stands instead of failing.
        return result.AlreadyRevoked
            ? $"{certificateId} was already revoked; the original revocation stands."
            : $"Revoked {certificateId}. The CRL has been republished.";
    }

    [McpServerTool(Name = "srv_analytics"), Description(
        "Traffic for a site, or for all sites. Returns request counts, error counts, unique " +
        "visitors, bytes and real p50/p95/p99 latencies computed from the full distribution. " +
        "If events were dropped under load the result says so, and the totals should then be " +
        "read as a lower bound.")]
    public async Task<AnalyticsSummary> AnalyticsAsync(
        [Description("Site slug or id. Omit to aggregate across every site.")] string? site = null,
        [Description("How far back to look, in hours. Defaults to 24.")] int hours = 24,
        [Description("Bucket size: 'minute', 'hour' or 'day'. Minute buckets are kept only for about two days.")]
        string granularity = "hour",
        CancellationToken cancellationToken = default)
    {
        // The optional site is resolved by the shared helper with ViewAnalytics, and the returned
        // id becomes the query's site filter.
        var siteId = await SiteOrClusterAsync(site, Permission.ViewAnalytics, cancellationToken).ConfigureAwait(false);
        // Matching ignores case, so 'Hour' and 'HOUR' both select the hour bucket; any other word
        // is rejected before the store is queried.
        if (!Enum.TryParse<RollupGranularity>(granularity, ignoreCase: true, out var grain))
        {
            throw new McpException($"Unknown granularity '{granularity}'. Use 'minute', 'hour' or 'day'.");
        }

        // The window reaches back at least one hour: hours=24 starts 24 hours ago, while hours=0
        // or -5 is raised to 1 by Math.Max.
        var rollup = await store.Analytics.SummarizeAsync(new AnalyticsQuery
        {
            SiteId = siteId,
            Granularity = grain,
            FromUtc = DateTimeOffset.UtcNow.AddHours(-Math.Max(1, hours)),
            ToUtc = DateTimeOffset.UtcNow,
        }, cancellationToken).ConfigureAwait(false);

        // A null rollup becomes a zero-request summary with a note. Otherwise each latency is
        // converted from microseconds to milliseconds, so P95Micros=1500 gives P95Millis=1.5. A
        // positive DroppedEvents count adds a note that the totals undercount.
        return rollup is null
            ? new AnalyticsSummary { Window = $"last {hours}h", Requests = 0, Note = "No traffic recorded." }
            : new AnalyticsSummary
            {
                Window = $"last {hours}h",
                Requests = rollup.Requests,
                ClientErrors = rollup.ClientErrors,
                ServerErrors = rollup.ServerErrors,
                UniqueClients = rollup.UniqueClients,
                ResponseBytes = rollup.ResponseBytes,
                P50Millis = rollup.P50Micros / 1000.0,
                P95Millis = rollup.P95Micros / 1000.0,
                P99Millis = rollup.P99Micros / 1000.0,
                MaxMillis = rollup.MaxMicros / 1000.0,
                Note = rollup.DroppedEvents > 0
                    ? $"{rollup.DroppedEvents} event(s) were dropped under load; these totals undercount."
                    : null,
            };
    }

    [McpServerTool(Name = "srv_logs"), Description(
        "Log lines from site workloads (stdout/stderr), browser consoles, HTTP 4xx/5xx, and srv " +
        "itself. Newest first. Use since + followSeconds for a live tail; omit them for history (kept 7 days). " +
        "Filter by site, kind, substring, and level.")]
    public async Task<IReadOnlyList<LogEntry>> LogsAsync(
        [Description("Site slug or id. Omit for logs across all sites.")] string? site = null,
        [Description("Case-insensitive substring the message must contain.")] string? contains = null,
        [Description("Lowest level to return: trace, debug, information, warning, error, critical.")]
        string minLevel = "information",
        [Description("Channel: platform, stdout, stderr, browser, access. Omit for every channel.")]
        string? kind = null,
        [Description("Only lines at or after this UTC instant (ISO-8601).")] string? since = null,
        [Description("Only lines before this UTC instant (ISO-8601).")] string? until = null,
        [Description("Maximum lines to return. Defaults to 100.")] int limit = 100,
        [Description(
            "Seconds to wait for new lines after the first read (1-30). Use with since for a live " +
            "tail. Zero (default) returns immediately.")]
        int followSeconds = 0,
        CancellationToken cancellationToken = default)
    {
        // The site is resolved with ViewLogs before any other argument is parsed, so a permission
        // failure is reported ahead of a bad level or timestamp.
        var siteId = await SiteOrClusterAsync(site, Permission.ViewLogs, cancellationToken).ConfigureAwait(false);
        if (!Enum.TryParse<LogLevel>(minLevel, ignoreCase: true, out var level))
        {
            throw new McpException($"Unknown log level '{minLevel}'.");
        }

        // A blank or missing kind leaves the filter null, meaning every channel; only a non-blank
        // unknown name is an error.
        LogKind? kindFilter = null;
        if (!string.IsNullOrWhiteSpace(kind))
        {
            if (!Enum.TryParse<LogKind>(kind, ignoreCase: true, out var parsedKind))
            {
                throw new McpException($"Unknown log kind '{kind}'. Use platform, stdout, stderr, browser, or access.");
            }

            kindFilter = parsedKind;
        }

        DateTimeOffset? sinceUtc = null;
        // DateTimeOffset.TryParse reads a string without an offset in the machine's local time
        // zone.
        if (!string.IsNullOrWhiteSpace(since))
        {
            if (!DateTimeOffset.TryParse(since, out var parsedSince))
            {
                throw new McpException($"Could not parse since '{since}' as an ISO-8601 timestamp.");
            }

            sinceUtc = parsedSince;
        }

        DateTimeOffset? untilUtc = null;
        if (!string.IsNullOrWhiteSpace(until))
        {
            if (!DateTimeOffset.TryParse(until, out var parsedUntil))
            {
                throw new McpException($"Could not parse until '{until}' as an ISO-8601 timestamp.");
            }

            untilUtc = parsedUntil;
        }

        // The line cap is held to 1..1000, so limit=0 returns at most one line and limit=5000 at
        // most 1000.
        var cap = Math.Clamp(limit, 1, 1000);
        // Without a follow time this is a single history query, and its result is returned as the
        // store gives it.
        if (followSeconds <= 0)
        {
            return await store.Logs.QueryAsync(
                new LogQuery
                {
                    SiteId = siteId,
                    Contains = contains,
                    MinLevel = level,
                    Kind = kindFilter,
                    SinceUtc = sinceUtc,
                    UntilUtc = untilUtc,
                    Limit = cap,
                },
                cancellationToken).ConfigureAwait(false);
        }

        // With no since, the tail starts at the moment of the call, so older lines are never
        // included in a follow.
        var cursor = sinceUtc ?? DateTimeOffset.UtcNow;
        sinceUtc ??= cursor;

        // Follow time is held to 1..30 seconds, so followSeconds=100 waits at most 30 seconds.
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(Math.Clamp(followSeconds, 1, 30));
        var collected = new List<LogEntry>();
        DateTimeOffset? followCursor = sinceUtc;

        // Polling stops at the deadline or once the cap is filled; a query already under way when
        // the deadline passes still completes and its lines are kept.
        while (DateTime.UtcNow < deadline && collected.Count < cap)
        {
            // Each poll asks only for the remaining room, so with cap=100 and 40 lines collected
            // the next query is limited to 60.
            var batch = await store.Logs.QueryAsync(
                new LogQuery
                {
                    SiteId = siteId,
                    Contains = contains,
                    MinLevel = level,
                    Kind = kindFilter,
                    SinceUtc = followCursor,
                    UntilUtc = untilUtc,
                    Limit = cap - collected.Count,
                },
                cancellationToken).ConfigureAwait(false);

            if (batch.Count > 0)
            {
                // Batches are read newest first, so they are appended in reverse to keep collected
                // in oldest-first order across polls.
                for (var i = batch.Count - 1; i >= 0; i--)
                {
                    collected.Add(batch[i]);
                }

                // The cursor moves to the newest line read plus one millisecond, so the next poll
                // starts after lines already collected.
                cursor = batch[0].TimestampUtc;
                followCursor = cursor.AddMilliseconds(1);
            }
            else
            {
                // An empty poll waits 250 ms before retrying; cancelling the token ends the wait
                // by throwing.
                await Task.Delay(250, cancellationToken).ConfigureAwait(false);
            }
        }

        // Reversing the oldest-first list restores newest-first order. For example, batches
        // [c,b,a] then [e,d] collect a,b,c,d,e and return e,d,c,b,a.
        collected.Reverse();
        return collected;
    }

    [McpServerTool(Name = "srv_logs_clear"), Description(
        "Deletes captured log lines. Pass a site to drop only that site's rows; omit site to empty the whole store. " +
        "Requires confirm='clear'. New lines will start arriving again as soon as workloads log.")]
    public async Task<string> ClearLogsAsync(
        [Description("Site slug or id. Omit to clear every captured line.")] string? site = null,
        [Description("Must be the word 'clear'. A guard against accidental wipes.")] string confirm = "",
        CancellationToken cancellationToken = default)
    {
        // The ordinal comparison accepts only the exact lower-case word, so 'Clear' is refused.
        // The check runs before any site resolution or permission check.
        if (!string.Equals(confirm, "clear", StringComparison.Ordinal))
        {
            throw new McpException("confirm must be 'clear'. Refusing to delete logs.");
        }

        string? siteId = null;
        string? slug = null;
        Principal principal;
        // Clearing one site needs ManageSites on that site. Clearing every site needs
        // ManageCluster, and siteId stays null for that path.
        if (!string.IsNullOrWhiteSpace(site))
        {
            var (s, p) = await ResolveForAsync(site, Permission.ManageSites, cancellationToken).ConfigureAwait(false);
            siteId = s.Id;
            slug = s.Slug;
            principal = p;
        }
        else
        {
            principal = await guard.RequireClusterAsync(Permission.ManageCluster, cancellationToken).ConfigureAwait(false);
        }

        // A null siteId is passed through to ClearAsync, which targets the whole store; the
        // returned count feeds both the audit detail and the reply.
        var cleared = await store.Logs.ClearAsync(siteId, cancellationToken).ConfigureAwait(false);
        // The audit entry is written only after the delete returns and records the deleted count
        // as JSON, e.g. {"via":"mcp","cleared":42}. The doubled braces are escapes in the
        // interpolated string.
        await guard.AuditAsync(principal, "logs.clear", "logs", siteId, $"{{\"via\":\"mcp\",\"cleared\":{cleared}}}", true, cancellationToken)
            .ConfigureAwait(false);
        // The slug is set only on the single-site path, so it decides whether the reply names a
        // site or the whole cluster.
        return slug is null
            ? $"Cleared {cleared} log line(s) across the cluster."
            : $"Cleared {cleared} log line(s) for site '{slug}'.";
    }

    [McpServerTool(Name = "srv_audit"), Description(
        "Administrative actions, newest first, including actions taken by agents. " +
        "Use this to answer 'who changed what, and when'.")]
    public async Task<IReadOnlyList<AuditEntry>> AuditAsync(
        [Description("How far back to look, in days. Defaults to 7.")] int days = 7,
        [Description("Maximum entries. Defaults to 100.")] int limit = 100,
        CancellationToken cancellationToken = default)
    {
        // The window reaches back at least one day, so days=0 reads the last day, and the entry
        // cap is held to 1..1000 as in srv_logs.
        await guard.RequireClusterAsync(Permission.ViewAudit, cancellationToken).ConfigureAwait(false);
        return await store.Audit.QueryAsync(
            fromUtc: DateTimeOffset.UtcNow.AddDays(-Math.Max(1, days)),
            toUtc: DateTimeOffset.UtcNow,
            cancellationToken: cancellationToken,
            limit: Math.Clamp(limit, 1, 1000)).ConfigureAwait(false);
    }
}
