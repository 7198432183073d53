/*
 * Presents one admin gateway that follows a changing connection. Each call checks the connection
 * source, then, under a lock, reuses or rebuilds a single SDK client keyed on the current server
 * and token. It then forwards the call to a fresh SdkAdminGateway wrapping that client. Almost
 * every member is a one-line pass-through to Inner, so a disconnected source makes them throw
 * SrvApiException from the call itself; WhoAmIAsync alone answers null instead. Dispose releases
 * the cached client, and because the field is cleared, a later call builds a new one.
 */
using System.Net;
using System.Threading;
using Elvitia.Srv.Abstractions.Admin;
using Elvitia.Srv.Abstractions.Analytics;
using Elvitia.Srv.Abstractions.Api;
using Elvitia.Srv.Abstractions.Config;
using Elvitia.Srv.Abstractions.Control;
using Elvitia.Srv.Abstractions.Nodes;
using Elvitia.Srv.Abstractions.Sites;
using Elvitia.Srv.Sdk;

namespace Elvitia.Srv.Admin.Components.Services;

/// <summary>
/// The <see cref="IAdminGateway"/> the components talk to. It stays valid across a live
/// connect/disconnect: the client is rebuilt when the server or token changes, and calls
/// made while disconnected throw a "not_connected" error.
/// </summary>
public sealed class ConnectedAdminGateway(IConnectionSource connection) : IAdminGateway, IDisposable
{
    /// <summary>
    /// Guards _client, _server and _token together, so the compare-and-rebuild in Inner and the
    /// release in Dispose never see a half-updated set of the three.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// The single client shared by every call until the server or token changes. It is null before
    /// first use and after Dispose.
    /// </summary>
    private SrvClient? _client;
    /// <summary>
    /// With _token below, records the server and token the current _client was built from. Both are
    /// compared against the connection source on every call to detect a reconnect.
    /// </summary>
    private string? _server;
    private string? _token;

    /// <summary>
    /// Resolves the gateway for one call. The members below are non-async expression-bodied
    /// methods, so a not_connected error from this getter is thrown at the call itself, before any
    /// Task exists. Even code that keeps the Task without awaiting it gets the exception
    /// immediately.
    /// </summary>
    private IAdminGateway Inner
    {
        get
        {
            // Checked outside the lock, so a disconnected caller fails without waiting on a
            // rebuild in progress.
            if (!connection.IsConnected)
                throw new SrvApiException(HttpStatusCode.Unauthorized, "not_connected",
                    "Not connected to a control plane.");
            lock (_gate)
            {
                // Rebuild on first use and on any change to server or token
                if (_client is null
                    || !string.Equals(_server, connection.Server, StringComparison.Ordinal)
                    || !string.Equals(_token, connection.Token, StringComparison.Ordinal))
                {
                    // The comparison above is ordinal, so any difference at all counts as a new
                    // endpoint. For example, changing only the token while the server stays the
                    // same still lands here and builds a new client. The ! operators rely on the
                    // IsConnected check having seen both values set.
                    _client = new SrvClient(new SrvClientOptions
                    {
                        BaseAddress = new Uri(connection.Server!),
                        Token = connection.Token!
                    });
                    // Recorded only after the client is built. If construction throws, for example
                    // new Uri rejecting a relative address, the old pair stays in place and the
                    // next call tries again.
                    _server = connection.Server;
                    _token = connection.Token;
                }
                // A new SdkAdminGateway is made for every call, but all of them share the cached
                // _client, so only the client carries connection state.
                return new SdkAdminGateway(_client);
            }
        }
    }

