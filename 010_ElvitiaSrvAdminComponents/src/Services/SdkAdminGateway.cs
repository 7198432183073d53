using Elvitia.Srv.Abstractions.Api;
using Elvitia.Srv.Abstractions.Admin;
using Elvitia.Srv.Abstractions.Analytics;
using Elvitia.Srv.Abstractions.Config;
using Elvitia.Srv.Abstractions.Nodes;
using Elvitia.Srv.Abstractions.Control;
using Elvitia.Srv.Abstractions.Sites;
using Elvitia.Srv.Sdk;

namespace Elvitia.Srv.Admin.Components.Services;

/// <summary>
/// The SDK-backed <see cref="IAdminGateway"/>: the single place the admin shell meets
/// the wire. Every call is <b>scoped to the connected tenant's own account</b> — the
/// lists filter to it, and lifecycle verbs carry no account because the server already
/// resolved the caller's account from their token.
/// </summary>
public sealed class SdkAdminGateway : IAdminGateway
{
    /// <summary>
    /// Every member forwards to this client. Apart from WhoAmIAsync, nothing here catches, retries
    /// or caches, so SDK exceptions reach the caller unchanged.
    /// </summary>
    private SrvClient _client;

    public SdkAdminGateway(SrvClient client) => _client = client;

    public Task<IReadOnlyList<DeploymentBundle>> ListBundlesAsync(string siteId, CancellationToken cancellationToken = default)
        => _client.Bundles.ListAsync(siteId, cancellationToken);

    public async Task ActivateBundleAsync(string bundleId, CancellationToken cancellationToken = default)
        => await _client.Bundles.ActivateAsync(bundleId, cancellationToken);

    /// <summary>
    /// The gateway neither reads nor disposes the stream, so the caller owns it and must keep it
    /// open until the task completes. Activate defaults to true, so the upload is sent with
    /// activation requested unless the caller passes false.
    /// </summary>
    public Task<DeploymentBundle> UploadAlnoVioPackageAsync(
        string siteId, Stream content, string role, string? fileName = null, bool activate = true,
        CancellationToken cancellationToken = default)
        => _client.Bundles.UploadAlnoVioPackageAsync(siteId, content, role, fileName, activate, cancellationToken);

