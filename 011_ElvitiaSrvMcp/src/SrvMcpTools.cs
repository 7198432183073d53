/*
 * The MCP tool surface for reading and changing the cluster. Each tool checks the caller through
 * AgentGuard. Site tools use ResolveForAsync; cluster tools call RequireClusterAsync; the site
 * list filters with VisibleSites. Writes go to ISrvStore, then a config publish through
 * IConfigPublisher, then an audit entry. Create-site is the longest path: it builds a workload
 * from the kind string and applies mail defaults. It then checks the slug, the account, ids,
 * bundle ownership and the mail rules, stores the site, and lets every registered
 * ISiteCreateDefaults adjust it. The injected collaborators here are shared with the resolution
 * and site partial files.
 */
using System.ComponentModel;
using System.Globalization;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using Elvitia.Srv.Abstractions.Admin;
using Elvitia.Srv.Abstractions.Analytics;
using Elvitia.Srv.Abstractions.Api;
using Elvitia.Srv.Abstractions.Config;
using Elvitia.Srv.Abstractions.Nodes;
using Elvitia.Srv.Abstractions.Sites;
using Elvitia.Srv.Data;

namespace Elvitia.Srv.Mcp;

/// <summary>
/// Read and change the SRV cluster through its stores. Description text is what the agent
/// sees when it decides which tool to call and with what, so it says what each one is for
/// and what it returns.
/// </summary>
[McpServerToolType]
public sealed partial class SrvMcpTools
{
    /// <summary>
    /// Permission checks and audit writes both go through this guard.
    /// </summary>
    private readonly AgentGuard guard;
    private readonly ISrvStore store;
    private readonly IConfigPublisher publisher;
    private readonly IBundleDeployer deployer;
    private readonly ICertificateRevoker revoker;
    /// <summary>
    /// Each registered implementation runs in enumeration order on every newly created site, each
    /// one receiving the previous one's result.
    /// </summary>
    private readonly IEnumerable<ISiteCreateDefaults> createDefaults;
    /// <summary>
    /// Used only by the AlnoVio token refresh tool.
    /// </summary>
    private readonly IAlnoVioTokenRefresh alnoVioTokens;

    /// <summary>
    /// The constructor only stores its arguments and does no null checks.
    /// </summary>
    public SrvMcpTools(AgentGuard guard, ISrvStore store, IConfigPublisher publisher,
        IBundleDeployer deployer, ICertificateRevoker revoker,
        IEnumerable<ISiteCreateDefaults> createDefaults,
        IAlnoVioTokenRefresh alnoVioTokens)
    {
        this.guard = guard;
        this.store = store;
        this.publisher = publisher;
        this.deployer = deployer;
        this.revoker = revoker;
        this.createDefaults = createDefaults;
        this.alnoVioTokens = alnoVioTokens;
    }

    [McpServerTool(Name = "srv_status"), Description(
        "Overview of the whole cluster: how many sites exist and how many are running, how " +
        "many nodes are healthy, and the current config version. Start here when asked how " +
        "things are.")]
    public async Task<ClusterStatus> StatusAsync(CancellationToken cancellationToken = default)
    {
        // Cluster-level ViewSites is required because the counts cover every site, with no account
        // filtering.
        await guard.RequireClusterAsync(Permission.ViewSites, cancellationToken).ConfigureAwait(false);
        var sites = await store.Sites.ListAsync(cancellationToken).ConfigureAwait(false);
        var nodes = await store.Nodes.ListAsync(cancellationToken).ConfigureAwait(false);
        return new ClusterStatus
        {
            TotalSites = sites.Count,
            RunningSites = sites.Count(s => s.DesiredState == SiteState.Running),
            TotalNodes = nodes.Count,
            ReadyNodes = nodes.Count(n => n.Health == NodeHealth.Ready),
            ConfigVersion = await store.Cluster.GetConfigVersionAsync(cancellationToken).ConfigureAwait(false),
        };
    }

    [McpServerTool(Name = "srv_site_list"), Description(
        "List the sites this token can see (its account's; every site for an Owner token): slug, " +
        "name, whether it is running, its workload kind and its bindings.")]
    public async Task<IReadOnlyList<SiteSummary>> ListSitesAsync(CancellationToken cancellationToken = default)
    {
        var principal = await guard.RequireAsync(Permission.ViewSites, cancellationToken).ConfigureAwait(false);
        var sites = await store.Sites.ListAsync(cancellationToken).ConfigureAwait(false);
        var visible = AgentGuard.VisibleSites(principal, sites);
        return [.. visible.Select(SiteSummary.From)];
    }

