using System.Security.Cryptography;
using System.Text.Json;
using Elvitia.Srv.Abstractions;
using Elvitia.Srv.Abstractions.Admin;
using Elvitia.Srv.Abstractions.Analytics;
using Elvitia.Srv.Abstractions.Api;
using Elvitia.Srv.Abstractions.Config;
using Elvitia.Srv.Abstractions.Control;
using Elvitia.Srv.Abstractions.Json;
using Elvitia.Srv.Control.Auth;
using Elvitia.Srv.Control.Certificates;
using Elvitia.Srv.Control.Logging;
using Elvitia.Srv.Control.Services;
using Elvitia.Srv.Control.Snapshot;
using Elvitia.Srv.Control.Updates;
using Elvitia.Srv.Abstractions.Nodes;
using Elvitia.Srv.Abstractions.Sites;
using Elvitia.Srv.Core.Analytics;
using Elvitia.Srv.Data;
using Elvitia.Srv.Domains.Cloudflare;
using Elvitia.Srv.Mcp;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using ClusterSetup = Elvitia.Srv.Abstractions.Api.ClusterSetup;
using LogLevel = Elvitia.Srv.Abstractions.Admin.LogLevel;

namespace Elvitia.Srv.Control.Api;

/// <summary>
/// The administration API: sites, nodes, the data plane pull, status, and module administration that plugins
/// contribute to. Every endpoint but the CRLs authorizes the caller first.
/// </summary>
internal static class AdminApi
{
    private static readonly DateTimeOffset ServerStartedUtc = DateTimeOffset.UtcNow;

    public static void MapAdminApi(this IEndpointRouteBuilder app)
    {
        // The group requires the named CORS policy rather than relying on a global one, so cross-origin calls are
        // allowed for these routes only.
        var api = app.MapGroup("/api/v1").DisableAntiforgery().RequireCors("srv-api");
        MapServer(api);
        MapUpdates(api);
        MapDataPlane(api);
        MapSites(api);
        MapNodes(api);
        MapCertificates(api);
        MapTelemetry(api);
        MapAccess(api);
        DomainApi.MapDomains(api);
        BundleApi.MapBundles(api);
    }

    // ——— server ———

    private static void MapServer(IEndpointRouteBuilder api)
    {
        api.MapGet("/version", async (HttpContext context, CancellationToken cancellationToken) =>
        {
            var (_, denied) = await ApiHelpers.AuthorizeAsync(context, Permission.ViewSites, cancellationToken);
            return denied ?? Results.Ok(new ServerInfo { Version = SrvVersion.Current, StartedUtc = ServerStartedUtc });
        });
    }

    // ——— updates ———

    private static void MapUpdates(IEndpointRouteBuilder api)
    {
        // The data-plane pull side: a worker asks what the fleet is moving to, then streams that version. Data plane
        // only, because the stream is the installable the source distributes.
        api.MapGet("/updates/current", async (HttpContext context, UpdateCache cache, CancellationToken cancellationToken) =>
        {
            var denied = await ApiHelpers.RequireDataPlaneAsync(context, cancellationToken);
            if (denied is not null) return denied;
            var current = cache.Current;
            return current is null ? Results.NoContent() : Results.Ok(current);
        });

        api.MapGet("/updates/{version}/{rid}", async (HttpContext context, UpdateCache cache, string version, string rid, CancellationToken cancellationToken) =>
        {
            var denied = await ApiHelpers.RequireDataPlaneAsync(context, cancellationToken);
            if (denied is not null) return denied;
            var stream = await cache.OpenAsync(version, rid, cancellationToken);
            if (stream is null) return ApiHelpers.NotFound("update", $"{version}/{rid}");
            var hash = await cache.HashAsync(version, rid, cancellationToken);
            if (hash is not null) context.Response.Headers["X-Srv-Update-Hash"] = hash;
            return Results.Stream(stream, "application/zip");
        });

        api.MapGet("/updates/status", async (HttpContext context, ClusterUpdateService updates, CancellationToken cancellationToken) =>
        {
            var (_, denied) = await ApiHelpers.AuthorizeAsync(context, Permission.ManageCluster, cancellationToken);
            if (denied is not null) return denied;
            var status = await updates.StatusAsync(cancellationToken);
            return Results.Ok(status);
        });

        // Every component's version on the source and on the fleet, for the Components page.
        api.MapGet("/updates/versions", async (HttpContext context, IComponentVersionsView view, CancellationToken cancellationToken) =>
        {
            var (_, denied) = await ApiHelpers.AuthorizeAsync(context, Permission.ViewNodes, cancellationToken);
            return denied
                ?? Results.Ok(await view.GetAsync(cancellationToken));
        });

        api.MapPost("/updates/now", async (HttpContext context, ClusterUpdateService updates, CancellationToken cancellationToken) =>
        {
            var (principal, denied) = await ApiHelpers.AuthorizeAsync(context, Permission.ManageCluster, cancellationToken);
            if (denied is not null) return denied;
            // Forces a re-check rather than waiting for the next tick; the result is the status either way.
            var status = await updates.ForceAsync(principal!, cancellationToken);
            return Results.Ok(status);
        });
    }

    // ——— data plane ———

    /// <summary>The data-plane endpoints. Workers call these.</summary>
    private static void MapDataPlane(IEndpointRouteBuilder api)
    {
        api.MapGet("/config", async (
            HttpContext context,
            SnapshotBuilder builder,
            ISrvStore store,
            long? since,
            CancellationToken cancellationToken) =>
        {
            var (principal, denied) = await ApiHelpers.AuthorizeAsync(context, Permission.ViewSites, cancellationToken);
            if (denied is not null) return denied;

            // A cheap version check first: if the worker already holds this build, don't marshal the whole cluster.
            var current = await store.Cluster.GetConfigVersionAsync(cancellationToken);
            if (since is not null && since.Value >= current) return Results.StatusCode(StatusCodes.Status304NotModified);

            // Only a cluster node gets the cluster-only parts of the snapshot; a human console reading the same
            // endpoint does not.
            var forCluster = principal!.Kind == PrincipalKind.System;
            return Results.Ok(await builder.GetAsync(forCluster, cancellationToken));
        });

        // A node pushes its telemetry as an analytics segment.
        api.MapPost("/analytics", async (HttpContext context, ISrvStore store, ILoggerFactory loggers, CancellationToken cancellationToken) =>
        {
            var denied = await ApiHelpers.RequireDataPlaneAsync(context, cancellationToken);
            if (denied is not null) return denied;

            using var buffer = new MemoryStream();
            await context.Request.Body.CopyToAsync(buffer, cancellationToken);
            buffer.Position = 0;

            // A shard this version cannot decode is rejected rather than half-ingested.
            SegmentReadResult segment;
            try { segment = SegmentReader.Read(buffer); }
            catch (InvalidDataException ex) { return ApiHelpers.Invalid($"Not a readable analytics segment: {ex.Message}"); }

            var logger = loggers.CreateLogger("Analytics");
            if (segment.CorruptBlocks > 0 || segment.Truncated)
            {
                // The loss already happened on the node; logging it here makes it visible.
                logger.LogWarning("Segment {Segment} arrived damaged: {Corrupt} corrupt block(s), truncated={Truncated}. Ingesting what survived.",
                    segment.SegmentId, segment.CorruptBlocks, segment.Truncated);
            }

            var batch = new AnalyticsBatch
            {
                NodeId = context.Request.Headers["X-Srv-Node"].FirstOrDefault() ?? "unknown",
                SegmentId = segment.SegmentId,
                Events = segment.Events,
                DroppedEvents = segment.DroppedEvents
            };

            bool accepted;
            try { accepted = await store.Analytics.IngestAsync(batch, cancellationToken); }
            catch (Exception ex)
            {
                // A store failure is reported as unavailable, not as invalid data, so the node keeps the shard and
                // sends it again later.
                logger.LogError(ex, "Analytics ingest failed for segment {Segment}.", segment.SegmentId);
                return ApiHelpers.Problem(StatusCodes.Status503ServiceUnavailable, "analytics_unavailable", ex.Message);
            }

            return Results.Ok(new { accepted, events = segment.Events.Count, segmentId = segment.SegmentId });
        });

        // Log ingest: the node POSTs a batch of its logs; the control plane appends them to its log
        // store, where the Logs page reads.
        api.MapPost("/logs", async (HttpContext context, ISrvStore store, RecentLogIds recentIds, List<LogEntry> entries, CancellationToken cancellationToken) =>
        {
            var denied = await ApiHelpers.RequireDataPlaneAsync(context, cancellationToken);
            if (denied is not null) return denied;
            if (entries.Count == 0) return Results.Ok(new { ingested = 0, rejected = 0 });

            var header = context.Request.Headers["X-Srv-Node"].FirstOrDefault();
            if (!string.IsNullOrEmpty(header))
                for (var i = 0; i < entries.Count; i++)
                    if (string.IsNullOrEmpty(entries[i].NodeId))
                        entries[i] = entries[i] with { NodeId = header };

            // RecentLogIds remembers which entries the node already delivered; only the rest are appended, so
            // re-sending a batch costs nothing.
            var (ingested, rejected) = await recentIds.AppendNewAsync(store.Logs, entries, cancellationToken);
            return Results.Ok(new { ingested, rejected });
        });

        // A node publishes what it has enrolled as. This is observation, not configuration to honour.
        api.MapPost("/nodes/report", async (HttpContext context, ISrvStore store, List<NodeDescriptor> nodes, CancellationToken cancellationToken) =>
        {
            var denied = await ApiHelpers.RequireDataPlaneAsync(context, cancellationToken);
            if (denied is not null) return denied;

            var aliases = new Dictionary<string, int>(nodes.Count, StringComparer.Ordinal);
            foreach (var node in nodes)
            {
                await store.Nodes.UpsertAsync(node, cancellationToken);
                aliases[node.Id] = await store.Nodes.EnsureRuntimeIdAsync(node.Id, cancellationToken);
            }

            // Record that this report landed, when, and how many it carried. Change-only, so a node reported
            // every few seconds does not churn the cluster table with a timestamp.
            var names = nodes.Select(n => n.Name).ToArray();
            var previous = await store.Cluster.GetValueAsync("cluster.last-node-report", cancellationToken);
            var last = previous is null ? null : JsonSerializer.Deserialize<NodeReportReceipt>(previous, SrvJsonContext.Default.NodeReportReceipt);
            bool unchanged = last is not null && last.Count == nodes.Count
                && last.Names.SequenceEqual(names, StringComparer.Ordinal);
            if (!unchanged)
            {
                try
                {
                    await store.Cluster.SetValueAsync(
                        "cluster.last-node-report",
                        JsonSerializer.Serialize(new NodeReportReceipt { ReportedUtc = DateTimeOffset.UtcNow, Count = nodes.Count, Names = names }, SrvJsonContext.Default.NodeReportReceipt),
                        cancellationToken);
                }
                catch (InvalidOperationException)
                {
                    // The receipt is best-effort; losing it must not fail the report itself.
                }
            }

            return Results.Ok(new NodeRosterResponse { Count = nodes.Count, Aliases = aliases });
        });
    }

