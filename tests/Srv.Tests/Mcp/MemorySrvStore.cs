using Elvitia.Srv.Abstractions.Admin;
using Elvitia.Srv.Abstractions.Config;
using Elvitia.Srv.Abstractions.Nodes;
using Elvitia.Srv.Abstractions.Sites;
using Elvitia.Srv.Data;

namespace Srv.Tests.Mcp;

/// <summary>The few stores the MCP tools touch, in memory; the rest are absent.</summary>
internal sealed class MemorySrvStore : ISrvStore, ISiteStore, INodeStore, IAuditStore, IClusterStore, IBundleStore
{
    /// <summary>
    /// Public so tests can seed rows and inspect them directly.
    /// </summary>
    public readonly Dictionary<string, Site> SiteRows = new();
    public readonly List<NodeDescriptor> NodeRows = new();
    public readonly List<AuditEntry> AuditRows = new();
    private ClusterSettings? settings;
    private long version;

    public ISiteStore Sites => this;
    public INodeStore Nodes => this;
    public IAuditStore Audit => this;
    public IClusterStore Cluster => this;
    /// <summary>
    /// Stores the tools never touch return null, so any use of them fails at once.
    /// </summary>
    public IAccessStore Access => null!;
    public ICertificateStore Certificates => null!;
    public IDomainStore Domains => null!;
    public IBundleStore Bundles => this;
    public IAnalyticsStore Analytics => null!;
    public ILogStore Logs => null!;
    public Task InitializeAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    /// <summary>
    /// Explicit implementations because several store interfaces share ListAsync, GetAsync and
    /// DeleteAsync.
    /// </summary>
    Task<IReadOnlyList<Site>> ISiteStore.ListAsync(CancellationToken ct) => Task.FromResult<IReadOnlyList<Site>>([.. SiteRows.Values]);
    Task<Site?> ISiteStore.GetAsync(string id, CancellationToken ct) => Task.FromResult(SiteRows.GetValueOrDefault(id));
    public Task<Site?> GetBySlugAsync(string slug, CancellationToken ct = default) => Task.FromResult(SiteRows.Values.FirstOrDefault(s => s.Slug == slug));
    /// <summary>
    /// Create and Update both overwrite by Id, so a duplicate create replaces the earlier row.
    /// </summary>
    public Task<Site?> CreateAsync(Site site, CancellationToken ct = default) => Task.FromResult<Site?>(SiteRows[site.Id] = site);
    public Task<Site?> UpdateAsync(Site site, CancellationToken ct = default) => Task.FromResult<Site?>(SiteRows[site.Id] = site);
    Task<bool> ISiteStore.DeleteAsync(string id, CancellationToken ct) => Task.FromResult(SiteRows.Remove(id));
    /// <summary>
    /// Slugs are compared case-sensitively here.
    /// </summary>
    public Task<bool> IsSlugAvailableAsync(string slug, CancellationToken ct = default) => Task.FromResult(SiteRows.Values.All(s => s.Slug != slug));
    public Task<IReadOnlyDictionary<int, string>> ResolveRuntimeIdsAsync(CancellationToken ct = default) => throw new NotSupportedException();

    /// <summary>
    /// Returns the live list, not a copy.
    /// </summary>
    Task<IReadOnlyList<NodeDescriptor>> INodeStore.ListAsync(CancellationToken ct) => Task.FromResult<IReadOnlyList<NodeDescriptor>>(NodeRows);
    Task<NodeDescriptor?> INodeStore.GetAsync(string id, CancellationToken ct) => Task.FromResult(NodeRows.FirstOrDefault(n => n.Id == id));
    /// <summary>
    /// UpsertAsync always appends, so upserting the same node twice leaves two rows.
    /// </summary>
    public Task UpsertAsync(NodeDescriptor node, CancellationToken ct = default) { NodeRows.Add(node); return Task.CompletedTask; }
    Task<bool> INodeStore.DeleteAsync(string id, CancellationToken ct) => throw new NotSupportedException();
    public Task<int> EnsureRuntimeIdAsync(string nodeId, CancellationToken ct = default) => throw new NotSupportedException();

    public Task WriteAsync(AuditEntry entry, CancellationToken ct = default) { AuditRows.Add(entry); return Task.CompletedTask; }
    /// <summary>
    /// Both bounds are inclusive; the actor and target filters are ignored, and rows come back in
    /// insertion order.
    /// </summary>
    public Task<IReadOnlyList<AuditEntry>> QueryAsync(DateTimeOffset fromUtc, DateTimeOffset toUtc, string? actorId = null, string? targetId = null, int limit = 200, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<AuditEntry>>([.. AuditRows.Where(a => a.TimestampUtc >= fromUtc && a.TimestampUtc <= toUtc).Take(limit)]);

    /// <summary>
    /// There are never any bundles: listing is empty and lookups answer null.
    /// </summary>
    Task<IReadOnlyList<DeploymentBundle>> IBundleStore.ListAsync(string? siteId, CancellationToken ct) => Task.FromResult<IReadOnlyList<DeploymentBundle>>([]);
    Task<DeploymentBundle?> IBundleStore.GetAsync(string id, CancellationToken ct) => Task.FromResult<DeploymentBundle?>(null);
    public Task<DeploymentBundle?> GetActiveAsync(string siteId, CancellationToken ct = default) => Task.FromResult<DeploymentBundle?>(null);
    public Task<DeploymentBundle> CreateAsync(DeploymentBundle bundle, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<bool> ActivateAsync(string? bundleId, CancellationToken ct = default) => throw new NotSupportedException();
    Task<bool> IBundleStore.DeleteAsync(string id, CancellationToken ct) => throw new NotSupportedException();

    public Task<ClusterSettings?> GetSettingsAsync(CancellationToken ct = default) => Task.FromResult(settings);
    public Task SaveSettingsAsync(ClusterSettings value, CancellationToken ct = default) { settings = value; return Task.CompletedTask; }
    public Task<long> GetConfigVersionAsync(CancellationToken ct = default) => Task.FromResult(version);
    /// <summary>
    /// The version starts at 0 and is incremented before it is returned, so the first publish
    /// yields 1.
    /// </summary>
    public Task<long> BumpConfigVersionAsync(CancellationToken ct = default) => Task.FromResult(++version);
    public Task<string?> GetValueAsync(string key, CancellationToken ct = default) => throw new NotSupportedException();
    public Task SetValueAsync(string key, string value, CancellationToken ct = default) => throw new NotSupportedException();
}
