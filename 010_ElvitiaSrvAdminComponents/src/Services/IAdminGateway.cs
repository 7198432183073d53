using Elvitia.Srv.Abstractions.Admin;
using Elvitia.Srv.Abstractions.Analytics;
using Elvitia.Srv.Abstractions.Api;
using Elvitia.Srv.Abstractions.Config;
using Elvitia.Srv.Abstractions.Control;
using Elvitia.Srv.Abstractions.Nodes;
using Elvitia.Srv.Abstractions.Sites;

namespace Elvitia.Srv.Admin.Components.Services;

/// <summary>
/// The admin operations a screen can call. The members after RevokeCertificateAsync have default
/// bodies: the account-less ListSitesAsync passes a null account, and the sign-in members are off,
/// throw NotSupportedException or do nothing. A host overrides them only where it supports browser
/// sign-in.
/// </summary>
public interface IAdminGateway
{
    /// <summary>
    /// Nullable so an implementation can report "no principal" without throwing.
    /// ConnectedAdminGateway does this while disconnected.
    /// </summary>
    Task<Principal?> WhoAmIAsync(CancellationToken cancellationToken = default);
    Task<ServerInfo> ServerInfoAsync(CancellationToken cancellationToken = default);

    /// <summary>Sites only one of the owner's accounts can see. Null = everything visible.</summary>
    Task<IReadOnlyList<Site>> ListSitesAsync(string? accountId, CancellationToken cancellationToken = default);

    /// <summary>The owner's accounts, with their sites.</summary>
    Task<IReadOnlyList<AccountSummary>> ListAccountsAsync(CancellationToken cancellationToken = default);