    // ——— sites ———

    private static void MapSites(IEndpointRouteBuilder api)
    {
        api.MapGet("/sites", ListSitesAsync);

        // Accounts that own sites, for the browse view's account picker. Compiled from the
        // sites in the store, not persisted, so there is no second source to disagree with.
        api.MapGet("/accounts", async (HttpContext context, ISrvStore store, CancellationToken cancellationToken) =>
        {
            var (principal, denied) = await ApiHelpers.AuthorizeAsync(context, Permission.ViewSites, cancellationToken);
            if (denied is not null) return denied;

            // A caller who may not browse accounts gets no list at all.
            if (!principal!.CanBrowseAccounts) return Results.Ok(Array.Empty<AccountSummary>());

            var sites = await store.Sites.ListAsync(cancellationToken);
            var accounts = sites
                .Where(s => !string.IsNullOrEmpty(s.AccountId))
                .GroupBy(s => s.AccountId!, StringComparer.Ordinal)
                .Select(g => new AccountSummary
                {
                    Id = g.Key,
                    // The account name is denormalized onto each site, so take any one that has it. Null when none
                    // does yet.
                    Name = g.Select(s => s.AccountName).FirstOrDefault(n => !string.IsNullOrEmpty(n)),
                    SiteCount = g.Count()
                })
                .OrderBy(a => a.Name ?? a.Id)
                .ToList();
            return Results.Ok(accounts);
        });

        api.MapGet("/sites/{id}", async (HttpContext context, ISrvStore store, string id, CancellationToken cancellationToken) =>
        {
            // A caller may read its own site but not a neighbour's by guessing an id.
            var (_, denied) = await ApiHelpers.AuthorizeSiteAsync(context, id, Permission.ViewSites, cancellationToken);
            if (denied is not null) return denied;
            var site = await store.Sites.GetAsync(id, cancellationToken) ?? await store.Sites.GetBySlugAsync(id, cancellationToken);
            return site is null ? ApiHelpers.NotFound("site", id) : Results.Ok(SnapshotDefaults.WithDefaults(site));
        });

        api.MapPost("/sites", async (
            HttpContext context,
            ISrvStore store,
            SnapshotBuilder snapshots,
            AlnoVioSiteBootstrap alnoVioBootstrap,
            ElvitiaMailSiteBootstrap elvitiaMailBootstrap,
            SiteWriteRequest request,
            CancellationToken cancellationToken) =>
        {
            var (principal, denied) = await ApiHelpers.AuthorizeAsync(context, Permission.ManageSites, cancellationToken);
            if (denied is not null) return denied;

            // Only an account caller creates sites, so every site is filed under an account.
            if (string.IsNullOrEmpty(principal!.AccountId))
                return ApiHelpers.Problem(StatusCodes.Status403Forbidden, "no_account", "Sign in with a Fenvinor account to create a site.");

            // A freshly created site defaults to the first ready node and is pinned to it.
            var site = MailSiteRules.Normalize(request
                .ToSite(Guid.NewGuid().ToString("n"), accountId: principal.AccountId, accountName: principal.AccountName));

            var firstReady = await FirstReadyNodeIdAsync(store, cancellationToken);
            site = MailSiteRules.WithDefaultPin(site, firstReady);

            {
                var (linked, linkErr) = await NormalizeAlnoVioLinksAsync(store, site, cancellationToken);
                if (linkErr is not null) return linkErr;
                site = linked;
            }

            var invalid = await ValidateAsync(store, site, cancellationToken);
            if (invalid is not null) return invalid;

            if (!await store.Sites.IsSlugAvailableAsync(site.Slug, cancellationToken))
                return ApiHelpers.Conflict($"A site with slug '{site.Slug}' already exists.");

            var created = await store.Sites.CreateAsync(SnapshotDefaults.WithDefaults(site), cancellationToken);
            // Provision before publishing so the workers only ever see a complete document.
            created = await alnoVioBootstrap.EnsureDefaultsAsync(
                created,
                principal.DisplayName,
                cancellationToken,
                request.AlnoVioBootstrapToken);
            created = await elvitiaMailBootstrap.EnsureDefaultsAsync(created, principal.DisplayName, cancellationToken);
            await snapshots.PublishAsync(cancellationToken);
            await ApiHelpers.AuditAsync(store, principal, "site.create", "site", created.Id, true,
                new { created.Slug, Kind = created.Workload.Kind.ToString() }, cancellationToken);
            return Results.Created($"/api/v1/sites/{created.Id}", created);
        });

        api.MapPut("/sites/{id}", UpdateSiteAsync);

        api.MapDelete("/sites/{id}", async (HttpContext context, ISrvStore store, SnapshotBuilder snapshots, string id, CancellationToken cancellationToken) =>
        {
            var (principal, denied) = await ApiHelpers.AuthorizeSiteAsync(context, id, Permission.ManageSites, cancellationToken);
            if (denied is not null) return denied;
            var site = await store.Sites.GetAsync(id, cancellationToken) ?? await store.Sites.GetBySlugAsync(id, cancellationToken);
            if (site is null) return ApiHelpers.NotFound("site", id);
            await store.Sites.DeleteAsync(site.Id, cancellationToken);
            await snapshots.PublishAsync(cancellationToken);
            await ApiHelpers.AuditAsync(store, principal, "site.delete", "site", site.Id, true, new { site.Slug }, cancellationToken);
            return Results.NoContent();
        });

        // Lifecycle is tiered separately from general site editing: start/stop/maintenance
        // and restart need ManageSites on the site. Restart returns 202; the other lifecycle calls return 200 and
        // the new state.
        foreach (var action in new[] { "start", "stop", "maintenance" })
        {
            api.MapPost($"/sites/{{id}}/{action}", async (HttpContext context, ISrvStore store, SnapshotBuilder snapshots, string id, CancellationToken cancellationToken) =>
            {
                var (principal, denied) = await ApiHelpers.AuthorizeSiteAsync(context, id, Permission.ManageSites, cancellationToken);
                if (denied is not null) return denied;
                var site = await store.Sites.GetAsync(id, cancellationToken) ?? await store.Sites.GetBySlugAsync(id, cancellationToken);
                if (site is null) return ApiHelpers.NotFound("site", id);
                var started = SiteLifecycle.Apply(site, action);
                var refusal = MailSiteRules.RefuseRunning(started);
                if (refusal is not null)
                    return ApiHelpers.Problem(StatusCodes.Status400BadRequest, "ptr_not_verified", refusal);
                var updated = await store.Sites.UpdateAsync(started, cancellationToken);
                await snapshots.PublishAsync(cancellationToken);
                await ApiHelpers.AuditAsync(store, principal, $"site.{action}", "site", site.Id, true, null, cancellationToken);
                return Results.Ok(updated);
            });
        }

        api.MapPost("/sites/{id}/restart", async (HttpContext context, ISrvStore store, SnapshotBuilder snapshots, string id, CancellationToken cancellationToken) =>
        {
            var (principal, denied) = await ApiHelpers.AuthorizeSiteAsync(context, id, Permission.ManageSites, cancellationToken);
            if (denied is not null) return denied;
            var site = await store.Sites.GetAsync(id, cancellationToken) ?? await store.Sites.GetBySlugAsync(id, cancellationToken);
            if (site is null) return ApiHelpers.NotFound("site", id);
            await store.Sites.UpdateAsync(SiteLifecycle.Apply(site, "restart"), cancellationToken);
            await snapshots.PublishAsync(cancellationToken);
            await ApiHelpers.AuditAsync(store, principal, "site.restart", "site", site.Id, true, null, cancellationToken);
            return Results.Accepted($"/api/v1/sites/{site.Id}");
        });

        // Node pin: set the site's affinity to a known node. WriteSites gates it.
        api.MapPut("/sites/{id}/pin", async (
            HttpContext context,
            ISrvStore store,
            SnapshotBuilder snapshots,
            string id,
            PinSiteRequest request,
            CancellationToken cancellationToken) =>
        {
            var (principal, denied) = await ApiHelpers.AuthorizeSiteAsync(context, id, Permission.ManageSites, cancellationToken);
            if (denied is not null) return denied;

            var site = await store.Sites.GetAsync(id, cancellationToken) ?? await store.Sites.GetBySlugAsync(id, cancellationToken);
            if (site is null) return ApiHelpers.NotFound("site", id);

            var nodes = await store.Nodes.ListAsync(cancellationToken);
            var node = SitePin.ResolveNode(nodes, request.Node, out var message);
            if (node is null)
                return ApiHelpers.Problem(StatusCodes.Status400BadRequest, "unknown_node", message);

            var updated = await store.Sites.UpdateAsync(SitePin.With(site, node.Id), cancellationToken);
            await snapshots.PublishAsync(cancellationToken);
            await ApiHelpers.AuditAsync(
                store,
                principal,
                "site.pin",
                "site",
                site.Id,
                true,
                new
                {
                    Node = node.Id,
                    NodeName = node.Name,
                    PreviousNode = site.Policy.PinnedNodeId
                },
                cancellationToken);
            return Results.Ok(updated);
        });

        api.MapDelete("/sites/{id}/pin", async (HttpContext context, ISrvStore store, SnapshotBuilder snapshots, string id, CancellationToken cancellationToken) =>
        {
            var (principal, denied) = await ApiHelpers.AuthorizeSiteAsync(context, id, Permission.ManageSites, cancellationToken);
            if (denied is not null) return denied;

            var site = await store.Sites.GetAsync(id, cancellationToken) ?? await store.Sites.GetBySlugAsync(id, cancellationToken);
            if (site is null) return ApiHelpers.NotFound("site", id);

            var refusal = SitePin.RefuseUnpin(site);
            if (refusal is not null)
                return ApiHelpers.Problem(StatusCodes.Status400BadRequest, "pin_required", refusal);

            var updated = await store.Sites.UpdateAsync(SitePin.With(site, null), cancellationToken);
            await snapshots.PublishAsync(cancellationToken);
            await ApiHelpers.AuditAsync(
                store,
                principal,
                "site.unpin",
                "site",
                site.Id,
                true,
                new { PreviousNode = site.Policy.PinnedNodeId },
                cancellationToken);
            return Results.Ok(updated);
        });

        // Resolve the control-plane base a managed-app site should call for LAN AlnoVio. The {db} must
        // be a granted AlnoVio, so a caller cannot use this endpoint to discover arbitrary hostnames.
        api.MapGet("/sites/{id}/alnovio/{db}/origin", async (
            HttpContext context,
            ISrvStore store,
            string id,
            string db,
            CancellationToken cancellationToken) =>
        {
            var (principal, denied) = await ApiHelpers.AuthorizeSiteAsync(context, id, Permission.ViewSites, cancellationToken);
            if (denied is not null) return denied;

            var app = await store.Sites.GetAsync(id, cancellationToken)
                ?? await store.Sites.GetBySlugAsync(id, cancellationToken);
            if (app is null) return ApiHelpers.NotFound("site", id);

            var database = await store.Sites.GetAsync(db, cancellationToken)
                ?? await store.Sites.GetBySlugAsync(db, cancellationToken);
            if (database is null || database.Workload.Kind != WorkloadKind.AlnoVio)
                return ApiHelpers.NotFound("site", db);
            if (!AlnoVioAccess.HasGrant(app, database))
            {
                return ApiHelpers.Problem(
                    StatusCodes.Status403Forbidden,
                    "alnovio_not_granted",
                    $"Site '{app.Slug}' is not granted AlnoVio '{database.Slug}'. Same account is not enough; " +
                    "link the database on the app.");
            }

            var origin = await ResolveAlnoVioOriginAsync(store, database, cancellationToken);
            return origin is null
                ? ApiHelpers.Problem(
                    StatusCodes.Status503ServiceUnavailable,
                    "alnovio_no_node",
                    $"No node is advertising a LAN endpoint for AlnoVio '{database.Slug}'.")
                : Results.Ok(origin);
        });

        // Mint a fresh AlnoVio bootstrap token. WriteSites on this site gates it.
        api.MapPost("/sites/{id}/alnovio/tokens/refresh", async (
            HttpContext context,
            ISrvStore store,
            SnapshotBuilder snapshots,
            AlnoVioSiteBootstrap alnoVioBootstrap,
            string id,
            CancellationToken cancellationToken) =>
        {
            var (principal, denied) = await ApiHelpers.AuthorizeSiteAsync(context, id, Permission.ManageSites, cancellationToken);
            if (denied is not null) return denied;

            var site = await store.Sites.GetAsync(id, cancellationToken) ?? await store.Sites.GetBySlugAsync(id, cancellationToken);
            if (site is null) return ApiHelpers.NotFound("site", id);

            try
            {
                var updated = await alnoVioBootstrap.RefreshBootstrapTokenAsync(
                    site,
                    principal.DisplayName,
                    requestedToken: null,
                    cancellationToken).ConfigureAwait(false);
                await snapshots.PublishAsync(cancellationToken);
                await ApiHelpers.AuditAsync(
                    store,
                    principal,
                    "site.alnovio.token.refresh",
                    "site",
                    site.Id,
                    true,
                    new { updated.Slug },
                    cancellationToken);
                return Results.Ok(updated);
            }
            catch (InvalidOperationException ex)
            {
                // The bootstrap explains why the token cannot be refreshed.
                return ApiHelpers.Problem(StatusCodes.Status400BadRequest, "alnovio_token", ex.Message);
            }
        });

        // Elvitia.Mail DNS bootstrap: publish the mail records for the given address.
        // WriteSites on this site gates it.
        api.MapPost("/sites/{id}/mail/dns", async (
            HttpContext context,
            ISrvStore store,
            ElvitiaMailDnsBootstrap mailDns,
            string id,
            MailDnsRequest request,
            CancellationToken cancellationToken) =>
        {
            var (principal, denied) = await ApiHelpers.AuthorizeSiteAsync(context, id, Permission.ManageSites, cancellationToken);
            if (denied is not null) return denied;

            var site = await store.Sites.GetAsync(id, cancellationToken)
                ?? await store.Sites.GetBySlugAsync(id, cancellationToken);
            if (site is null) return ApiHelpers.NotFound("site", id);
            if (site.Workload is not ElvitiaMailWorkload)
                return ApiHelpers.Invalid("Mail DNS can only be published for a elvitiaMail site.");
            if (MailSiteRules.IsGoLiveBlocked(site))
                return ApiHelpers.Problem(StatusCodes.Status400BadRequest, "ptr_not_verified",
                    "Verify the mail hostname PTR before publishing MX or starting the site.");
            if (string.IsNullOrWhiteSpace(request.Address))
                return ApiHelpers.Invalid("An IP address is required (the same one domain point uses).");

            try
            {
                var records = await mailDns.PublishAsync(site, request.Address, cancellationToken);
                await ApiHelpers.AuditAsync(store, principal, "mail.dns", "site", site.Id, true,
                    new { request.Address, records.Count }, cancellationToken);
                return Results.Ok(records);
            }
            catch (ArgumentException ex)
            {
                return ApiHelpers.Invalid(ex.Message);
            }
            catch (InvalidOperationException ex)
            {
                return ApiHelpers.Problem(StatusCodes.Status409Conflict, "mail_dns", ex.Message);
            }
            catch (MailDnsPublishException ex)
            {
                await ApiHelpers.AuditAsync(store, principal, "mail.dns", "site", site.Id, true,
                    new { request.Address, published = ex.Published.Count, failed = ex.Failures.Select(f => f.Zone).ToArray() },
                    cancellationToken);
                return ApiHelpers.Problem(StatusCodes.Status424FailedDependency, "dns_error", ex.Message);
            }
            catch (DnsProviderException ex)
            {
                return ApiHelpers.Problem(StatusCodes.Status424FailedDependency, "dns_error", ex.Message);
            }
        });

        api.MapPost("/sites/{id}/mail/ptr", async (
            HttpContext context,
            ISrvStore store,
            SnapshotBuilder snapshots,
            MailPtrVerifier verifier,
            string id,
            MailPtrRequest request,
            CancellationToken cancellationToken) =>
        {
            var (principal, denied) = await ApiHelpers.AuthorizeSiteAsync(context, id, Permission.ManageSites, cancellationToken);
            if (denied is not null) return denied;

            var site = await store.Sites.GetAsync(id, cancellationToken)
                ?? await store.Sites.GetBySlugAsync(id, cancellationToken);
            if (site is null) return ApiHelpers.NotFound("site", id);

            var (outcome, updated) = await verifier.VerifyAsync(site, request.Name, request.Address, cancellationToken);
            if (!outcome.Success || updated is null)
            {
                return ApiHelpers.Problem(
                    StatusCodes.Status400BadRequest,
                    outcome.Code ?? "invalid_request",
                    outcome.Message ?? "PTR verification failed.");
            }

            await snapshots.PublishAsync(cancellationToken);
            await ApiHelpers.AuditAsync(store, principal, "mail.ptr", "site", site.Id, true,
                new { request.Name, request.Address }, cancellationToken);
            return Results.Ok(updated);
        });
    }