    [McpServerTool(Name = "srv_site_get"), Description(
        "Full configuration of one site, including its bindings, policy and workload " +
        "settings. Managed-app environment variable names are included; their values are never returned.")]
    public async Task<Site> GetSiteAsync(
        [Description("The site's slug (preferred) or its id.")] string site,
        CancellationToken cancellationToken = default)
    {
        // ViewSites on the specific site is checked before anything is returned.
        var (resolved, _) = await ResolveForAsync(site, Permission.ViewSites, cancellationToken).ConfigureAwait(false);
        // The redacted copy is what is returned, so environment values never reach the caller.
        return SiteEnvironment.Redact(resolved);
    }

    [McpServerTool(Name = "srv_site_create"), Description(
        "Create a site. kind is 'static' (files, deploy later), 'proxy' (upstreams required), " +
        "'managedApp' (deploy the publish folder afterwards; entry assembly is detected), " +
        "'alnoVio' (empty database is created for you), or 'elvitiaMail' (one mail engine per " +
        "cluster; attach mailbox domains on Domains; stays stopped until PTR is verified). " +
        "Do not pass a bundle id. Deploy with srv_site_deploy after create.")]
    public async Task<SiteSummary> CreateSiteAsync(
        [Description("URL-friendly unique key, letters digits and hyphens only, e.g. 'marketing'.")]
        string slug,
        [Description("Hosts that route here. Use '*.example.com' for a wildcard or '*' for a catch-all.")]
        string[] hosts,
        [Description("Workload kind: 'static', 'proxy', 'managedApp', 'alnoVio' or 'elvitiaMail'.")]
        string kind = "static",
        [Description("Human-facing name. Defaults to the slug.")]
        string? name = null,
        [Description("Path prefix the bindings are scoped to. Defaults to '/'.")]
        string path = "/",
        [Description(
            "Leave empty. For static and managedApp a new site owns no releases yet, so any " +
            "bundle id is refused; deploy with srv_site_deploy after create. For alnoVio this " +
            "is an optional node-local database directory instead.")]
        string? bundleId = null,
        [Description("For proxy: origin URLs to forward to.")]
        string[]? upstreams = null,
        [Description("Unused. The node finds App.dll next to App.runtimeconfig.json in the deploy.")]
        string? entrypoint = null,
        [Description("Unused. Mailbox domains are attached on Domains, not at create.")]
        string? mailDomain = null,
        [Description(
            "Node id or name (from srv_node_list) that alone runs this site, for any kind. Omit to run on " +
            "every node. For elvitiaMail with one Ready node, omit.")]
        string? pinnedNodeId = null,
        [Description("Unused. PTR hostname is set later, after a domain is attached.")]
        string? hostname = null,
        [Description("For static: serve the default document for extension-less routes (single-page apps).")]
        bool spaFallback = false,
        [Description("Start serving on creation. Ignored for elvitiaMail, which must stay stopped until PTR is verified.")]
        bool start = true,
        [Description("For alnoVio: optional dbo token (min 16 chars). Generated if omitted. Returned once.")]
        string? dboToken = null,
        CancellationToken cancellationToken = default)
    {
        // There is no site yet to check against, so ManageSites is checked on the caller alone.
        // The account check further down adds the ownership rule.
        var principal = await guard.RequireAsync(Permission.ManageSites, cancellationToken).ConfigureAwait(false);
        // elvitiaMail has exactly one possible binding, so an empty host list defaults to the catch-all.
        if (string.Equals(kind, "elvitiaMail", StringComparison.OrdinalIgnoreCase))
        {
            if (hosts is not { Length: > 0 })
            {
                hosts = ["*"];
            }
        }

        // Any other kind with null or no hosts is refused here.
        if (hosts is not { Length: > 0 })
        {
            throw new McpException("At least one host is required, or nothing can reach the site.");
        }

        // The kind is lowercased with the invariant culture, so 'managedApp' matches "managedapp".
        // For alnoVio, bundleId is reused as DatabasePath and entrypoint as TokensPath. The proxy
        // arm throws from inside the switch when no upstreams are given.
        SiteWorkload workload = kind.ToLowerInvariant() switch
        {
            "static" => new StaticWorkload { BundleId = bundleId ?? "", BundleHash = "unverified", SpaFallback = spaFallback },
            "proxy" => new ProxyWorkload { Upstreams = upstreams is { Length: > 0 } ? upstreams : throw new McpException("A proxy site needs at least one upstream.") },
            "managedapp" => new ManagedAppWorkload { BundleId = bundleId ?? "", BundleHash = "unverified", Entrypoint = entrypoint ?? "" },
            "alnovio" => new AlnoVioWorkload { DatabasePath = bundleId ?? "", TokensPath = entrypoint ?? "" },
            "elvitiamail" => new ElvitiaMailWorkload { MailDomain = mailDomain ?? "", Hostname = hostname ?? "" },
            _ => throw new McpException($"Unknown workload kind '{kind}'. Use 'static', 'proxy', 'managedApp', 'alnoVio' or 'elvitiaMail'."),
        };
        // IsSlugAvailableAsync returning false means the slug is taken, and this check runs before
        // any node or account work.
        if (await store.Sites.IsSlugAvailableAsync(slug, cancellationToken).ConfigureAwait(false) is false)
        {
            throw new McpException($"A site with slug '{slug}' already exists.");
        }

        // Mail sites are always created stopped, whatever the caller passed for start.
        if (workload is ElvitiaMailWorkload)
        {
            start = false;
        }

        // Someone always owns it: a token without an account cannot create a site.
        if (string.IsNullOrEmpty(principal.AccountId))
        {
            // An empty account id is refused too, not just null.
            throw new McpException("This token is not tied to a Fenvinor account, so it cannot create a site.");
        }

        // A name or an id is accepted and only the node's id is kept. An unresolvable value throws
        // from ResolveNodeAsync before anything is stored.
        string? node = string.IsNullOrWhiteSpace(pinnedNodeId)
            ? null
            : (await ResolveNodeAsync(pinnedNodeId, cancellationToken).ConfigureAwait(false)).Id;

        // elvitiaMail runs on the one node holding the port, so an unpinned one is pinned to a Ready
        // node up front rather than relying on the lead to find a home for it.
        if (workload is ElvitiaMailWorkload && string.IsNullOrWhiteSpace(node))
        {
            // This can still be null when the store lists no nodes. In that case the policy below
            // stays null.
            node = await FirstReadyNodeIdAsync(cancellationToken).ConfigureAwait(false);
        }

        // Every host gets the same path prefix. hosts ["a.example.com", "b.example.com"] with path
        // "/" give two bindings, both scoped to "/".
        SiteWriteRequest request = new()
        {
            Name = name ?? slug,
            Slug = slug,
            DesiredState = start ? SiteState.Running : SiteState.Stopped,
            Bindings = [.. hosts.Select(host => new SiteBinding { Host = host, PathPrefix = path })],
            Workload = workload,
            Policy = string.IsNullOrWhiteSpace(node) ? null : new SitePolicy { PinnedNodeId = node },
            AlnoVioBootstrapToken = dboToken,
        };
        // The new id is a GUID in "n" format, 32 hex digits with no hyphens. The account comes
        // from the principal, and Normalize runs before any of the checks below see the site.
        var candidate = MailSiteRules.Normalize(request.ToSite(Guid.NewGuid().ToString("n"), accountId: principal.AccountId));
        // The checks run in a fixed order: bundle ids, bundle ownership, mail rules, running
        // refusal, duplicate mail site. The first problem found is thrown, and nothing has been
        // stored yet.
        if (BundleIds.Validate(candidate) is { } idProblem)
        {
            throw new McpException(idProblem);
        }

        // Refuse a bundle this account has not deployed, so one cannot be claimed by naming it.
        if (await BundleOwnership.CheckAsync(store.Bundles, candidate, association: null, cancellationToken)
                .ConfigureAwait(false) is { } bundleProblem)
        {
            throw new McpException(bundleProblem);
        }

        if (MailSiteRules.Validate(candidate) is { } mailProblem)
        {
            throw new McpException(mailProblem);
        }

        if (MailSiteRules.RefuseRunning(candidate) is { } mailStart)
        {
            throw new McpException(mailStart);
        }

        // The full site list is only fetched when the new site is a mail site.
        if (candidate.Workload.Kind == WorkloadKind.ElvitiaMail
            && MailSiteRules.IsDuplicateMailSite(candidate, await store.Sites.ListAsync(cancellationToken).ConfigureAwait(false)))
        {
            throw new McpException("A mail site already exists. Only one is allowed.");
        }

        // Snapshot defaults are applied before the store write. The create-defaults hooks then run
        // on the stored record, and each may replace it. The bootstrap token is handed to every
        // hook.
        var created = await store.Sites.CreateAsync(SnapshotDefaults.WithDefaults(candidate), cancellationToken).ConfigureAwait(false);
        foreach (var defaults in this.createDefaults)
        {
            created = await defaults.EnsureDefaultsAsync(created, principal.DisplayName, cancellationToken, request.AlnoVioBootstrapToken)
                .ConfigureAwait(false);
        }

        // The publish and audit run only after every hook has returned. The summary reflects the
        // last hook's result.
        await publisher.PublishAsync(cancellationToken).ConfigureAwait(false);
        await guard.AuditAsync(principal, "site.create", "site", created.Id, null, true, cancellationToken).ConfigureAwait(false);
        return SiteSummary.From(created);
    }