    /// <summary>
    /// Only an unauthenticated API error becomes null. Other API errors, network failures and
    /// cancellation still throw, so callers can tell a rejected token from an unreachable server.
    /// </summary>
    public async Task<Principal?> WhoAmIAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            return await _client.WhoAmIAsync(cancellationToken);
        }
        catch (SrvApiException ex) when (ex.IsUnauthenticated)
        {
            return null; // an invalid/expired token resolves to "no principal", not an error
        }
    }

    public Task<ServerInfo> ServerInfoAsync(CancellationToken cancellationToken = default)
        => _client.ServerInfoAsync(cancellationToken);

    public Task<ClusterUpdateStatus> GetClusterUpdateAsync(CancellationToken cancellationToken = default)
        => _client.GetClusterUpdateAsync(cancellationToken);

    public Task<ClusterUpdateStatus> ForceClusterUpdateAsync(CancellationToken cancellationToken = default)
        => _client.ForceClusterUpdateAsync(cancellationToken);

    // List the connected tenant's own sites — `GET /v1/sites` is server-scoped to the
    // caller's account, so the bare form shows exactly their sites.
    public Task<IReadOnlyList<Site>> ListSitesAsync(CancellationToken cancellationToken = default)
        => _client.Sites.ListAsync(cancellationToken);

    // The admin console (operator shell) passes the selected tenant's account here.
    public Task<IReadOnlyList<Site>> ListSitesAsync(string accountId, CancellationToken cancellationToken = default)
        => _client.Sites.ListAsync(accountId, cancellationToken);

    // The operator's tenant list — drives the admin console's tenant picker.
    public Task<IReadOnlyList<AccountSummary>> ListAccountsAsync(CancellationToken cancellationToken = default)
        => _client.ListAccountsAsync(cancellationToken);

    /// <summary>
    /// A null from FindAsync passes straight through. Callers must treat it as an absent site
    /// rather than expect an exception.
    /// </summary>
    public async Task<Site?> GetSiteAsync(string id, CancellationToken cancellationToken = default)
        => await _client.Sites.FindAsync(id, cancellationToken);

    public Task<Site> CreateSiteAsync(SiteWriteRequest request, CancellationToken cancellationToken = default)
        => _client.Sites.CreateAsync(request, cancellationToken);

    /// <summary>Mints a fresh scoped AlnoVio token and returns the site.</summary>
    public Task<Site> RefreshAlnoVioTokenAsync(string id, CancellationToken cancellationToken = default)
        => _client.Sites.RefreshAlnoVioTokenAsync(id, cancellationToken);

    public Task<Site> UpdateSiteAsync(string id, SiteWriteRequest request, CancellationToken cancellationToken = default)
        => _client.Sites.UpdateAsync(id, request, cancellationToken);

    /// <summary>
    /// The delete goes out as a single call with no confirmation step here, so any prompt has to
    /// happen before this is invoked.
    /// </summary>
    public Task DeleteSiteAsync(string id, CancellationToken cancellationToken = default)
        => _client.Sites.DeleteAsync(id, cancellationToken);

    /// <summary>start · stop · maintenance · restart — the lifecycle lever.</summary>
    public Task SetSiteStateAsync(string id, string verb, CancellationToken cancellationToken = default) => verb switch
    {
        "start" => _client.Sites.StartAsync(id, cancellationToken),
        "stop" => _client.Sites.StopAsync(id, cancellationToken),
        "maintenance" => _client.Sites.MaintenanceAsync(id, cancellationToken),
        "restart" => _client.Sites.RestartAsync(id, cancellationToken),
        _ => throw new ArgumentException($"Unknown lifecycle verb '{verb}'.", nameof(verb)),
    };

    /// <summary>Verify the site's mail PTR host.</summary>
    public Task<Site> VerifyMailPtrAsync(string siteId, MailPtrRequest request, CancellationToken cancellationToken = default)
        => _client.Sites.VerifyMailPtrAsync(siteId, request, cancellationToken);

    public Task<IReadOnlyList<NodeDescriptor>> ListNodesAsync(CancellationToken cancellationToken = default)
        => _client.Nodes.ListAsync(cancellationToken);

    // ── enrollment: join requests awaiting approval ────────────────────────────

    public Task<IReadOnlyList<NodeEnrollment>> ListEnrollmentsAsync(CancellationToken cancellationToken = default)
        => _client.Nodes.ListEnrollmentsAsync(cancellationToken);

    /// <summary>
    /// Both enrollment calls return the SDK's nullable result unchanged. Callers must handle null
    /// from the lookup and from the approval.
    /// </summary>
    public Task<NodeEnrollment?> GetEnrollmentAsync(string id, CancellationToken cancellationToken = default)
        => _client.Nodes.GetEnrollmentAsync(id, cancellationToken);

    public Task<NodeEnrollment?> ApproveEnrollmentAsync(string id, CancellationToken cancellationToken = default)
        => _client.Nodes.ApproveEnrollmentAsync(id, cancellationToken);

    // ── cluster setup ──────────────────────────────────────────────────────────

    public Task<ClusterSetup> GetClusterSetupAsync(CancellationToken cancellationToken = default)
        => _client.Nodes.GetClusterSetupAsync(cancellationToken);

    public Task<ClusterSetup> SaveClusterSetupAsync(ClusterSetup setup, CancellationToken cancellationToken = default)
        => _client.Nodes.SaveClusterSetupAsync(setup, cancellationToken);

    /// <summary>
    /// The new join token is only in the returned response. This gateway keeps no copy, so callers
    /// must show or store it themselves.
    /// </summary>
    public Task<JoinTokenResponse> RotateJoinTokenAsync(CancellationToken cancellationToken = default)
        => _client.Nodes.RotateJoinTokenAsync(cancellationToken);

    /// <summary>
    /// The window is the trailing hours up to now. For example, hours = 24 queries from 24 hours
    /// ago to the current time. UtcNow is read twice, so the end sits slightly past start plus
    /// hours. Zero or negative hours gives an empty or reversed range, and that is not checked
    /// here.
    /// </summary>
    public Task<AnalyticsResponse?> AnalyticsAsync(
        string siteId, RollupGranularity granularity, int hours, CancellationToken cancellationToken = default)
        => _client.Analytics.QueryAsync(siteId, granularity,
            DateTimeOffset.UtcNow.AddHours(-hours), DateTimeOffset.UtcNow, cancellationToken);

    /// <summary>The recent tail — every filter maps onto the log API's query params.</summary>
    public Task<IReadOnlyList<LogEntry>> LogsAsync(LogQuery query, CancellationToken cancellationToken = default)
        => _client.Observability.LogsAsync(
            query.SiteId, query.NodeId, query.Contains, query.MinLevel, query.SinceUtc, query.Limit,
            cancellationToken, query.Kind, query.UntilUtc);

    /// <summary>Drop the stored log tail for a site and return how many entries were cleared.</summary>
    public async Task<int> ClearLogsAsync(string siteId, CancellationToken cancellationToken = default)
        => (await _client.Observability.ClearLogsAsync(siteId, cancellationToken)).Cleared;

    /// <summary>The account audit trail over a trailing day window.</summary>
    public Task<IReadOnlyList<AuditEntry>> AuditAsync(int days, int limit, CancellationToken cancellationToken = default)
        => _client.Observability.AuditAsync(
            DateTimeOffset.UtcNow.AddDays(-days), DateTimeOffset.UtcNow, null, null, limit, cancellationToken);

    // List the connected tenant's own registered domains — server-scoped to the
    // caller's account.
    public Task<IReadOnlyList<ManagedDomain>> ListDomainsAsync(CancellationToken cancellationToken = default)
        => _client.Domains.ListAsync(cancellationToken);

    /// <summary>
    /// Attach maps onto the SDK's add call, and the returned domain is what callers should keep.
    /// </summary>
    public Task<ManagedDomain> AttachDomainAsync(AttachDomainRequest request, CancellationToken cancellationToken = default)
        => _client.Domains.AddAsync(request, cancellationToken);

    public Task ForgetDomainAsync(string id, CancellationToken cancellationToken = default)
        => _client.Domains.ForgetAsync(id, cancellationToken);

    /// <summary>Read the zone's records at the provider.</summary>
    public Task<IReadOnlyList<DnsRecord>?> ListDnsRecordsAsync(string domainId, CancellationToken cancellationToken = default)
        => _client.Domains.RecordsAsync(domainId, cancellationToken);

    /// <summary>Add a record — or update the record whose <c>Id</c> is set — at the provider.</summary>
    public Task<DnsRecord> UpsertDnsRecordAsync(string domainId, DnsRecord record, CancellationToken cancellationToken = default)
        => _client.Domains.UpsertRecordAsync(domainId, record, cancellationToken);

    public Task DeleteDnsRecordAsync(string domainId, string recordId, CancellationToken cancellationToken = default)
        => _client.Domains.DeleteRecordAsync(domainId, recordId, cancellationToken);

    /// <summary>Point the domain at a site's listeners.</summary>
    public Task<IReadOnlyList<DnsRecord>> PointDomainAtAsync(
        string domainId, PointAtRequest request, CancellationToken cancellationToken = default)
        => _client.Domains.PointAtAsync(domainId, request, cancellationToken);

    /// <summary>Publish the site's mail DNS records to its domain's provider.</summary>
    public Task<IReadOnlyList<DnsRecord>> PublishMailDnsAsync(
        string siteId, MailDnsRequest request, CancellationToken cancellationToken = default)
        => _client.Sites.PublishMailDnsAsync(siteId, request, cancellationToken);

    /// <summary>
    /// The names reach the SDK exactly as given. Empty lists and duplicate entries are not filtered
    /// here.
    /// </summary>
    public Task<CertificateDescriptor> IssueCertificateAsync(IReadOnlyList<string> dnsNames, CancellationToken cancellationToken = default)
        => _client.Certificates.IssueAsync(dnsNames, cancellationToken);

    // Upload a zipped static-site root as a candidate bundle.
    public Task<DeploymentBundle> UploadBundleZipAsync(string siteId, Stream zip, bool activate = true, string? notes = null,
        CancellationToken cancellationToken = default)
        => _client.Bundles.UploadZipAsync(siteId, zip, activate, notes, cancellationToken);

    /// <summary>The supported DNS providers and their status.</summary>
    public Task<IReadOnlyList<ProviderStatus>> ListProvidersAsync(CancellationToken cancellationToken = default)
        => _client.Domains.ProvidersAsync(cancellationToken);

    /// <summary>Set a provider's API credentials.</summary>
    public Task<ProviderCredentialsResponse> SetProviderCredentialsAsync(string provider,
        IReadOnlyDictionary<string, string> credentials, CancellationToken cancellationToken = default)
        => _client.Domains.SetCredentialsAsync(provider, credentials, cancellationToken);

    // ── access management ─────────────────────────────────────────────────────

    public Task<IReadOnlyList<ApiToken>> ListTokensAsync(CancellationToken cancellationToken = default) => _client.Access.ListTokensAsync(cancellationToken);

    public Task<IReadOnlyList<Role>> ListRolesAsync(CancellationToken cancellationToken = default) => _client.Access.ListRolesAsync(cancellationToken);

    /// <summary>Returns the freshly created token's secret (shown once).</summary>
    public Task<TokenCreatedResponse> CreateTokenAsync(CreateTokenRequest request, CancellationToken cancellationToken = default)
        => _client.Access.CreateTokenAsync(request, cancellationToken);

    public Task RevokeTokenAsync(string id, CancellationToken cancellationToken = default) => _client.Access.RevokeTokenAsync(id, cancellationToken);

    // ── certificates ──────────────────────────────────────────────────────────

    public Task<IReadOnlyList<CertificateDescriptor>> ListCertificatesAsync(CancellationToken cancellationToken = default) => _client.Certificates.ListAsync(cancellationToken);

    /// <summary>
    /// If the caller omits a reason, the revocation is sent as Unspecified, so pass an explicit
    /// reason when one applies.
    /// </summary>
    public Task RevokeCertificateAsync(string id, RevocationReason reason = RevocationReason.Unspecified,
        CancellationToken cancellationToken = default) => _client.Certificates.RevokeAsync(id, reason, cancellationToken);
}