    // ——— nodes ———

    private static void MapNodes(IEndpointRouteBuilder api)
    {
        api.MapGet("/nodes", async (HttpContext context, ISrvStore store, CancellationToken cancellationToken) =>
        {
            var (_, denied) = await ApiHelpers.AuthorizeAsync(context, Permission.ViewNodes, cancellationToken);
            if (denied is not null) return denied;
            return Results.Ok(await store.Nodes.ListAsync(cancellationToken));
        });

        api.MapGet("/nodes/enrollments", async (HttpContext context, EnrollmentStore enrollments, CancellationToken cancellationToken) =>
        {
            var (_, denied) = await ApiHelpers.AuthorizeAsync(context, Permission.ViewNodes, cancellationToken);
            return denied ?? Results.Ok(await enrollments.ListAsync(cancellationToken));
        });

        // A node announces itself (data plane only). The enrollment is Pending until an administrator approves it.
        api.MapPost("/nodes/enrollments", async (
            HttpContext context,
            EnrollmentStore enrollments,
            NodeEnrollment enrollment,
            CancellationToken cancellationToken) =>
        {
            var denied = await ApiHelpers.RequireDataPlaneAsync(context, cancellationToken);
            if (denied is not null) return denied;
            if (string.IsNullOrWhiteSpace(enrollment.Id))
                return ApiHelpers.Invalid("Enrollment id is required.");

            var existing = await enrollments.GetAsync(enrollment.Id, cancellationToken);

            // An approved enrollment is what the cluster decided on; an announcement does not change it.
            if (existing is not null && existing.Status == NodeEnrollmentStatus.Approved)
            {
                return Results.Ok(existing);
            }

            // A first announcement is stored as Pending; a repeated one keeps what is already on record.
            var observed = existing ?? (enrollment with
            {
                Status = NodeEnrollmentStatus.Pending,
                CreatedUtc = enrollment.CreatedUtc == default ? DateTimeOffset.UtcNow : enrollment.CreatedUtc
            });
            await enrollments.UpsertAsync(observed, cancellationToken);
            return Results.Ok(await enrollments.GetAsync(enrollment.Id, cancellationToken));
        });

        api.MapGet("/nodes/enrollments/{id}", async (HttpContext context, EnrollmentStore enrollments, string id, CancellationToken cancellationToken) =>
        {
            var (_, denied) = await ApiHelpers.AuthorizeAsync(context, Permission.ManageNodes, cancellationToken);
            if (denied is not null) return denied;
            var enrollment = await enrollments.GetAsync(id, cancellationToken);
            return enrollment is null ? ApiHelpers.NotFound("enrollment", id) : Results.Ok(enrollment);
        });

        api.MapPost("/nodes/enrollments/{id}/approve", async (HttpContext context, ISrvStore store, EnrollmentStore enrollments, SnapshotBuilder snapshots, string id, CancellationToken cancellationToken) =>
        {
            var (principal, denied) = await ApiHelpers.AuthorizeAsync(context, Permission.ManageNodes, cancellationToken);
            if (denied is not null) return denied;
            var enrollment = await enrollments.GetAsync(id, cancellationToken);
            if (enrollment is null) return ApiHelpers.NotFound("enrollment", id);

            if (enrollment.Status != NodeEnrollmentStatus.Approved)
            {
                enrollment = enrollment with { Status = NodeEnrollmentStatus.Approved, ApprovedUtc = DateTimeOffset.UtcNow };
                await enrollments.UpsertAsync(enrollment, cancellationToken);

                var settings = await store.Cluster.GetSettingsAsync(cancellationToken);
                var approved = settings.ApprovedEnrollmentIds.ToList();
                if (!approved.Contains(id, StringComparer.Ordinal))
                {
                    approved.Add(id);
                    await store.Cluster.SaveSettingsAsync(settings with { ApprovedEnrollmentIds = approved }, cancellationToken);
                    await snapshots.PublishAsync(cancellationToken);
                }
                await ApiHelpers.AuditAsync(store, principal, "node.enroll.approve", "node", id, true, null, cancellationToken);
            }
            return Results.Ok(enrollment);
        });

        // The on-demand GET of the secret. A separate endpoint from the settings read and the config pull, so
        // reading it is a deliberate operation rather than a side effect of anything else.
        api.MapGet("/cluster/join-token", async (HttpContext context, ISrvStore store, CancellationToken cancellationToken) =>
        {
            var (_, denied) = await ApiHelpers.AuthorizeAsync(context, Permission.ManageNodes, cancellationToken);
            if (denied is not null) return denied;
            var token = await store.Cluster.GetValueAsync(ClusterKeys.JoinToken, cancellationToken);
            return Results.Ok(new JoinTokenResponse { JoinToken = token });
        });

        api.MapPost("/cluster/join-token/rotate", async (HttpContext context, ISrvStore store, CancellationToken cancellationToken) =>
        {
            var (principal, denied) = await ApiHelpers.AuthorizeAsync(context, Permission.ManageNodes, cancellationToken);
            if (denied is not null) return denied;
            var minted = ApiTokens.Mint();
            await store.Cluster.SetValueAsync(ClusterKeys.JoinToken, minted.Value, cancellationToken);
            await ApiHelpers.AuditAsync(store, principal, "cluster.join-token.rotate", null, null, true, null, cancellationToken);
            return Results.Ok(new JoinTokenResponse { JoinToken = minted.Value });
        });

        // The operator "repair a rollout" affordance: mint a fresh update generation and
        // publish immediately.
        api.MapPost("/cluster/rollout/retry", RetryRolloutAsync);

        // The trusted forwarding proxies, read out of and written into the cluster settings.
        api.MapGet("/cluster/trusted-proxies", GetTrustedProxiesAsync);
        api.MapPut("/cluster/trusted-proxies", SetTrustedProxiesAsync);

        // ——— diagnostics ———

        // Read-only and assembled from the same store reads the console's pages do. It carries the join token's
        // absence or presence only through the store, never through this document.
        api.MapGet("/cluster/debug", async (HttpContext context, ISrvStore store, EnrollmentStore enrollments, CancellationToken cancellationToken) =>
        {
            var (_, denied) = await ApiHelpers.AuthorizeAsync(context, Permission.ViewNodes, cancellationToken);
            return denied ?? Results.Ok(await BuildDebugAsync(store, enrollments, cancellationToken));
        });

        // ——— review flow: the wizard's operator route ———

        // What the setup page renders, in one call so it is one consistent document: the cluster settings, the host
        // records, the join token and the same diagnostics.
        api.MapGet("/cluster/setup", async (HttpContext context, ISrvStore store, EnrollmentStore enrollments, CancellationToken cancellationToken) =>
        {
            var (_, denied) = await ApiHelpers.AuthorizeAsync(context, Permission.ManageNodes, cancellationToken);
            if (denied is not null) return denied;

            var settings = await store.Cluster.GetSettingsAsync(cancellationToken);
            var saved = await HostSetupStore.ListAsync(store, cancellationToken);
            // Announced enrollments that are still pending are merged in, so the page shows what awaits approval.
            var enrollmentList = await enrollments.ListAsync(cancellationToken);
            var hosts = HostSetupStore.MergeWithEnrollments(saved, enrollmentList);
            string? token = await store.Cluster.GetValueAsync(ClusterKeys.JoinToken, cancellationToken);
            var debug = await BuildDebugAsync(store, enrollments, cancellationToken);

            return Results.Ok(new ClusterSetup { Settings = settings, Hosts = hosts, JoinToken = token, Debug = debug });
        });

        // One save covers the whole wizard: cluster settings and the host records. Any part may be absent, so the
        // page can save just what a step changed.
        api.MapPut("/cluster/setup", async (HttpContext context, ISrvStore store, SnapshotBuilder snapshots, ClusterSetup body, CancellationToken cancellationToken) =>
        {
            var (principal, denied) = await ApiHelpers.AuthorizeAsync(context, Permission.ManageNodes, cancellationToken);
            if (denied is not null) return denied;

            if (body.Settings is not null)
            {
                // The approved set is not part of this document, so preserve what this cluster has already decided
                // rather than reset it on every save.
                var current = await store.Cluster.GetSettingsAsync(cancellationToken);
                await store.Cluster.SaveSettingsAsync(
                    body.Settings with { ApprovedEnrollmentIds = current.ApprovedEnrollmentIds },
                    cancellationToken);
            }

            if (body.Hosts is not null)
                await HostSetupStore.SaveAsync(store, body.Hosts, cancellationToken);

            await snapshots.PublishAsync(cancellationToken);
            await ApiHelpers.AuditAsync(store, principal, "cluster.setup.save", null, null, true, null, cancellationToken);

            // Return what is now stored, so a reload agrees with the save.
            var settings = await store.Cluster.GetSettingsAsync(cancellationToken);
            var hosts = await HostSetupStore.ListAsync(store, cancellationToken);
            string? token = await store.Cluster.GetValueAsync(ClusterKeys.JoinToken, cancellationToken);
            return Results.Ok(new ClusterSetup { Settings = settings, Hosts = hosts, JoinToken = token });
        });
    }