    [McpServerTool(Name = "srv_site_alnovio_origin"), Description(
        "LAN HTTP origin a granted managed app should use to reach a AlnoVio. Same Fenvinor " +
        "account is not enough: the database must be linked on the app. Never returns a " +
        "database token. Loopback when co-located is injected at spawn; this is the node " +
        "HTTP path /__ddb/{slug}/ for any node."
    )]
    public async Task<AlnoVioOrigin> GetAlnoVioOriginAsync(
        [Description("Managed-app site slug or id.")]
        string site,
        [Description("AlnoVio site slug or id.")]
        string database,
        CancellationToken cancellationToken = default)
    {
        // Both sites are resolved and checked separately, each with ViewSites; either failing
        // throws before any node is looked at.
        var (app, _) = await ResolveForAsync(site, Permission.ViewSites, cancellationToken).ConfigureAwait(false);
        var (db, _) = await ResolveForAsync(database, Permission.ViewSites, cancellationToken).ConfigureAwait(false);
        // Only the database side's workload kind is checked here.
        if (db.Workload.Kind != WorkloadKind.AlnoVio)
        {
            throw new McpException($"'{db.Slug}' is not a AlnoVio site.");
        }

        // The grant is checked between these two specific sites. A shared account alone does not
        // pass.
        if (!AlnoVioAccess.HasGrant(app, db))
        {
            throw new McpException(
                $"Site '{app.Slug}' is not granted AlnoVio '{db.Slug}'. " +
                "Same account is not enough; link the database on the app.");
        }

        // Unhealthy nodes are skipped. When the database is pinned, only the node with that exact
        // id can be chosen, so a pinned node that is missing or unhealthy leaves no advertiser.
        // When it is not pinned, the first usable node is kept until a Ready one replaces it and
        // ends the loop. For [A not Ready, B Unhealthy, C Ready], A is taken, B is skipped, and C
        // replaces A.
        var nodes = await store.Nodes.ListAsync(cancellationToken).ConfigureAwait(false);
        NodeDescriptor? advertiser = null;
        var pin = db.Policy.PinnedNodeId;
        foreach (var n in nodes)
        {
            if (n.Health == NodeHealth.Unhealthy)
            {
                continue;
            }

            if (!string.IsNullOrWhiteSpace(pin) && string.Equals(n.Id, pin, StringComparison.Ordinal))
            {
                advertiser = n;
                break;
            }

            if (string.IsNullOrWhiteSpace(pin) && (advertiser is null || n.Health == NodeHealth.Ready))
            {
                advertiser = n;
                if (n.Health == NodeHealth.Ready)
                {
                    break;
                }
            }
        }

        if (advertiser is null)
        {
            throw new McpException($"No node is advertising a LAN endpoint for AlnoVio '{db.Slug}'.");
        }

        // The origin is built from the chosen node's endpoint and the database slug. This tool
        // always reports Loopback as false.
        var url = AlnoVioLanRoute.Origin(advertiser.Endpoint, db.Slug);
        return new AlnoVioOrigin
        {
            Url = url,
            SiteId = db.Id,
            Slug = db.Slug,
            Loopback = false,
        };
    }

