/*
 * Wraps the site and cluster-node endpoints of the server's HTTP API as two lightweight structs,
 * each holding only a SrvClient. Every call becomes one request built from a fixed path plus ids
 * escaped with Uri.EscapeDataString, except FindAsync, which chains ListAsync and GetAsync. Site
 * list and single-site reads pass their results through SnapshotDefaults.WithDefaults. Node list,
 * cluster-setup and cluster-debug reads use ControlDefaults.WithDefaults. Writes and the remaining
 * reads return whatever the client deserializes. FindAsync and GetEnrollmentAsync turn a 404
 * SrvApiException into null instead of letting it escape.
 */
using System.Net.Http;
using Elvitia.Srv.Abstractions.Admin;
using Elvitia.Srv.Abstractions.Api;
using Elvitia.Srv.Abstractions.Json;

namespace Elvitia.Srv.Sdk;

/// <summary>Sites — the host’s deployable units of content and hosting intent.</summary>
public readonly struct SitesApi
{
    /// <summary>
    /// This is the only state the struct has. A default-constructed SitesApi carries a null client,
    /// so create it through this constructor before calling any method.
    /// </summary>
    private readonly SrvClient _client;
    public SitesApi(SrvClient client) => _client = client;

    /// <summary>The sites visible to the authenticated API key.</summary>
    public async Task<IReadOnlyList<Elvitia.Srv.Abstractions.Sites.Site>> ListAsync(CancellationToken cancellationToken = default)
        => await ListAsync(null, cancellationToken).ConfigureAwait(false);

    /// <summary>The sites within one account, or all visible sites when no account is given.</summary>
    public async Task<IReadOnlyList<Elvitia.Srv.Abstractions.Sites.Site>> ListAsync(string? accountId, CancellationToken cancellationToken = default)
    {
        // A null or empty account id selects the unfiltered path. Otherwise the id is escaped as a
        // query value, so "a b&c" becomes account=a%20b%26c and stays a single parameter.
        var path = string.IsNullOrEmpty(accountId) ? "api/v1/sites" : $"api/v1/sites?account={Uri.EscapeDataString(accountId)}";
        var list = await _client
            .GetAsync(path, SrvJsonContext.Default.IReadOnlyListSite, cancellationToken)
            .ConfigureAwait(false);
        // A fresh list sized to the response count receives each site after
        // SnapshotDefaults.WithDefaults, so callers see post-default values. An empty response
        // yields an empty list.
        var result = new List<Elvitia.Srv.Abstractions.Sites.Site>(list.Count);
        foreach (var site in list)
            result.Add(Elvitia.Srv.Abstractions.Config.SnapshotDefaults.WithDefaults(site));
        // The caller gets this copy, not the list instance the client deserialized.
        return result;
    }

    /// <summary>One site by id.</summary>
    public async Task<Elvitia.Srv.Abstractions.Sites.Site> GetAsync(string id, CancellationToken cancellationToken = default)
        => Elvitia.Srv.Abstractions.Config.SnapshotDefaults.WithDefaults(await _client
            .GetAsync($"api/v1/sites/{Uri.EscapeDataString(id)}", SrvJsonContext.Default.Site, cancellationToken)
            .ConfigureAwait(false));

    /// <summary>One site resolved by slug or id; null when none matches — the natural form for display.</summary>
    public async Task<Elvitia.Srv.Abstractions.Sites.Site?> FindAsync(string slugOrId, CancellationToken cancellationToken = default)
    {
        // Fetches every visible site through the no-account overload and scans it client-side. A
        // lookup therefore costs one list request, plus one more GET when a site matches.
        var sites = await ListAsync(cancellationToken).ConfigureAwait(false);
        foreach (var site in sites)
        {
            // Slugs match ignoring case, while ids must match exactly. For a site with slug "Blog"
            // and id "Ab12", both "blog" and "Ab12" match, but "ab12" does not.
            if (!string.Equals(site.Slug, slugOrId, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(site.Id, slugOrId, StringComparison.Ordinal)) continue;
            // The first match is re-read by id, so the caller gets the single-site response with
            // its defaults applied. A 404 here, for example a site removed between the two
            // requests, ends the search with null rather than trying later entries. Any other
            // SrvApiException propagates.
            try { return await GetAsync(site.Id, cancellationToken).ConfigureAwait(false); }
            catch (SrvApiException e) when (e.Status == System.Net.HttpStatusCode.NotFound) { return null; }
        }
        // Reached when no site matches, including when the list is empty.
        return null;
    }

    /// <summary>Create a site.</summary>
    public Task<Elvitia.Srv.Abstractions.Sites.Site> CreateAsync(SiteWriteRequest request, CancellationToken cancellationToken = default)
        => _client.SendAsync(HttpMethod.Post, "api/v1/sites", request, SrvJsonContext.Default.SiteWriteRequest,
            SrvJsonContext.Default.Site, cancellationToken);

    /// <summary>Replace a site’s intent.</summary>
    public Task<Elvitia.Srv.Abstractions.Sites.Site> UpdateAsync(string id, SiteWriteRequest request, CancellationToken cancellationToken = default)
        => _client.SendAsync(HttpMethod.Put, $"api/v1/sites/{Uri.EscapeDataString(id)}", request,
            SrvJsonContext.Default.SiteWriteRequest, SrvJsonContext.Default.Site, cancellationToken);

    /// <summary>Remove the site.</summary>
    public Task DeleteAsync(string id, CancellationToken cancellationToken = default)
        => _client.SendNoContentAsync(HttpMethod.Delete, $"api/v1/sites/{Uri.EscapeDataString(id)}", cancellationToken);

    /// <summary>Start the site’s server; returns the site.</summary>
    public Task<Elvitia.Srv.Abstractions.Sites.Site> StartAsync(string id, CancellationToken cancellationToken = default)
        => LifecycleAsync(id, "start", cancellationToken);

    /// <summary>Stop the site’s server; returns the site.</summary>
    public Task<Elvitia.Srv.Abstractions.Sites.Site> StopAsync(string id, CancellationToken cancellationToken = default)
        => LifecycleAsync(id, "stop", cancellationToken);

    /// <summary>Put the site in maintenance; returns the site.</summary>
    public Task<Elvitia.Srv.Abstractions.Sites.Site> MaintenanceAsync(string id, CancellationToken cancellationToken = default)
        => LifecycleAsync(id, "maintenance", cancellationToken);

    /// <summary>Restart the site’s server.</summary>
    public Task RestartAsync(string id, CancellationToken cancellationToken = default)
        => _client.SendNoContentAsync(HttpMethod.Post, $"api/v1/sites/{Uri.EscapeDataString(id)}/restart", cancellationToken);

    /// <summary>Refresh the site’s AlnoVio token; returns the site.</summary>
    public Task<Elvitia.Srv.Abstractions.Sites.Site> RefreshAlnoVioTokenAsync(string id, CancellationToken cancellationToken = default)
        => _client.PostEmptyAsync($"api/v1/sites/{Uri.EscapeDataString(id)}/alnovio/tokens/refresh",
            SrvJsonContext.Default.Site, cancellationToken);

    /// <summary>The origin record of one of the site’s AlnoVio databases.</summary>
    public Task<AlnoVioOrigin?> ResolveAlnoVioOriginAsync(string appId, string database, CancellationToken cancellationToken = default)
        => _client.GetAsync($"api/v1/sites/{Uri.EscapeDataString(appId)}/alnovio/{Uri.EscapeDataString(database)}/origin",
            SrvJsonContext.Default.AlnoVioOrigin, cancellationToken);

    /// <summary>The DNS records a mail plan for the site’s domain calls for.</summary>
    public Task<IReadOnlyList<DnsRecord>> PublishMailDnsAsync(string id, MailDnsRequest request, CancellationToken cancellationToken = default)
        => _client.SendAsync(HttpMethod.Post, $"api/v1/sites/{Uri.EscapeDataString(id)}/mail/dns", request,
            SrvJsonContext.Default.MailDnsRequest, SrvJsonContext.Default.IReadOnlyListDnsRecord, cancellationToken);

    /// <summary>Have the site verify its mail PTR record.</summary>
    public Task<Elvitia.Srv.Abstractions.Sites.Site> VerifyMailPtrAsync(string id, MailPtrRequest request, CancellationToken cancellationToken = default)
        => _client.SendAsync(HttpMethod.Post, $"api/v1/sites/{Uri.EscapeDataString(id)}/mail/ptr", request,
            SrvJsonContext.Default.MailPtrRequest, SrvJsonContext.Default.Site, cancellationToken);

    /// <summary>Pin the site to a specific cluster node.</summary>
    public Task<Elvitia.Srv.Abstractions.Sites.Site> PinAsync(string id, string node, CancellationToken cancellationToken = default)
        => _client.SendAsync(HttpMethod.Put, $"api/v1/sites/{Uri.EscapeDataString(id)}/pin", new PinSiteRequest { Node = node },
            SrvJsonContext.Default.PinSiteRequest, SrvJsonContext.Default.Site, cancellationToken);

    /// <summary>Clear the site’s node pin.</summary>
    public Task UnpinAsync(string id, CancellationToken cancellationToken = default)
        => _client.SendNoContentAsync(HttpMethod.Delete, $"api/v1/sites/{Uri.EscapeDataString(id)}/pin", cancellationToken);

    /// <summary>
    /// Shared by StartAsync, StopAsync and MaintenanceAsync. The verb becomes the last path segment
    /// unescaped, so it must be a plain segment such as "start". The id is escaped, so id "a/b"
    /// gives api/v1/sites/a%2Fb/start. RestartAsync posts to a similar path but goes through
    /// SendNoContentAsync and returns no site.
    /// </summary>
    private Task<Elvitia.Srv.Abstractions.Sites.Site> LifecycleAsync(string id, string verb, CancellationToken cancellationToken)
        => _client.PostEmptyAsync($"api/v1/sites/{Uri.EscapeDataString(id)}/{verb}",
            SrvJsonContext.Default.Site, cancellationToken);
}

/// <summary>The cluster node directory.</summary>
public readonly struct NodesApi
{
    /// <summary>
    /// Same single-client layout as SitesApi, so a default instance has no client to call through.
    /// </summary>
    private readonly SrvClient _client;
    public NodesApi(SrvClient client) => _client = client;

    /// <summary>Every node the directory knows.</summary>
    public async Task<IReadOnlyList<Elvitia.Srv.Abstractions.Nodes.NodeDescriptor>> ListAsync(CancellationToken cancellationToken = default)
    {
        // Node descriptors arrive as one list. Each is copied through ControlDefaults.WithDefaults
        // into a new list sized to the count, and an empty response gives an empty list.
        var list = await _client
            .GetAsync("api/v1/nodes", SrvJsonContext.Default.IReadOnlyListNodeDescriptor, cancellationToken)
            .ConfigureAwait(false);
        var result = new List<Elvitia.Srv.Abstractions.Nodes.NodeDescriptor>(list.Count);
        foreach (var node in list)
            result.Add(Elvitia.Srv.Abstractions.Control.ControlDefaults.WithDefaults(node));
        // Returns the copied list rather than the deserialized one.
        return result;
    }

    /// <summary>Node enrollments.</summary>
    public Task<IReadOnlyList<Elvitia.Srv.Abstractions.Control.NodeEnrollment>> ListEnrollmentsAsync(CancellationToken cancellationToken = default)
        => _client.GetAsync("api/v1/nodes/enrollments", SrvJsonContext.Default.IReadOnlyListNodeEnrollment, cancellationToken);

    /// <summary>One enrollment by id; null when not found.</summary>
    public async Task<Elvitia.Srv.Abstractions.Control.NodeEnrollment?> GetEnrollmentAsync(string id, CancellationToken cancellationToken = default)
    {
        // Only a 404 SrvApiException is mapped to null, and every other status still throws.
        try
        {
            // The call is awaited inside the try so that a fault of the returned task is caught by
            // the filter below. Returning the task unawaited would let the 404 escape to the
            // caller.
            return await _client
                .GetAsync($"api/v1/nodes/enrollments/{Uri.EscapeDataString(id)}", SrvJsonContext.Default.NodeEnrollment, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (SrvApiException e) when (e.Status == System.Net.HttpStatusCode.NotFound) { return null; }
    }

    /// <summary>Approve a pending enrollment.</summary>
    public Task<Elvitia.Srv.Abstractions.Control.NodeEnrollment> ApproveEnrollmentAsync(string id, CancellationToken cancellationToken = default)
        => _client.PostEmptyAsync($"api/v1/nodes/enrollments/{Uri.EscapeDataString(id)}/approve",
            SrvJsonContext.Default.NodeEnrollment, cancellationToken);

    /// <summary>The cluster’s join token for adding another machine.</summary>
    public Task<JoinTokenResponse> GetJoinTokenAsync(CancellationToken cancellationToken = default)
        => _client.GetAsync("api/v1/cluster/join-token", SrvJsonContext.Default.JoinTokenResponse, cancellationToken);

    /// <summary>Rotate the join token.</summary>
    public Task<JoinTokenResponse> RotateJoinTokenAsync(CancellationToken cancellationToken = default)
        => _client.PostEmptyAsync("api/v1/cluster/join-token/rotate", SrvJsonContext.Default.JoinTokenResponse, cancellationToken);

    /// <summary>Retry the cluster’s software rollout.</summary>
    public Task<RolloutRetryResponse> RetryRolloutAsync(CancellationToken cancellationToken = default)
        => _client.PostEmptyAsync("api/v1/cluster/rollout/retry", SrvJsonContext.Default.RolloutRetryResponse, cancellationToken);

    /// <summary>The cluster’s connection setup.</summary>
    public async Task<ClusterSetup> GetClusterSetupAsync(CancellationToken cancellationToken = default)
        => Elvitia.Srv.Abstractions.Control.ControlDefaults.WithDefaults(await _client
            .GetAsync("api/v1/cluster/setup", SrvJsonContext.Default.ClusterSetup, cancellationToken)
            .ConfigureAwait(false));

    /// <summary>Save a connection setup; returns the stored setup.</summary>
    public Task<ClusterSetup> SaveClusterSetupAsync(ClusterSetup setup, CancellationToken cancellationToken = default)
        => _client.SendAsync(HttpMethod.Put, "api/v1/cluster/setup", setup,
            SrvJsonContext.Default.ClusterSetup, SrvJsonContext.Default.ClusterSetup, cancellationToken);

    /// <summary>The cluster-debug snapshot.</summary>
    public async Task<Elvitia.Srv.Abstractions.Control.ClusterDebug> GetClusterDebugAsync(CancellationToken cancellationToken = default)
        => Elvitia.Srv.Abstractions.Control.ControlDefaults.WithDefaults(await _client
            .GetAsync("api/v1/cluster/debug", SrvJsonContext.Default.ClusterDebug, cancellationToken)
            .ConfigureAwait(false));
}