    /// <summary>
    /// Everything the diagnostics endpoint reports, read from the same store the console pages read. The caller has
    /// already authorized; this assembles the result.
    /// </summary>
    private static async Task<ClusterDebug> BuildDebugAsync(ISrvStore store, EnrollmentStore enrollments, CancellationToken cancellationToken)
    {
        // The last accepted node report, as recorded by /nodes/report. Null means no report was ever accepted.
        NodeReportReceipt? lastReport = null;
        var payload = await store.Cluster.GetValueAsync("cluster.last-node-report", cancellationToken);
        if (!string.IsNullOrWhiteSpace(payload))
            lastReport = JsonSerializer.Deserialize<NodeReportReceipt>(payload, SrvJsonContext.Default.NodeReportReceipt);

        var settings = await store.Cluster.GetSettingsAsync(cancellationToken);
        return new ClusterDebug
        {
            LastLeadReport = lastReport,
            Enrollments = await enrollments.ListAsync(cancellationToken),
            Nodes = await store.Nodes.ListAsync(cancellationToken),
            ApprovedEnrollmentIds = settings.ApprovedEnrollmentIds,
            ConfigVersion = await store.Cluster.GetConfigVersionAsync(cancellationToken)
        };
    }

    // ——— certificates ———

    private static void MapCertificates(IEndpointRouteBuilder api)
    {
        api.MapGet("/certificates", async (HttpContext context, ISrvStore store, CancellationToken cancellationToken) =>
        {
            var (_, denied) = await ApiHelpers.AuthorizeAsync(context, Permission.ViewSites, cancellationToken);
            return denied ?? Results.Ok(await store.Certificates.ListAsync(cancellationToken));
        });

        api.MapGet("/certificates/root", async (HttpContext context, CertificateService certificates, CancellationToken cancellationToken) =>
        {
            var (_, denied) = await ApiHelpers.AuthorizeAsync(context, Permission.ViewSites, cancellationToken);
            if (denied is not null) return denied;
            var der = await certificates.GetRootCertificateAsync(cancellationToken);
            // Hand over the certificate as a PEM file, which is what client software expects to install.
            var pem = PemEncoding.WriteString("CERTIFICATE", der);
            return Results.Text(pem, "application/x-pem-file");
        });

        // Issue a certificate from the internal CA for the given DNS names.
        api.MapPost("/certificates/issue", async (HttpContext context, CertificateService certificates, IssueCertificateRequest request, CancellationToken cancellationToken) =>
        {
            var (principal, denied) = await ApiHelpers.AuthorizeAsync(context, Permission.ManageCertificates, cancellationToken);
            if (denied is not null) return denied;

            if (request.DnsNames.Count == 0) return ApiHelpers.Invalid("At least one DNS name is required.");
            var descriptor = await certificates.IssueInternalAsync(request.DnsNames, cancellationToken);
            return Results.Ok(descriptor);
        });

        // The CRLs, unauthenticated: TLS clients fetch these during handshakes and no one's account is involved.
        api.MapGet("/certificates/crl", async (CertificateService certificates, CancellationToken cancellationToken) =>
        {
            var crl = await certificates.GetRevocationListAsync(cancellationToken);
            return Results.File(crl, "application/pkix-crl", "issuing.crl");
        }).AllowAnonymous();

        api.MapGet("/certificates/crl/root", async (CertificateService certificates, CancellationToken cancellationToken) =>
        {
            var crl = await certificates.GetRootRevocationListAsync(cancellationToken);
            return Results.File(crl, "application/pkix-crl", "root.crl");
        }).AllowAnonymous();

        api.MapPost("/certificates/{id}/revoke", async (HttpContext context, string id, CertificateService certificates, SnapshotBuilder snapshots, ISrvStore store, RevokeCertificateBody? request, CancellationToken cancellationToken) =>
        {
            var (principal, denied) = await ApiHelpers.AuthorizeAsync(context, Permission.ManageCertificates, cancellationToken);
            if (denied is not null) return denied;

            // Omitted means Unspecified, not an error.
            var reason = request?.Reason ?? RevocationReason.Unspecified;
            var outcome = await certificates.RevokeAsync(id, reason, cancellationToken);
            await ApiHelpers.AuditAsync(
                store,
                principal,
                "certificate.revoke",
                "certificate",
                id,
                outcome == RevocationOutcome.Revoked,
                outcome.ToString(),
                cancellationToken);

            return outcome switch
            {
                RevocationOutcome.NotFound => Results.NotFound(),
                RevocationOutcome.NotOurs => ApiHelpers.Invalid(
                    "That certificate was issued by a public CA. Revoke it with that CA; " +
                    "this control plane's CRL only covers what its internal CA issued."),
                RevocationOutcome.AlreadyRevoked => Results.Ok(new RevokeCertificateResponse { Id = id, Revoked = true, AlreadyRevoked = true }),

                // A changed CRL is a changed config version, so publish it right away.
                _ => await RevokedCreated(snapshots)
            };

            async Task<IResult> RevokedCreated(SnapshotBuilder snapshots)
            {
                await snapshots.PublishAsync(cancellationToken);
                return Results.Ok(new RevokeCertificateResponse { Id = id, Revoked = true });
            }
        });
    }