    [McpServerTool(Name = "srv_site_alnovio_refresh_token"), Description(
        "Replace the dbo bootstrap tokens package on a AlnoVio site. The new token is returned once " +
        "as alnoVioBootstrapToken. Invalidates the previous dbo token.")]
    public async Task<SiteSummary> RefreshAlnoVioTokenAsync(
        [Description("The site's slug or id.")] string site,
        CancellationToken cancellationToken = default)
    {
        // Replacing the token needs ManageSites on the site.
        var (site1, principal) = await ResolveForAsync(site, Permission.ManageSites, cancellationToken).ConfigureAwait(false);
        Site updated;
        try
        {
            // A null requested token means no caller-supplied value is passed to the refresher.
            updated = await alnoVioTokens.RefreshBootstrapTokenAsync(
                    site1, principal.DisplayName, requestedToken: null, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (InvalidOperationException ex)
        {
            // Only InvalidOperationException is turned into a tool error; any other exception
            // propagates unchanged.
            throw new McpException(ex.Message);
        }

        // The config is published only after the refresh succeeds, then the change is audited
        // against the returned site's id.
        await publisher.PublishAsync(cancellationToken).ConfigureAwait(false);
        await guard.AuditAsync(principal, "site.alnovio.token.refresh", "site", updated.Id, null, true, cancellationToken)
            .ConfigureAwait(false);
        return SiteSummary.From(updated);
    }

    [McpServerTool(Name = "srv_site_delete"), Description(
        "Permanently delete a site. Its traffic history is retained but the site stops existing " +
        "and its hosts stop resolving to anything. This cannot be undone — prefer " +
        "srv_site_stop if the intent is to take it offline temporarily.")]
    public async Task<string> DeleteSiteAsync(
        [Description("The site's slug or id.")] string site,
        [Description("Must be the site's slug, repeated back. A guard against deleting the wrong one.")]
        string confirmSlug,
        CancellationToken cancellationToken = default)
    {
        // The site can be given by id, but confirmSlug must still equal the stored slug exactly
        // and with ordinal case. "Marketing" does not confirm "marketing".
        var (resolved, principal) = await ResolveForAsync(site, Permission.ManageSites, cancellationToken).ConfigureAwait(false);
        if (!string.Equals(confirmSlug, resolved.Slug, StringComparison.Ordinal))
        {
            throw new McpException(
                $"confirmSlug '{confirmSlug}' does not match the site's slug '{resolved.Slug}'. " +
                "Refusing to delete.");
        }

        // The delete is stored before the publish, so the published config no longer includes the
        // site. The audit reuses the id captured before deletion.
        await store.Sites.DeleteAsync(resolved.Id, cancellationToken).ConfigureAwait(false);
        await publisher.PublishAsync(cancellationToken).ConfigureAwait(false);
        await guard.AuditAsync(principal, "site.delete", "site", resolved.Id, null, true, cancellationToken).ConfigureAwait(false);
        return $"Deleted site '{resolved.Slug}'. Its analytics history is retained.";
    }

    /// <summary>
    /// Start and stop share SetStateAsync and differ only in the lifecycle verb and the audit
    /// action name.
    /// </summary>
    [McpServerTool(Name = "srv_site_start"), Description("Start serving a stopped site.")]
    public Task<SiteSummary> StartSiteAsync(
        [Description("The site's slug or id.")] string site,
        CancellationToken cancellationToken = default)
        => SetStateAsync(site, "start", "site.start", cancellationToken);

    [McpServerTool(Name = "srv_site_stop"), Description(
        "Stop a site. Its bindings then answer 503 rather than 404, so the name still " +
        "belongs to it and caches do not treat it as gone. Reversible with srv_site_start.")]
    public Task<SiteSummary> StopSiteAsync(
        [Description("The site's slug or id.")] string site,
        CancellationToken cancellationToken = default)
        => SetStateAsync(site, "stop", "site.stop", cancellationToken);

    [McpServerTool(Name = "srv_site_restart"), Description(
        "Restart a site's workload on every node running it. Useful after a deploy or when " +
        "an app has wedged. In-flight requests are allowed to finish.")]
    public async Task<string> RestartSiteAsync(
        [Description("The site's slug or id.")] string site,
        CancellationToken cancellationToken = default)
    {
        // The record returned by the store is not used. The reply is built from the slug resolved
        // beforehand.
        var (resolved, principal) = await ResolveForAsync(site, Permission.ControlSites, cancellationToken).ConfigureAwait(false);
        await store.Sites.UpdateAsync(SiteLifecycle.Apply(resolved, "restart"), cancellationToken).ConfigureAwait(false);
        await publisher.PublishAsync(cancellationToken).ConfigureAwait(false);
        await guard.AuditAsync(principal, "site.restart", "site", resolved.Id, null, true, cancellationToken).ConfigureAwait(false);
        return $"Restarting '{resolved.Slug}' on every node running it.";
    }

    [McpServerTool(Name = "srv_rollout_retry"), Description(
        "Retry a stalled cluster release. The lead skips a node that failed the same release three " +
        "times and holds itself on the old release behind it; this clears that so the skipped nodes " +
        "are tried again. Use only after fixing why the node failed. Nodes are still updated one at a time.")]
    public async Task<string> RetryRolloutAsync(CancellationToken cancellationToken = default)
    {
        // Cluster-level ManageCluster is required because the retry affects the whole rollout, not
        // one site.
        var principal = await guard.RequireClusterAsync(Permission.ManageCluster, cancellationToken).ConfigureAwait(false);
        // The generation is bumped before the publish, so the published config carries it. Both
        // numbers are reported back.
        var generation = await RolloutRetry.BumpAsync(store, cancellationToken).ConfigureAwait(false);
        var version = await publisher.PublishAsync(cancellationToken).ConfigureAwait(false);
        await guard.AuditAsync(
                principal,
                "cluster.rollout.retry",
                targetKind: null,
                targetId: null,
                detailJson: $"{{\"via\":\"mcp\",\"generation\":{generation.ToString(CultureInfo.InvariantCulture)}}}",
                success: true,
                cancellationToken)
            .ConfigureAwait(false);
        // The reply uses plain interpolation for the generation, while the audit detail above
        // formats it with the invariant culture.
        return
            $"Rollout retry requested (generation {generation}, config {version}). " +
            "The lead will try skipped nodes again on its next pass.";
    }

    [McpServerTool(Name = "srv_site_pin"), Description(
        "Pin a site to one node, for any kind (static, proxy, managed app, AlnoVio, mail). " +
        "Only that node then runs the site and the lead routes all of its traffic there; " +
        "other nodes stop it on their next poll. Use for apps with per-node state or a " +
        "health check that only passes on one machine. node is an id or a name from srv_node_list."
    )]
    public async Task<SiteSummary> PinSiteAsync(
        [Description("The site's slug or id.")] string site,
        [Description("Node id or name, e.g. 'EDGE-HOST-6'. Stored as the id.")] string node,
        CancellationToken cancellationToken = default)
    {
        // The site is resolved and its permission checked before the node. An unknown node still
        // throws before any write.
        var (resolved, principal) = await ResolveForAsync(site, Permission.ManageSites, cancellationToken).ConfigureAwait(false);
        var target = await ResolveNodeAsync(node, cancellationToken).ConfigureAwait(false);
        // SitePin.With stores the node's id even when the caller named it, and the audit detail
        // records that id.
        var updated = await store.Sites.UpdateAsync(SitePin.With(resolved, target.Id), cancellationToken).ConfigureAwait(false);
        await publisher.PublishAsync(cancellationToken).ConfigureAwait(false);
        await guard.AuditAsync(principal, "site.pin", "site", resolved.Id, $"{{\"via\":\"mcp\",\"node\":{JsonName(target.Id)}}}", true, cancellationToken).ConfigureAwait(false);
        return SiteSummary.From(updated);
    }

    [McpServerTool(Name = "srv_site_unpin"), Description(
        "Clear a site's pin so every node runs it again. Refused for elvitiaMail, which must always " +
        "have a pinned node (pin it elsewhere instead)."
    )]
    public async Task<SiteSummary> UnpinSiteAsync(
        [Description("The site's slug or id.")] string site,
        CancellationToken cancellationToken = default)
    {
        var (resolved, principal) = await ResolveForAsync(site, Permission.ManageSites, cancellationToken).ConfigureAwait(false);
        // A non-null reason means the pin must stay. The tool throws it before anything is
        // written.
        if (SitePin.RefuseUnpin(resolved) is { } reason)
        {
            throw new McpException(reason);
        }

        // Passing null to SitePin.With clears the pin, so the site is no longer tied to one node.
        var updated = await store.Sites.UpdateAsync(SitePin.With(resolved, null), cancellationToken).ConfigureAwait(false);
        await publisher.PublishAsync(cancellationToken).ConfigureAwait(false);
        await guard.AuditAsync(principal, "site.unpin", "site", resolved.Id, "{\"via\":\"mcp\"}", true, cancellationToken).ConfigureAwait(false);
        return SiteSummary.From(updated);
    }
}