    /// <summary>
    /// Takes the same lock as Inner, so it cannot dispose the client while Inner is comparing or
    /// replacing it.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            _client?.Dispose();
            // Clearing the field means the next call through Inner, if still connected, builds a
            // new client instead of using the disposed one.
            _client = null;
        }
    }

    /// <summary>
    /// Answers null rather than throwing when disconnected. The source is checked twice, here and
    /// again in Inner, so a disconnect between the two checks still throws not_connected.
    /// </summary>
    public Task<Principal?> WhoAmIAsync(CancellationToken cancellationToken = default) =>
        connection.IsConnected ? Inner.WhoAmIAsync(cancellationToken) : Task.FromResult<Principal?>(null);

    /// <summary>
    /// From here to the end, each member forwards every argument unchanged to the gateway Inner
    /// returns, adding no checks of its own.
    /// </summary>
    public Task<ServerInfo> ServerInfoAsync(CancellationToken cancellationToken = default) =>
        Inner.ServerInfoAsync(cancellationToken);

    public Task<ClusterUpdateStatus> GetClusterUpdateAsync(CancellationToken cancellationToken = default) =>
        Inner.GetClusterUpdateAsync(cancellationToken);

    public Task<ClusterUpdateStatus> ForceClusterUpdateAsync(CancellationToken cancellationToken = default) =>
        Inner.ForceClusterUpdateAsync(cancellationToken);

    public Task<IReadOnlyList<Site>> ListSitesAsync(CancellationToken cancellationToken = default) =>
        Inner.ListSitesAsync(cancellationToken);

    public Task<IReadOnlyList<Site>> ListSitesAsync(string? accountId, CancellationToken cancellationToken = default) =>
        Inner.ListSitesAsync(accountId, cancellationToken);

    public Task<IReadOnlyList<AccountSummary>> ListAccountsAsync(CancellationToken cancellationToken = default) =>
        Inner.ListAccountsAsync(cancellationToken);

    public Task<Site> GetSiteAsync(string id, CancellationToken cancellationToken = default) =>
        Inner.GetSiteAsync(id, cancellationToken);

    public Task<Site> CreateSiteAsync(SiteWriteRequest request, CancellationToken cancellationToken = default) =>
        Inner.CreateSiteAsync(request, cancellationToken);

    public Task<Site> RefreshAlnoVioTokenAsync(string id, CancellationToken cancellationToken = default) =>
        Inner.RefreshAlnoVioTokenAsync(id, cancellationToken);

    public Task<Site> UpdateSiteAsync(string id, SiteWriteRequest request, CancellationToken cancellationToken = default) =>
        Inner.UpdateSiteAsync(id, request, cancellationToken);

    public Task DeleteSiteAsync(string id, CancellationToken cancellationToken = default) =>
        Inner.DeleteSiteAsync(id, cancellationToken);

    public Task SetSiteStateAsync(string id, string verb, CancellationToken cancellationToken = default) =>
        Inner.SetSiteStateAsync(id, verb, cancellationToken);

    public Task<Site> VerifyMailPtrAsync(string siteId, MailPtrRequest request, CancellationToken cancellationToken = default) =>
        Inner.VerifyMailPtrAsync(siteId, request, cancellationToken);

    public Task<IReadOnlyList<NodeDescriptor>> ListNodesAsync(CancellationToken cancellationToken = default) =>
        Inner.ListNodesAsync(cancellationToken);

    public Task<IReadOnlyList<NodeEnrollment>> ListEnrollmentsAsync(CancellationToken cancellationToken = default) =>
        Inner.ListEnrollmentsAsync(cancellationToken);

    public Task<NodeEnrollment> GetEnrollmentAsync(string id, CancellationToken cancellationToken = default) =>
        Inner.GetEnrollmentAsync(id, cancellationToken);

    public Task<NodeEnrollment> ApproveEnrollmentAsync(string id, CancellationToken cancellationToken = default) =>
        Inner.ApproveEnrollmentAsync(id, cancellationToken);

    public Task<ClusterSetup> GetClusterSetupAsync(CancellationToken cancellationToken = default) =>
        Inner.GetClusterSetupAsync(cancellationToken);

    public Task<ClusterSetup> SaveClusterSetupAsync(ClusterSetup setup, CancellationToken cancellationToken = default) =>
        Inner.SaveClusterSetupAsync(setup, cancellationToken);

    public Task<JoinTokenResponse> RotateJoinTokenAsync(CancellationToken cancellationToken = default) =>
        Inner.RotateJoinTokenAsync(cancellationToken);

    public Task<IReadOnlyList<DeploymentBundle>> ListBundlesAsync(string siteId, CancellationToken cancellationToken = default) =>
        Inner.ListBundlesAsync(siteId, cancellationToken);

    public Task ActivateBundleAsync(string bundleId, CancellationToken cancellationToken = default) =>
        Inner.ActivateBundleAsync(bundleId, cancellationToken);

    /// <summary>
    /// Role, file name and the activate flag pass straight through; this class does not check that
    /// role is one of the expected values.
    /// </summary>
    public Task<DeploymentBundle> UploadAlnoVioPackageAsync(string siteId, Stream content, string role,
        string? fileName = null, bool activate = true, CancellationToken cancellationToken = default) =>
        Inner.UploadAlnoVioPackageAsync(siteId, content, role, fileName, activate, cancellationToken);

    public Task<AnalyticsResponse> AnalyticsAsync(string siteId, RollupGranularity granularity, int hours,
        CancellationToken cancellationToken = default) =>
        Inner.AnalyticsAsync(siteId, granularity, hours, cancellationToken);

    public Task<IReadOnlyList<LogEntry>> LogsAsync(LogQuery query, CancellationToken cancellationToken = default) =>
        Inner.LogsAsync(query, cancellationToken);

    public Task<int> ClearLogsAsync(string? siteId, CancellationToken cancellationToken = default) =>
        Inner.ClearLogsAsync(siteId, cancellationToken);

    public Task<IReadOnlyList<AuditEntry>> AuditAsync(int days, int limit,
        CancellationToken cancellationToken = default) =>
        Inner.AuditAsync(days, limit, cancellationToken);

    public Task<IReadOnlyList<ManagedDomain>> ListDomainsAsync(CancellationToken cancellationToken = default) =>
        Inner.ListDomainsAsync(cancellationToken);

    public Task<ManagedDomain> AttachDomainAsync(AttachDomainRequest request,
        CancellationToken cancellationToken = default) =>
        Inner.AttachDomainAsync(request, cancellationToken);

    public Task ForgetDomainAsync(string id, CancellationToken cancellationToken = default) =>
        Inner.ForgetDomainAsync(id, cancellationToken);

    public Task<IReadOnlyList<DnsRecord>> ListDnsRecordsAsync(string domainId,
        CancellationToken cancellationToken = default) =>
        Inner.ListDnsRecordsAsync(domainId, cancellationToken);

    public Task<DnsRecord> UpsertDnsRecordAsync(string domainId, DnsRecord record,
        CancellationToken cancellationToken = default) =>
        Inner.UpsertDnsRecordAsync(domainId, record, cancellationToken);

    public Task DeleteDnsRecordAsync(string domainId, string recordId,
        CancellationToken cancellationToken = default) =>
        Inner.DeleteDnsRecordAsync(domainId, recordId, cancellationToken);

    public Task<IReadOnlyList<DnsRecord>> PointDomainAtAsync(string domainId, PointAtRequest request,
        CancellationToken cancellationToken = default) =>
        Inner.PointDomainAtAsync(domainId, request, cancellationToken);

    public Task<IReadOnlyList<DnsRecord>> PublishMailDnsAsync(string siteId, MailDnsRequest request,
        CancellationToken cancellationToken = default) =>
        Inner.PublishMailDnsAsync(siteId, request, cancellationToken);

    public Task<CertificateDescriptor> IssueCertificateAsync(IReadOnlyList<string> dnsNames,
        CancellationToken cancellationToken = default) =>
        Inner.IssueCertificateAsync(dnsNames, cancellationToken);

    /// <summary>
    /// The zip stream is handed over as it is; this class neither reads, rewinds nor disposes it.
    /// </summary>
    public Task<DeploymentBundle> UploadBundleZipAsync(string siteId, Stream zip, bool activate = true,
        string? notes = null, CancellationToken cancellationToken = default) =>
        Inner.UploadBundleZipAsync(siteId, zip, activate, notes, cancellationToken);

    public Task<IReadOnlyList<ProviderStatus>> ListProvidersAsync(CancellationToken cancellationToken = default) =>
        Inner.ListProvidersAsync(cancellationToken);

    /// <summary>
    /// The credentials dictionary is passed by reference and not copied here.
    /// </summary>
    public Task<ProviderCredentialsResponse> SetProviderCredentialsAsync(string provider,
        IReadOnlyDictionary<string, string> credentials, CancellationToken cancellationToken = default) =>
        Inner.SetProviderCredentialsAsync(provider, credentials, cancellationToken);

    public Task<IReadOnlyList<ApiToken>> ListTokensAsync(CancellationToken cancellationToken = default) =>
        Inner.ListTokensAsync(cancellationToken);

    public Task<IReadOnlyList<Role>> ListRolesAsync(CancellationToken cancellationToken = default) =>
        Inner.ListRolesAsync(cancellationToken);

    public Task<TokenCreatedResponse> CreateTokenAsync(CreateTokenRequest request,
        CancellationToken cancellationToken = default) =>
        Inner.CreateTokenAsync(request, cancellationToken);

    public Task RevokeTokenAsync(string id, CancellationToken cancellationToken = default) =>
        Inner.RevokeTokenAsync(id, cancellationToken);

    public Task<IReadOnlyList<CertificateDescriptor>> ListCertificatesAsync(CancellationToken cancellationToken = default) =>
        Inner.ListCertificatesAsync(cancellationToken);

    /// <summary>
    /// The Unspecified default matches IAdminGateway's, so callers get the same reason whether they
    /// hold this class or the interface.
    /// </summary>
    public Task RevokeCertificateAsync(string id, RevocationReason reason = RevocationReason.Unspecified,
        CancellationToken cancellationToken = default) =>
        Inner.RevokeCertificateAsync(id, reason, cancellationToken);
}