    // ——— telemetry ———

    private static void MapTelemetry(IEndpointRouteBuilder api)
    {
        api.MapGet("/analytics", async (
            HttpContext context,
            ISrvStore store,
            string? siteId,
            string? granularity,
            DateTimeOffset? from,
            DateTimeOffset? to,
            CancellationToken cancellationToken) =>
        {
            var (principal, denied) = await ApiHelpers.AuthorizeAsync(context, Permission.ViewAnalytics, cancellationToken);
            if (denied is not null) return denied;

            if (!Enum.TryParse<RollupGranularity>(granularity ?? nameof(RollupGranularity.Hour), ignoreCase: true, out var parsed))
                return ApiHelpers.Invalid($"Unknown granularity '{granularity}'. Use Minute, Hour or Day.");

            var query = new AnalyticsQuery
            {
                SiteId = siteId,
                FromUtc = from ?? DateTimeOffset.UtcNow.AddDays(-1),
                ToUtc = to ?? DateTimeOffset.UtcNow,
                Granularity = parsed
            };

            try
            {
                var summary = await store.Analytics.SummarizeAsync(query, cancellationToken);
                var buckets = await store.Analytics.QueryAsync(query, cancellationToken);
                return Results.Ok(new { summary, buckets });
            }
            catch (Exception ex)
            {
                // A failing analytics read is reported as unavailable rather than as a generic 500.
                return ApiHelpers.Problem(StatusCodes.Status503ServiceUnavailable, "analytics_unavailable",
                    $"Analytics store failed: {ex.Message}");
            }
        });

        api.MapGet("/logs", async (HttpContext context, ISrvStore store,
            string? siteId, string? nodeId, string? contains,
            string? minLevel, string? kind,
            DateTimeOffset? since, DateTimeOffset? until, int? limit, CancellationToken cancellationToken) =>
        {
            var (_, denied) = await ApiHelpers.AuthorizeAsync(context, Permission.ViewLogs, cancellationToken);
            if (denied is not null) return denied;
            if (!Enum.TryParse<LogLevel>(minLevel ?? nameof(LogLevel.Information), ignoreCase: true, out var level))
                return ApiHelpers.Invalid($"Unknown log level '{minLevel}'.");
            // Kind is optional. An unknown kind is rejected rather than ignored, so a typo never silently widens
            // the read.
            LogKind? parsedKind = null;
            if (!string.IsNullOrWhiteSpace(kind))
            {
                if (!Enum.TryParse<LogKind>(kind, ignoreCase: true, out var parsedKindValue))
                    return ApiHelpers.Invalid($"Unknown log kind '{kind}'.");
                parsedKind = parsedKindValue;
            }
            var entries = await store.Logs.QueryAsync(new LogQuery
            {
                SiteId = siteId,
                NodeId = nodeId,
                Contains = contains,
                MinLevel = level,
                Kind = parsedKind,
                SinceUtc = since,
                UntilUtc = until,
                Limit = limit ?? 200
            }, cancellationToken);
            return Results.Ok(entries);
        });

        // Clear logs on the control plane, optionally for one site: one site's logs need ManageSites
        // on that site, every site's need ManageCluster.
        api.MapDelete("/logs", async (HttpContext context, ISrvStore store, string? siteId, CancellationToken cancellationToken) =>
        {
            var (principal, denied) = string.IsNullOrWhiteSpace(siteId)
                ? await ApiHelpers.AuthorizeAsync(context, Permission.ManageCluster, cancellationToken)
                : await ApiHelpers.AuthorizeSiteAsync(context, siteId, Permission.ManageSites, cancellationToken);
            if (denied is not null) return denied;
            int cleared;
            try
            {
                cleared = await store.Logs.ClearAsync(string.IsNullOrWhiteSpace(siteId) ? null : siteId, cancellationToken);
            }
            catch (Exception ex)
            {
                return ApiHelpers.Problem(StatusCodes.Status503ServiceUnavailable, "logs_unavailable",
                    $"Logs could not be cleared: {ex.Message}");
            }
            await ApiHelpers.AuditAsync(store, principal, "logs.clear", "logs", siteId, true,
                new { cleared, siteId }, cancellationToken);
            return Results.Ok(new ClearLogsResponse { Cleared = cleared });
        });

        api.MapGet("/audit", async (HttpContext context, ISrvStore store, DateTimeOffset? from, DateTimeOffset? to,
            string? actorId, string? targetId, int? limit, CancellationToken cancellationToken) =>
        {
            var (_, denied) = await ApiHelpers.AuthorizeAsync(context, Permission.ViewAudit, cancellationToken);
            if (denied is not null) return denied;
            var entries = await store.Audit.QueryAsync(
                from ?? DateTimeOffset.UtcNow.AddDays(-7), to ?? DateTimeOffset.UtcNow,
                actorId, targetId, limit ?? 200, cancellationToken);
            return Results.Ok(entries);
        });
    }