    Task<Site> GetSiteAsync(string id, CancellationToken cancellationToken = default);
    Task<Site> CreateSiteAsync(SiteWriteRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Mints this site's alnovio token anew.
    /// </summary>
    Task<Site> RefreshAlnoVioTokenAsync(string id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the same request shape as CreateSiteAsync.
    /// </summary>
    Task<Site> UpdateSiteAsync(string id, SiteWriteRequest request, CancellationToken cancellationToken = default);
    Task DeleteSiteAsync(string id, CancellationToken cancellationToken = default);
    Task SetSiteStateAsync(string id, string verb, CancellationToken cancellationToken = default); // start/stop/restart
    Task<Site> VerifyMailPtrAsync(string siteId, MailPtrRequest request, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<NodeDescriptor>> ListNodesAsync(CancellationToken cancellationToken = default);

    // Node join requests waiting for approval.
    Task<IReadOnlyList<NodeEnrollment>> ListEnrollmentsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Fetches one enrollment by id, for the single-request view alongside ListEnrollmentsAsync.
    /// </summary>
    Task<NodeEnrollment> GetEnrollmentAsync(string id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the enrollment as it stands after approval.
    /// </summary>
    Task<NodeEnrollment> ApproveEnrollmentAsync(string id, CancellationToken cancellationToken = default);

    /// <summary>The cluster's join-time setup.</summary>
    Task<ClusterSetup> GetClusterSetupAsync(CancellationToken cancellationToken = default);

    /// <summary>Saves the cluster's join-time setup.</summary>
    Task<ClusterSetup> SaveClusterSetupAsync(ClusterSetup setup, CancellationToken cancellationToken = default);

    /// <summary>Disables the current shared enrollment token and mints a fresh one.</summary>
    Task<JoinTokenResponse> RotateJoinTokenAsync(CancellationToken cancellationToken = default);

    Task<ClusterUpdateStatus> GetClusterUpdateAsync(CancellationToken cancellationToken = default);
    Task<ClusterUpdateStatus> ForceClusterUpdateAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<DeploymentBundle>> ListBundlesAsync(string siteId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes only the bundle id, with no site id alongside it.
    /// </summary>
    Task ActivateBundleAsync(string bundleId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Uploads a alnovio package to one site. <paramref name="role"/> is "primary" or "replica".
    /// </summary>
    Task<DeploymentBundle> UploadAlnoVioPackageAsync(string siteId, Stream content, string role,
        string? fileName = null, bool activate = true, CancellationToken cancellationToken = default);
    Task<AnalyticsResponse> AnalyticsAsync(string siteId, RollupGranularity granularity, int hours, // siteId "" = cluster-wide
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<LogEntry>> LogsAsync(LogQuery query, CancellationToken cancellationToken = default);

    /// <summary>Empties a site's request log — per-site, cluster-wide, or (null) everything.</summary>
    Task<int> ClearLogsAsync(string? siteId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<AuditEntry>> AuditAsync(int days, int limit, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ManagedDomain>> ListDomainsAsync(CancellationToken cancellationToken = default);
    Task<ManagedDomain> AttachDomainAsync(AttachDomainRequest request, CancellationToken cancellationToken = default);
    Task ForgetDomainAsync(string id, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<DnsRecord>> ListDnsRecordsAsync(string domainId, CancellationToken cancellationToken = default);
    Task<DnsRecord> UpsertDnsRecordAsync(string domainId, DnsRecord record, CancellationToken cancellationToken = default);
    Task DeleteDnsRecordAsync(string domainId, string recordId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<DnsRecord>> PointDomainAtAsync(string domainId, PointAtRequest request,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Keyed by site id, unlike the record calls above, which take a domain id.
    /// </summary>
    Task<IReadOnlyList<DnsRecord>> PublishMailDnsAsync(string siteId, MailDnsRequest request,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// One call covers every name in dnsNames and returns a single certificate descriptor.
    /// </summary>
    Task<CertificateDescriptor> IssueCertificateAsync(IReadOnlyList<string> dnsNames, CancellationToken cancellationToken = default);

    /// <summary>
    /// activate defaults to true, so activation is requested unless the caller passes false.
    /// UploadAlnoVioPackageAsync has the same default.
    /// </summary>
    Task<DeploymentBundle> UploadBundleZipAsync(string siteId, Stream zip, bool activate = true,
        string? notes = null, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ProviderStatus>> ListProvidersAsync(CancellationToken cancellationToken = default);
    Task<ProviderCredentialsResponse> SetProviderCredentialsAsync(string provider,
        IReadOnlyDictionary<string, string> credentials, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ApiToken>> ListTokensAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<Role>> ListRolesAsync(CancellationToken cancellationToken = default);
    Task<TokenCreatedResponse> CreateTokenAsync(CreateTokenRequest request, CancellationToken cancellationToken = default);
    Task RevokeTokenAsync(string id, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<CertificateDescriptor>> ListCertificatesAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The reason is optional and defaults to Unspecified.
    /// </summary>
    Task RevokeCertificateAsync(string id, RevocationReason reason = RevocationReason.Unspecified,
        CancellationToken cancellationToken = default);

    /// <inheritdoc cref="ListSitesAsync(string?, CancellationToken)" />
    public Task<IReadOnlyList<Site>> ListSitesAsync(CancellationToken cancellationToken = default) =>
        ListSitesAsync(accountId: null, cancellationToken);

    /// <summary>Whether this host can run the browser sign-in. False by default.</summary>
    bool SupportsBrowserSignIn => false;

    /// <summary>The app id to sign in with, or null to let the identity service use
    /// its default.</summary>
    string? FenvinorAppId => null;

    /// <summary>Asks the identity service to send a sign-in code. Not supported by default.</summary>
    Task SendSignInCodeAsync(string emailOrPhone, CancellationToken cancellationToken = default) =>
        Task.FromException(new NotSupportedException("Browser sign-in is not available here."));

    /// <summary>Trades a sent code for a session and connects with it. Not supported by default.</summary>
    Task CompleteSignInAsync(string emailOrPhone, string code, CancellationToken cancellationToken = default) =>
        Task.FromException(new NotSupportedException("Browser sign-in is not available here."));

    /// <summary>Clears a browser sign-in's session without dropping the connection.
    /// A no-op by default.</summary>
    Task SignOutAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
}