    // ——— access control ———

    private static void MapAccess(IEndpointRouteBuilder api)
    {
        api.MapGet("/me", async (HttpContext context, CancellationToken cancellationToken) =>
        {
            var principals = context.RequestServices.GetRequiredService<PrincipalResolver>();
            var principal = await principals.ResolveAsync(context, cancellationToken);
            return principal is null ? ApiHelpers.Unauthorized() : Results.Ok(principal);
        });

        api.MapGet("/users", async (HttpContext context, ISrvStore store, CancellationToken cancellationToken) =>
        {
            var (_, denied) = await ApiHelpers.AuthorizeAsync(context, Permission.ManageUsers, cancellationToken);
            return denied ?? Results.Ok(await store.Access.ListUsersAsync(cancellationToken));
        });

        api.MapGet("/roles", async (HttpContext context, ISrvStore store, CancellationToken cancellationToken) =>
        {
            var (_, denied) = await ApiHelpers.AuthorizeAsync(context, Permission.ViewSites, cancellationToken);
            return denied ?? Results.Ok(await store.Access.ListRolesAsync(cancellationToken));
        });

        api.MapPost("/grants", async (HttpContext context, ISrvStore store, RoleAssignment request, CancellationToken cancellationToken) =>
        {
            var (principal, denied) = await ApiHelpers.AuthorizeAsync(context, Permission.ManageUsers, cancellationToken);
            if (denied is not null) return denied;
            var role = await store.Access.GetRoleAsync(request.RoleId, cancellationToken);
            if (role is null) return ApiHelpers.NotFound("role", request.RoleId);
            // You cannot grant permissions you do not yourself hold.
            if (!principal!.Can(role.Permissions))
                return ApiHelpers.Problem(StatusCodes.Status403Forbidden, "escalation", "You cannot grant permissions you do not hold yourself.");

            var granted = await store.Access.GrantAsync(request with { CreatedBy = principal.Id }, cancellationToken);
            await ApiHelpers.AuditAsync(store, principal, "access.grant", "principal", request.PrincipalId, true,
                new { request.RoleId, request.SiteId }, cancellationToken);
            return Results.Ok(granted);
        });

        api.MapDelete("/grants/{id}", async (HttpContext context, ISrvStore store, string id, CancellationToken cancellationToken) =>
        {
            var (principal, denied) = await ApiHelpers.AuthorizeAsync(context, Permission.ManageUsers, cancellationToken);
            if (denied is not null) return denied;
            if (!await store.Access.RevokeAsync(id, cancellationToken)) return ApiHelpers.NotFound("grant", id);
            await ApiHelpers.AuditAsync(store, principal, "access.revoke", "grant", id, true, null, cancellationToken);
            return Results.NoContent();
        });

        // API tokens.
        api.MapGet("/tokens", async (HttpContext context, ISrvStore store, CancellationToken cancellationToken) =>
        {
            // Tokens are credentials: only someone who can issue credentials can list them.
            var (_, denied) = await ApiHelpers.AuthorizeAsync(context, Permission.ManageTokens, cancellationToken);
            return denied ?? Results.Ok(await store.Access.ListTokensAsync(cancellationToken: cancellationToken));
        });

        api.MapPost("/tokens", async (HttpContext context, ISrvStore store, CreateTokenRequest request, CancellationToken cancellationToken) =>
        {
            var (principal, denied) = await ApiHelpers.AuthorizeAsync(context, Permission.ManageTokens, cancellationToken);
            if (denied is not null) return denied;
            var role = await store.Access.GetRoleAsync(request.RoleId, cancellationToken);
            if (role is null) return ApiHelpers.NotFound("role", request.RoleId);
            if (!principal!.Can(role.Permissions))
                return ApiHelpers.Problem(StatusCodes.Status403Forbidden, "escalation", "You cannot issue a token with permissions you do not hold yourself.");

            var minted = ApiTokens.Mint();
            var token = await store.Access.CreateTokenAsync(new ApiToken
            {
                Id = Guid.NewGuid().ToString("n"),
                Name = request.Name,
                Prefix = minted.DisplayPrefix,
                Hash = minted.Hash,
                OwnerUserId = principal.Id,
                RoleId = request.RoleId,
                SiteId = request.SiteId,
                Kind = request.Kind,
                ExpiresUtc = request.ExpiresUtc
            }, cancellationToken);

            await ApiHelpers.AuditAsync(store, principal, "token.create", "token", token.Id, true,
                new { request.Name, request.RoleId, Kind = request.Kind.ToString() }, cancellationToken);
            // The secret rides along exactly once, here. The store has only the hash.
            return Results.Ok(new TokenCreatedResponse { Token = minted.Value, Created = token });
        });

        api.MapDelete("/tokens/{id}", async (HttpContext context, ISrvStore store, string id, CancellationToken cancellationToken) =>
        {
            var (principal, denied) = await ApiHelpers.AuthorizeAsync(context, Permission.ManageTokens, cancellationToken);
            if (denied is not null) return denied;
            if (!await store.Access.RevokeTokenAsync(id, cancellationToken)) return ApiHelpers.NotFound("token", id);
            await ApiHelpers.AuditAsync(store, principal, "token.revoke", "token", id, true, null, cancellationToken);
            return Results.NoContent();
        });
    }

    // ——— shared logic ———

    /// <summary>Everything a site write must respect, in one place.</summary>
    internal static Microsoft.AspNetCore.Http.IResult? Validate(Site site)
    {
        if (string.IsNullOrWhiteSpace(site.Name)) return ApiHelpers.Invalid("A site needs a name.");
        if (string.IsNullOrWhiteSpace(site.Slug)) return ApiHelpers.Invalid("A site needs a slug.");

        // The slug becomes both a path segment and part of a hostname, so it is held to a conservative alphabet
        // rather than being escaped piecemeal at each use.
        foreach (var c in site.Slug)
            if (!char.IsAsciiLetterOrDigit(c) && c != '-')
                return ApiHelpers.Invalid("A slug may contain only letters, digits and hyphens.");

        if (site.Bindings.Count == 0)
            return ApiHelpers.Invalid("A site needs at least one binding, or nothing can reach it.");
        foreach (var binding in site.Bindings)
            if (string.IsNullOrWhiteSpace(binding.Host))
                return ApiHelpers.Invalid("Every binding needs a host.");

        // A proxy site with no upstream cannot serve anything, and storing one would only surface later as a node
        // failing to load its config.
        if (site.Workload is ProxyWorkload { Upstreams.Count: 0 })
            return ApiHelpers.Invalid("A proxy site needs at least one upstream.");
        if (site.Workload is null)
            return ApiHelpers.Invalid("A site needs a workload.");

        var bundles = BundleIds.Validate(site);
        if (bundles is not null) return ApiHelpers.Invalid(bundles);

        var mail = MailSiteRules.Validate(site);
        if (mail is not null) return ApiHelpers.Invalid(mail);
        var lifecycle = MailSiteRules.RefuseRunning(site);
        if (lifecycle is not null) return ApiHelpers.Problem(StatusCodes.Status400BadRequest, "ptr_not_verified", lifecycle);
        return null;
    }

    /// <summary>Validation that needs the store: bundle ownership and the single mail site.</summary>
    /// <param name="existing">The site this write replaces, or null for a create. Its own claim must not collide with the write.</param>
    internal static async Task<Microsoft.AspNetCore.Http.IResult?> ValidateAsync(ISrvStore store, Site site,
        CancellationToken cancellationToken, Site? existing = null)
    {
        var shape = Validate(site);
        if (shape is not null) return shape;

        var ownership = await BundleOwnership.CheckAsync(store.Bundles, site, existing, cancellationToken)
            .ConfigureAwait(false);
        if (ownership is not null) return ApiHelpers.Invalid(ownership);

        if (site.Workload.Kind != WorkloadKind.ElvitiaMail)
            return null;
        var sites = await store.Sites.ListAsync(cancellationToken).ConfigureAwait(false);
        return MailSiteRules.IsDuplicateMailSite(site, sites)
            ? ApiHelpers.Problem(StatusCodes.Status409Conflict, "mail_site_exists", "A mail site already exists. Only one is allowed.")
            : null;
    }

    /// <summary>
    /// Resolves <c>LinkedAlnoVioSiteIds</c> entries (slug or id) to canonical site ids for managed apps. Only AlnoVio
    /// sites of the same account may be linked.
    /// </summary>
    internal static async Task<(Site Site, Microsoft.AspNetCore.Http.IResult? Error)> NormalizeAlnoVioLinksAsync(
        ISrvStore store,
        Site site,
        CancellationToken cancellationToken)
    {
        if (site.Workload is not ManagedAppWorkload app)
            return (site, null);

        if (app.LinkedAlnoVioSiteIds is null || app.LinkedAlnoVioSiteIds.Count == 0)
            return (site with { Workload = app with { LinkedAlnoVioSiteIds = [] } }, null);

        var sites = await store.Sites.ListAsync(cancellationToken).ConfigureAwait(false);
        var links = new List<string>();
        foreach (var raw in app.LinkedAlnoVioSiteIds)
        {
            var key = raw.Trim();
            if (key.Length == 0) continue;
            var target = sites.FirstOrDefault(s =>
                string.Equals(s.Id, key, StringComparison.Ordinal)
                || string.Equals(s.Slug, key, StringComparison.OrdinalIgnoreCase));
            if (target is null || target.Workload.Kind != WorkloadKind.AlnoVio)
                return (site, ApiHelpers.Invalid($"No AlnoVio site '{key}'."));
            if (!AlnoVioAccess.SameAccount(site, target))
                return (site, ApiHelpers.Invalid(
                    "A managed app can only use AlnoVio sites from the same account."));
            if (!links.Contains(target.Id, StringComparer.Ordinal))
                links.Add(target.Id);
        }

        return (site with { Workload = app with { LinkedAlnoVioSiteIds = links } }, null);
    }

    /// <summary>
    /// Control-plane origin for a AlnoVio site: its pinned node, or else a ready node (any non-draining node as a
    /// fallback). Draining nodes never count.
    /// </summary>
    internal static async Task<AlnoVioOrigin?> ResolveAlnoVioOriginAsync(ISrvStore store, Site database, CancellationToken cancellationToken)
    {
        var nodes = await store.Nodes.ListAsync(cancellationToken).ConfigureAwait(false);
        var pin = database.Policy.PinnedNodeId;
        NodeDescriptor? best = null;
        foreach (var n in nodes)
        {
            if (n.Health == NodeHealth.Draining) continue;
            if (!string.IsNullOrWhiteSpace(pin) && string.Equals(n.Id, pin, StringComparison.Ordinal))
            {
                best = n;
                break;
            }
            if (string.IsNullOrWhiteSpace(pin) && (best is null || n.Health == NodeHealth.Ready))
            {
                best = n;
                if (n.Health == NodeHealth.Ready) break;
            }
        }
        if (best is null) return null;
        return new AlnoVioOrigin
        {
            Url = AlnoVioLanRoute.Origin(best.Endpoint, database.Slug),
            SiteId = database.Id,
            Slug = database.Slug,
            Loopback = false
        };
    }

    /// <summary>A new site lands on the first ready node, or the first known one, and stays there until told otherwise.</summary>
    internal static async Task<string?> FirstReadyNodeIdAsync(ISrvStore store, CancellationToken cancellationToken)
    {
        var nodes = await store.Nodes.ListAsync(cancellationToken).ConfigureAwait(false);
        foreach (var n in nodes)
        {
            if (n.Health == NodeHealth.Ready)
                return n.Id;
        }

        return nodes.Count > 0 ? nodes[0].Id : null;
    }

    internal static async Task<Microsoft.AspNetCore.Http.IResult> UpdateSiteAsync(
        HttpContext context,
        ISrvStore store,
        SnapshotBuilder snapshots,
        string id,
        SiteWriteRequest request,
        CancellationToken cancellationToken)
    {
        var (principal, denied) = await ApiHelpers.AuthorizeSiteAsync(context, id, Permission.ManageSites, cancellationToken);
        if (denied is not null) return denied;

        var existing = await store.Sites.GetAsync(id, cancellationToken) ?? await store.Sites.GetBySlugAsync(id, cancellationToken);
        if (existing is null) return ApiHelpers.NotFound("site", id);

        var preserved = MailSiteRules.Normalize(SiteEnvironmentWrite.PreserveBlankedValues(existing, request.ToSite(existing.Id, existing.CreatedUtc, existing.AccountId, existing.AccountName), request.ClearEnvironmentKeys));
        // PtrVerified is sticky: a full-document save that leaves it off must not erase proof already
        // demonstrated against this hostname.
        preserved = preserved with { PtrVerified = MailSiteRules.PreservePtrVerified(existing, preserved) };
        {
            var (linked, linkErr) = await NormalizeAlnoVioLinksAsync(store, preserved, cancellationToken);
            if (linkErr is not null) return linkErr;
            preserved = linked;
        }

        var invalid = await ValidateAsync(store, preserved, cancellationToken, existing);
        if (invalid is not null) return invalid;

        // A rename must still satisfy the same uniqueness invariant a create does.
        if (!string.Equals(existing.Slug, preserved.Slug, StringComparison.Ordinal)
            && !await store.Sites.IsSlugAvailableAsync(preserved.Slug, cancellationToken))
            return ApiHelpers.Conflict($"A site with slug '{preserved.Slug}' already exists.");

        var updated = await store.Sites.UpdateAsync(
            SnapshotDefaults.WithDefaults(preserved),
            cancellationToken);
        await snapshots.PublishAsync(cancellationToken);
        await ApiHelpers.AuditAsync(store, principal, "site.update", "site", existing.Id, true, null, cancellationToken);
        return Results.Ok(updated);
    }

    /// <summary>
    /// The sites this principal may read, optionally narrowed to one account.
    /// <para>
    /// The account filter only ever narrows what the principal could already see. A caller who may not browse
    /// accounts is refused for any account but their own; their own account is honoured.
    /// </para>
    /// </summary>
    internal static async Task<Microsoft.AspNetCore.Http.IResult> ListSitesAsync(
        HttpContext context,
        ISrvStore store,
        string? account,
        CancellationToken cancellationToken)
    {
        var (principal, denied) = await ApiHelpers.AuthorizeAsync(context, Permission.ViewSites, cancellationToken);
        if (denied is not null) return denied;

        var scope = account;
        if (string.IsNullOrEmpty(scope))
            scope = principal!.AccountId;
        else if (!principal!.CanBrowseAccounts && !string.Equals(scope, principal.AccountId, StringComparison.Ordinal))
            return ApiHelpers.Problem(StatusCodes.Status403Forbidden, "forbidden",
                "Only a Fenvinor Admin can view another account.");

        var sites = await store.Sites.ListAsync(cancellationToken);
        return Results.Ok(SiteAccess.ListScoped(principal!, sites, scope));
    }

    // ——— repair ———

    /// <summary>POST /cluster/rollout/retry: mint a fresh update generation and publish it now.</summary>
    internal static async Task<Microsoft.AspNetCore.Http.IResult> RetryRolloutAsync(
        HttpContext context, ISrvStore store, SnapshotBuilder snapshots, CancellationToken cancellationToken)
    {
        var (principal, denied) = await ApiHelpers.AuthorizeAsync(context, Permission.ManageCluster, cancellationToken);
        if (denied is not null) return denied;

        var generation = await RolloutRetry.BumpAsync(store, cancellationToken);
        var version = await snapshots.PublishAsync(cancellationToken);
        await ApiHelpers.AuditAsync(store, principal, "cluster.rollout.retry", null, null, true,
            new { generation }, cancellationToken);
        return Results.Ok(new RolloutRetryResponse { Generation = generation, ConfigVersion = version });
    }

    // ——— trusted proxies ———

    /// <summary>GET /cluster/trusted-proxies: the forwarding proxies.</summary>
    internal static async Task<Microsoft.AspNetCore.Http.IResult> GetTrustedProxiesAsync(
        HttpContext context, ITrustedProxySettings settings, CancellationToken cancellationToken)
    {
        var (_, denied) = await ApiHelpers.AuthorizeAsync(context, Permission.ManageCluster, cancellationToken);
        if (denied is not null) return denied;
        var setting = await settings.GetAsync(cancellationToken);
        return Results.Ok(setting);
    }

    /// <summary>
    /// PUT /cluster/trusted-proxies: replace the forwarding-proxy list.
    /// <para>
    /// Whole-list: the body overwrites rather than merges; the console edits the list and sends the whole thing back.
    /// </para>
    /// <para>
    /// Malformed entries are refused with 400 rather than being quietly dropped: a dropped entry would save a list
    /// the operator did not send.
    /// </para>
    /// </summary>
    internal static async Task<Microsoft.AspNetCore.Http.IResult> SetTrustedProxiesAsync(
        HttpContext context, ISrvStore store, ITrustedProxySettings settings,
        TrustedProxiesUpdate? body, CancellationToken cancellationToken)
    {
        var (principal, denied) = await ApiHelpers.AuthorizeAsync(context, Permission.ManageCluster, cancellationToken);
        if (denied is not null) return denied;

        if (!TrustedProxySetting.TryNormalize(body?.Entries, out var normalized, out var refusal))
            return ApiHelpers.Invalid(refusal!);

        var change = await settings.SetAsync(normalized, cancellationToken);

        // Old → new, stored form on both sides: the audit shows what an administrator changed.
        await ApiHelpers.AuditAsync(
            store, principal, "cluster.trusted-proxies.set", null, null, true,
            new
            {
                Source = "api",
                Old = change.Old,
                New = change.Current.Stored
            },
            cancellationToken);

        return Results.Ok(change.Current);
    }

    private static class ClusterKeys
    {
        public const string JoinToken = "cluster.join-token";
    }
}
