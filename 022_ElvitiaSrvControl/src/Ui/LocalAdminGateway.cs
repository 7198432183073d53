using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Claims;
using System.Text.Json;
using Elvitia.Protos.V1;
using Elvitia.SDK.Clients.V1.Orc;
using Elvitia.SDK.Interfaces.Authentication;
using Elvitia.Srv.Abstractions;
using Elvitia.Srv.Abstractions.Analytics;
using Elvitia.Srv.Abstractions.Api;
using Elvitia.Srv.Abstractions.Admin;
using Elvitia.Srv.Abstractions.Config;
using Elvitia.Srv.Abstractions.Control;
using Elvitia.Srv.Abstractions.Json;
using Elvitia.Srv.Abstractions.Nodes;
using Elvitia.Srv.Abstractions.Sites;
using Elvitia.Srv.Admin.Components.Services;
using Elvitia.Srv.Bundles;
using Elvitia.Srv.Control.Auth;
using Elvitia.Srv.Control.Services;
using Elvitia.Srv.Data;
using Elvitia.Srv.Domains;
using Elvitia.SDK.Web.Services;
using Elvitia.Srv.Control.Api;
using Elvitia.Srv.Control.Certificates;
using Elvitia.Srv.Control.Snapshot;
using Elvitia.Srv.Control.Updates;
using Elvitia.Srv.Sdk;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Elvitia.Srv.Control.Ui;

/// <summary>
/// The admin client UI <em>implemented directly against the control plane's own services</em>
/// &mdash; the same no-loopback in-process pattern as <see cref="LocalRelayClient"/>, so running
/// the client on a host means not standing up the HTTP <c>/api/v1/*</c> surface at all.
///
/// Every method does what the matching <see cref="AdminApi"/> route does, but in process: authorize
/// the caller's <see cref="Principal"/>, then work against <see cref="ISrvStore"/> and the snapshot,
/// deploy, certificate and domain services. The wire-shaped results (<see cref="ServerInfo"/>,
/// <see cref="AnalyticsResponse"/>, …) are the <em>same DTOs</em> the API serializes, so the
/// no-loopback and API-gateway paths return identical objects by construction &mdash; one shape, two
/// transports, with <see cref="IAdminClient"/> as the only seam between them.
/// </summary>
public sealed class LocalAdminGateway : IAdminGateway
{
    private static readonly DateTimeOffset Started = DateTimeOffset.UtcNow;

    /// <summary>
    /// A fixed client-key bearer source, used once in <see cref="CompleteSignInAsync"/> to ask ORC
    /// "who is this key?" through a transient <see cref="AuthClientFactory"/> before the permanent
    /// <see cref="AuthSdkBackend"/>-backed one takes over. The backend is what persists a key in a
    /// browser cookie (Blazor); the headless CPC agent persists only a file. A transient one-shot
    /// read must not — and in a Blazor interactive circuit <em>cannot</em> — be allowed to: the key
    /// arrives fresh from the token exchange, so the backend copy would be merely stale, never
    /// missing &mdash; while its cookie persist has no <see cref="HttpResponse"/> to write + commit,
    /// which throws an <see cref="InvalidOperationException"/> that fails the whole sign-in.
    /// </summary>
    private sealed class FixedClientKey(string key) : IClientKeyProvider
    {
        public string GetClientKey() => key;
    }

    private readonly ISrvStore store;
    private readonly PrincipalResolver resolver;
    private readonly SnapshotBuilder snapshots;
    private readonly EnrollmentStore enrollments;
    private readonly CertificateService certificates;
    private readonly DnsProviderRegistry dnsProviders;
    private readonly RegistrarRegistry registrars;
    private readonly BundleDeployer deployer;
    private readonly AlnoVioSiteBootstrap alnoVioBootstrap;
    private readonly ElvitiaMailSiteBootstrap elvitiaMailBootstrap;
    private readonly MailPtrVerifier mailPtr;
    private readonly MailSiteDomainBinder mailDomains;
    private readonly ElvitiaMailDnsBootstrap mailDns;
    private readonly ControlOptions options;
    private readonly IHttpContextAccessor accessor;
    private readonly AuthClientFactory authClients;
    private readonly AuthService auth;
    private readonly ILogger<LocalAdminGateway> logger;
    private readonly ClusterUpdateService clusterUpdates;
    private readonly IssuingAppPolicy? issuingApp;

    public LocalAdminGateway(
        ISrvStore store, PrincipalResolver resolver, SnapshotBuilder snapshots, EnrollmentStore enrollments,
        CertificateService certificates, DnsProviderRegistry dnsProviders, RegistrarRegistry registrars,
        BundleDeployer deployer, AlnoVioSiteBootstrap alnoVioBootstrap, ElvitiaMailSiteBootstrap elvitiaMailBootstrap,
        MailPtrVerifier mailPtr,
        MailSiteDomainBinder mailDomains, ElvitiaMailDnsBootstrap mailDns, ControlOptions options,
        IHttpContextAccessor accessor, AuthClientFactory authClients, AuthService auth, ILogger<LocalAdminGateway> logger,
        ClusterUpdateService clusterUpdates, IssuingAppPolicy? issuingApp = null)
    {
        this.store = store;
        this.resolver = resolver;
        this.snapshots = snapshots;
        this.enrollments = enrollments;
        this.certificates = certificates;
        this.dnsProviders = dnsProviders;
        this.registrars = registrars;
        this.deployer = deployer;
        this.alnoVioBootstrap = alnoVioBootstrap;
        this.elvitiaMailBootstrap = elvitiaMailBootstrap;
        this.mailDomains = mailDomains;
        this.mailDns = mailDns;
        this.mailPtr = mailPtr;
        this.options = options;
        this.accessor = accessor;
        this.authClients = authClients;
        this.auth = auth;
        this.logger = logger;
        this.clusterUpdates = clusterUpdates;
        this.issuingApp = issuingApp;
    }

    public bool SupportsBrowserSignIn => true;

    /// <inheritdoc />
    public string FenvinorAppId =>
        !string.IsNullOrWhiteSpace(options.FenvinorAppId) ? options.FenvinorAppId! : "YOUR_APP_ID";

    /// <inheritdoc />
    public async Task SendSignInCodeAsync(string emailOrPhone, CancellationToken cancellationToken = default)
    {
        var client = authClients.Create();
        var response = await client.SendAuthCodeAsync(new SendAuthCodeRequest
        {
            EmailOrPhone = emailOrPhone.Trim(),
        }, cancellationToken: cancellationToken).ConfigureAwait(false);
        if (!response.Success)
            throw Failed(System.Net.HttpStatusCode.BadRequest, "auth_code", response.ErrorMessage);
    }

    /// <inheritdoc />
    public async Task CompleteSignInAsync(string emailOrPhone, string code, CancellationToken cancellationToken = default)
    {
        var client = authClients.Create();
        var request = BuildValidateAuthCodeRequest(emailOrPhone, code, FenvinorAppId, options.FenvinorAppSecret);
        var response = await client.ValidateAuthCodeAsync(request, cancellationToken: cancellationToken).ConfigureAwait(false);

        if (!response.Success)
            throw Failed(System.Net.HttpStatusCode.Unauthorized, "auth_code", response.ErrorMessage);

        var keyExpiration = response.KeyExpiration?.ToDateTime() ?? DateTime.UtcNow.AddDays(30);
        await auth.SetClientKeyAsync(response.ClientKey, keyExpiration).ConfigureAwait(false);
        await auth.SetUserNameAsync(string.IsNullOrWhiteSpace(response.UserName) ? emailOrPhone.Trim() : response.UserName).ConfigureAwait(false);
        await auth.SetUserRoleAsync(response.UserRole.ToString()).ConfigureAwait(false);
        await auth.SetAccountNameAsync(response.AccountName).ConfigureAwait(false);
        await auth.SetAccountIdAsync(response.AccountId).ConfigureAwait(false);
        var me = await new AuthClientFactory(new FixedClientKey(response.ClientKey)).Create().GetAuthenticatedUserAsync().ConfigureAwait(false);
        var user = me.User;
        var userId = user?.Id;
        if (user is null || string.IsNullOrWhiteSpace(userId))
            throw Failed(System.Net.HttpStatusCode.BadGateway, "orc", "ORC did not return a user id for this client key.");
        if (issuingApp is not null)
        {
            var identity = new OrcIdentity
            {
                UserId = userId,
                Email = string.IsNullOrWhiteSpace(user.EmailAddress) ? userId : user.EmailAddress,
                DisplayName = userId,
                IssuingAppReported = me.ReportsIssuingAppId(),
                IssuingAppId = me.GetIssuingAppId(),
            };
            issuingApp.CheckOwnSignIn(identity);
            var decision = issuingApp.Evaluate(identity, newSignIn: true);
            if (!IssuingAppPolicy.IsAllowed(decision))
            {
                await auth.LogoutAsync().ConfigureAwait(false);
                throw Failed(
                    decision == IssuingAppDecision.RejectedOtherApp ? System.Net.HttpStatusCode.Forbidden : System.Net.HttpStatusCode.ServiceUnavailable,
                    "issuing_app",
                    IssuingAppPolicy.SignInMessage(decision));
            }
        }
        await auth.SetUserIdAsync(userId).ConfigureAwait(false);
        // Keep the account email as name; the id is the stable identity.
        if (!string.IsNullOrWhiteSpace(user.EmailAddress))
            await auth.SetUserNameAsync(user.EmailAddress).ConfigureAwait(false);
    }

    /// <summary>Builds the code-validation request, carrying the app secret only when one is configured.</summary>
    internal static ValidateAuthCodeRequest BuildValidateAuthCodeRequest(string emailOrPhone, string code, string appId, string? appSecret)
    {
        var request = new ValidateAuthCodeRequest
        {
            EmailOrPhone = emailOrPhone.Trim(),
            AuthCode = code.Trim(),
            AppId = appId ?? string.Empty,
        };
        if (!string.IsNullOrWhiteSpace(appSecret))
            request.SecretKey = appSecret.Trim();
        return request;
    }

    /// <inheritdoc />
    public async Task SignOutAsync(CancellationToken cancellationToken = default) =>
        await auth.LogoutAsync().ConfigureAwait(false);

    /// <inheritdoc />
    public async Task<Principal?> WhoAmIAsync(CancellationToken cancellationToken = default) =>
        accessor.HttpContext is { } context ? await resolver.ResolveAsync(context, cancellationToken) : null;

    /// <inheritdoc />
    public async Task<ServerInfo> ServerInfoAsync(CancellationToken cancellationToken = default)
    {
        await RequireAsync(Permission.ViewSites, cancellationToken);
        return new ServerInfo { Version = SrvVersion.Current, StartedUtc = Started };
    }

    /// <inheritdoc />
    public async Task<ClusterUpdateStatus> GetClusterUpdateAsync(CancellationToken cancellationToken = default)
    {
        await RequireAsync(Permission.ManageCluster, cancellationToken);
        return await clusterUpdates.StatusAsync(cancellationToken);
    }

    /// <inheritdoc />
    public async Task<ClusterUpdateStatus> ForceClusterUpdateAsync(CancellationToken cancellationToken = default)
    {
        var principal = await RequireAsync(Permission.ManageCluster, cancellationToken);
        return await clusterUpdates.ForceAsync(principal, cancellationToken);
    }

    // MARK: sites

    /// <inheritdoc />
    public async Task<IReadOnlyList<Site>> ListSitesAsync(string? accountId, CancellationToken cancellationToken = default)
    {
        var principal = await RequireAsync(Permission.ViewSites, cancellationToken);
        // Global administrators may pick a scope. Client administrators are fenced to their own
        // account, so asking for someone else's scope is refused before anything is filtered.
        // When no account is picked, the scope is the caller's own account.
        var scope = accountId;
        if (string.IsNullOrEmpty(scope))
            scope = principal.AccountId;
        else if (!principal.CanBrowseAccounts && !string.Equals(scope, principal.AccountId, StringComparison.Ordinal))
            throw Failed(System.Net.HttpStatusCode.Forbidden, "forbidden", "Only a Fenvinor Admin can view another account.");

        var sites = await store.Sites.ListAsync(cancellationToken);
        return SiteAccess.ListScoped(principal, sites, scope);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<AccountSummary>> ListAccountsAsync(CancellationToken cancellationToken = default)
    {
        var principal = await RequireAsync(Permission.ViewSites, cancellationToken);
        if (!principal.CanBrowseAccounts)
            return Array.Empty<AccountSummary>();

        var sites = await store.Sites.ListAsync(cancellationToken);
        var accounts = new List<AccountSummary>();

        accounts.AddRange(
            sites
                .Where(s => !string.IsNullOrEmpty(s.AccountId))
                .GroupBy(s => s.AccountId, StringComparer.Ordinal)
                .Select(g => new AccountSummary
                {
                    Id = g.Key!,
                    Name = g.Select(s => s.AccountName).FirstOrDefault(n => !string.IsNullOrEmpty(n)),
                    SiteCount = g.Count(),
                })
                .OrderBy(a => a.Name ?? a.Id));

        return accounts;
    }

    /// <inheritdoc />
    public async Task<Site?> GetSiteAsync(string id, CancellationToken cancellationToken = default)
    {
        var principal = await RequireAsync(Permission.ViewSites, cancellationToken);
        var site = await store.Sites.GetAsync(id, cancellationToken) ?? await store.Sites.GetBySlugAsync(id, cancellationToken);
        if (site is null || !principal.CanAccessAccount(site))
            return null;
        return site.WithDefaults();
    }

    /// <inheritdoc />
    public async Task<Site> CreateSiteAsync(SiteWriteRequest request, CancellationToken cancellationToken = default)
    {
        var principal = await RequireAsync(Permission.ManageSites, cancellationToken);
        if (!await store.Sites.IsSlugAvailableAsync(request.Slug, cancellationToken))
            throw Failed(System.Net.HttpStatusCode.Conflict, "conflict", $"A site with slug '{request.Slug}' already exists.");
        if (string.IsNullOrEmpty(principal.AccountId))
            throw Failed(System.Net.HttpStatusCode.Forbidden, "no_account", "Sign in with a Fenvinor account to create a site.");

        // Every site lands in the signed-in account. The account is the principal's, never the caller's:
        // there is no way for the request body to assign a site to someone else.
        var site = MailSiteRules.WithDefaultPin(
            request.ToSite(Guid.NewGuid().ToString("n"), null, principal.AccountId, principal.AccountName).Normalize(),
            await AdminApi.FirstReadyNodeIdAsync(store, cancellationToken));
        RejectIfMailInvalid(site, await store.Sites.ListAsync(cancellationToken));
        await RejectIfBundleNotOwnedAsync(site, existing: null, cancellationToken);
        var created = await store.Sites.CreateAsync(site.WithDefaults(), cancellationToken);
        // A AlnoVio site may carry a bootstrap token typed alongside the workload; a
        // Mail site mints one itself. Both leave a non-matching site untouched, and a
        // supplied token beats a minted one.
        created = await alnoVioBootstrap.EnsureDefaultsAsync(created, principal.DisplayName, cancellationToken, request.AlnoVioBootstrapToken).ConfigureAwait(false);
        created = await elvitiaMailBootstrap.EnsureDefaultsAsync(created, principal.DisplayName, cancellationToken).ConfigureAwait(false);
        await snapshots.PublishAsync(cancellationToken);
        await ApiHelpers.AuditAsync(store, principal, "site.create", "site", created.Id, true, null, cancellationToken);
        return created;
    }

    // MARK: database

    /// <inheritdoc />
    public async Task<Site> RefreshAlnoVioTokenAsync(string id, CancellationToken cancellationToken = default)
    {
        var principal = await RequireAsync(Permission.ManageSites, cancellationToken);
        var existing = await store.Sites.GetAsync(id, cancellationToken)
            ?? await store.Sites.GetBySlugAsync(id, cancellationToken)
            ?? throw Failed(System.Net.HttpStatusCode.NotFound, "site_not_found", $"No site with id '{id}'.");
        if (!principal.CanAccessAccount(existing))
            throw Failed(System.Net.HttpStatusCode.NotFound, "site_not_found", $"No site with id '{id}'.");

        Site updated;
        try
        {
            updated = await alnoVioBootstrap.RefreshBootstrapTokenAsync(
                existing, principal.DisplayName, requestedToken: null, cancellationToken).ConfigureAwait(false);
        }
        catch (InvalidOperationException cannot)
        {
            // A site that is not AlnoVio, or a store that cannot issue tokens — the admin
            // is asking for something that holds no bootstrap credential, not a server fault.
            throw Failed(System.Net.HttpStatusCode.BadRequest, "alnovio_token", cannot.Message);
        }

        await snapshots.PublishAsync(cancellationToken);
        await ApiHelpers.AuditAsync(store, principal, "site.alnovio.token.refresh", "site", updated.Id, true, null, cancellationToken);
        return updated;
    }

    /// <inheritdoc />
    public async Task<Site> UpdateSiteAsync(string id, SiteWriteRequest request, CancellationToken cancellationToken = default)
    {
        var principal = await RequireAsync(Permission.ManageSites, cancellationToken);
        var existing = await store.Sites.GetAsync(id, cancellationToken)
            ?? throw Failed(System.Net.HttpStatusCode.NotFound, "site_not_found", $"No site with id '{id}'.");
        if (!principal.CanAccessAccount(existing))
            throw Failed(System.Net.HttpStatusCode.NotFound, "site_not_found", $"No site with id '{id}'.");

        // A site does not move between accounts: the write is confined to the account it already
        // belongs to and is stamped back with it, so the record's owner never changes through here.
        // Secret still blank means the operator didn't retype it; the prior value carries through
        // (AlnoVio bootstrap tokens are blanked for masked display only).
        var site = SiteEnvironmentWrite.PreserveBlankedValues(
            existing,
            request.ToSite(id, existing.CreatedUtc, existing.AccountId, existing.AccountName),
            request.ClearEnvironmentKeys).Normalize();
        // PTR verification is proven against the sending host, not chosen by the admin: keep
        // the record's verdict rather than taking it from the form, so a site that has served
        // mail is not quietly handed back to the held state.
        site = site with { PtrVerified = MailSiteRules.PreservePtrVerified(existing, site) };
        RejectIfMailInvalid(site, await store.Sites.ListAsync(cancellationToken));
        await RejectIfBundleNotOwnedAsync(site, existing, cancellationToken);
        var updated = await store.Sites.UpdateAsync(site.WithDefaults(), cancellationToken);
        await snapshots.PublishAsync(cancellationToken);
        await ApiHelpers.AuditAsync(store, principal, "site.update", "site", id, true, null, cancellationToken);
        return updated;
    }

    /// <inheritdoc />
    public async Task DeleteSiteAsync(string id, CancellationToken cancellationToken = default)
    {
        var principal = await RequireAsync(Permission.ManageSites, cancellationToken);
        var existing = await store.Sites.GetAsync(id, cancellationToken)
            ?? throw Failed(System.Net.HttpStatusCode.NotFound, "site_not_found", $"No site with id '{id}'.");
        if (!principal.CanAccessAccount(existing))
            throw Failed(System.Net.HttpStatusCode.NotFound, "site_not_found", $"No site with id '{id}'.");
        await store.Sites.DeleteAsync(id, cancellationToken);
        await snapshots.PublishAsync(cancellationToken);
        await ApiHelpers.AuditAsync(store, principal, "site.delete", "site", id, true, null, cancellationToken);
    }

    /// <inheritdoc />
    public async Task SetSiteStateAsync(string id, string verb, CancellationToken cancellationToken = default)
    {
        var principal = await RequireAsync(Permission.ManageCluster, cancellationToken);
        var site = await store.Sites.GetAsync(id, cancellationToken)
            ?? throw Failed(System.Net.HttpStatusCode.NotFound, "site_not_found", $"No site with id '{id}'.");
        if (!principal.CanAccessAccount(site))
            throw Failed(System.Net.HttpStatusCode.NotFound, "site_not_found", $"No site with id '{id}'.");
        var next = SiteLifecycle.Apply(site, verb);
        // A mail site that cannot produce the one evidence that its mail leaves under its own
        // name is not started: sending from an address that fails reverse-DNS is refused by
        // remote servers, so a "running" flag here would lie about the service. Turning an
        // already running site off is not gated &mdash; stopping is never the unsafe move.
        var refused = MailSiteRules.RefuseRunning(next);
        if (refused is not null)
            throw Failed(System.Net.HttpStatusCode.BadRequest, "ptr_not_verified", refused);
        await store.Sites.UpdateAsync(next, cancellationToken);
        await snapshots.PublishAsync(cancellationToken);
        await ApiHelpers.AuditAsync(store, principal, "site." + verb, "site", id, true, null, cancellationToken);
    }

    // MARK: nodes & enrollment

    /// <inheritdoc />
    public async Task<IReadOnlyList<NodeDescriptor>> ListNodesAsync(CancellationToken cancellationToken = default)
    {
        await RequireAsync(Permission.ViewNodes, cancellationToken);
        return await store.Nodes.ListAsync(cancellationToken);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<NodeEnrollment>> ListEnrollmentsAsync(CancellationToken cancellationToken = default)
    {
        await RequireAsync(Permission.ViewNodes, cancellationToken);
        return await enrollments.ListAsync(cancellationToken);
    }

    /// <inheritdoc />
    public async Task<NodeEnrollment?> GetEnrollmentAsync(string id, CancellationToken cancellationToken = default)
    {
        await RequireAsync(Permission.ManageNodes, cancellationToken);
        return await enrollments.GetAsync(id, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<NodeEnrollment> ApproveEnrollmentAsync(string id, CancellationToken cancellationToken = default)
    {
        var principal = await RequireAsync(Permission.ManageNodes, cancellationToken);
        var enrollment = await enrollments.GetAsync(id, cancellationToken)
            ?? throw Failed(System.Net.HttpStatusCode.NotFound, "enrollment_not_found", $"No enrollment '{id}'.");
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
        return enrollment;
    }

    /// <inheritdoc />
    public async Task<ClusterSetup> GetClusterSetupAsync(CancellationToken cancellationToken = default)
    {
        await RequireAsync(Permission.ManageNodes, cancellationToken);
        var settings = await store.Cluster.GetSettingsAsync(cancellationToken);
        var enrollments = await this.enrollments.ListAsync(cancellationToken);
        var hosts = HostSetupStore.MergeWithEnrollments(
            await HostSetupStore.ListAsync(store, cancellationToken), enrollments);
        var joinToken = await store.Cluster.GetValueAsync("cluster.join-token", cancellationToken);
        // The lead writes the reconcile receipt (nodes/enrollments seen, what each actuator did, per-node
        // turn), so the Debug tab here is the running plan rather than another control-plane snapshot.
        NodeReportReceipt? lastLeadReport = null;
        var reportJson = await store.Cluster.GetValueAsync("cluster.last-node-report", cancellationToken);
        if (!string.IsNullOrWhiteSpace(reportJson))
            lastLeadReport = JsonSerializer.Deserialize(reportJson, SrvJsonContext.Default.NodeReportReceipt);
        var nodes = await store.Nodes.ListAsync(cancellationToken);
        var debug = new ClusterDebug
        {
            Nodes = nodes,
            Enrollments = enrollments,
            ApprovedEnrollmentIds = settings.ApprovedEnrollmentIds,
            ConfigVersion = await store.Cluster.GetConfigVersionAsync(cancellationToken),
            LastLeadReport = lastLeadReport,
        };
        return new ClusterSetup { Settings = settings, Hosts = hosts, JoinToken = joinToken, Debug = debug };
    }

    /// <inheritdoc />
    public async Task<ClusterSetup> SaveClusterSetupAsync(ClusterSetup setup, CancellationToken cancellationToken = default)
    {
        var principal = await RequireAsync(Permission.ManageNodes, cancellationToken);
        // Settings, such as they are now, are about how the cluster signs in. The approved
        // enrollments are kept out of that record; the Nodes screen is how they change.
        if (setup.Settings is not null)
        {
            var current = await store.Cluster.GetSettingsAsync(cancellationToken);
            await store.Cluster.SaveSettingsAsync(
                setup.Settings with { ApprovedEnrollmentIds = current.ApprovedEnrollmentIds },
                cancellationToken);
        }
        if (setup.Hosts is not null)
            await HostSetupStore.SaveAsync(store, setup.Hosts, cancellationToken);
        await snapshots.PublishAsync(cancellationToken);
        await ApiHelpers.AuditAsync(store, principal, "cluster.setup.save", null, null, true, null, cancellationToken);
        return await GetClusterSetupAsync(cancellationToken);
    }

    /// <inheritdoc />
    public async Task<JoinTokenResponse> RotateJoinTokenAsync(CancellationToken cancellationToken = default)
    {
        var principal = await RequireAsync(Permission.ManageNodes, cancellationToken);
        var minted = ApiTokens.Mint();
        await store.Cluster.SetValueAsync("cluster.join-token", minted.Value, cancellationToken);
        await ApiHelpers.AuditAsync(store, principal, "cluster.join-token.rotate", null, null, true, null, cancellationToken);
        return new JoinTokenResponse { JoinToken = minted.Value };
    }

    // MARK: observability

    /// <inheritdoc />
    public async Task<AnalyticsResponse> AnalyticsAsync(string? siteId, RollupGranularity granularity, int hours, CancellationToken cancellationToken = default)
    {
        await RequireAsync(Permission.ViewAnalytics, cancellationToken);
        var query = new AnalyticsQuery
        {
            SiteId = siteId,
            Granularity = granularity,
            FromUtc = DateTimeOffset.UtcNow.AddHours(-Math.Max(1, hours)),
            ToUtc = DateTimeOffset.UtcNow,
        };
        try
        {
            var summary = await store.Analytics.SummarizeAsync(query, cancellationToken);
            var response = new AnalyticsResponse { Summary = summary, Buckets = await store.Analytics.QueryAsync(query, cancellationToken) };
            return response;
        }
        catch (Exception ex)
        {
            // The client maps any non-2xx to ApiError.Http; the body's message is what the UI shows.
            logger.LogError(ex, "Analytics query failed (site {SiteId}, {Granularity}, {Hours}h).", siteId ?? "*", granularity, hours);
            throw Failed(System.Net.HttpStatusCode.ServiceUnavailable, "analytics_unavailable",
                "Traffic totals could not be read: " + ex.Message);
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<LogEntry>> LogsAsync(LogQuery query, CancellationToken cancellationToken = default)
    {
        // Logs live per node, in that node's own medium: durable ClickHouse on a node built with one,
        // its in-process buffer otherwise. Either way the node embeds the full SDK store, so one
        // interface-shaped read covers both &mdash; this just forwards the criteria and the answer.
        await RequireAsync(Permission.ViewLogs, cancellationToken);
        try
        {
            return await store.Logs.QueryAsync(query, cancellationToken);
        }
        catch (Exception ex)
        {
            // The client maps any non-2xx to ApiError.Http; the body's message is what the UI
            // shows. Without this a failed read surfaces as a bare "HTTP 500" with no reason --
            // ILogStore has no contract for failure, so name the layer that failed.
            logger.LogError(ex, "Log query failed.");
            throw Failed(System.Net.HttpStatusCode.ServiceUnavailable, "logs_unavailable",
                "Logs could not be read: " + ex.Message);
        }
    }

    /// <inheritdoc />
    public async Task<int> ClearLogsAsync(string? siteId, CancellationToken cancellationToken = default)
    {
        var principal = await RequireAsync(string.IsNullOrEmpty(siteId) ? Permission.ManageCluster : Permission.ManageSites, cancellationToken);
        if (!string.IsNullOrEmpty(siteId)
            && (await store.Sites.GetAsync(siteId, cancellationToken) ?? await store.Sites.GetBySlugAsync(siteId, cancellationToken)) is { } site
            && !principal.CanAccessAccount(site))
            throw Failed(System.Net.HttpStatusCode.NotFound, "site_not_found", $"No site '{siteId}'.");
        // The store clears whatever holds the logs on this node (ClickHouse when present, the
        // node's buffer otherwise). With a site id it is that site's logs only, which needs
        // ManageSites on that site; every site's logs need ManageCluster.
        try
        {
            var cleared = await store.Logs.ClearAsync(siteId, cancellationToken);
            await ApiHelpers.AuditAsync(store, principal, "logs.clear", "logs", siteId, true,
                new { cleared, siteId }, cancellationToken);
            return cleared;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Log clear failed.");
            throw Failed(System.Net.HttpStatusCode.ServiceUnavailable, "logs_unavailable",
                "Logs could not be cleared: " + ex.Message);
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<AuditEntry>> AuditAsync(int days, int limit, CancellationToken cancellationToken = default)
    {
        await RequireAsync(Permission.ViewAudit, cancellationToken);
        return await store.Audit.QueryAsync(DateTimeOffset.UtcNow.AddDays(-days), DateTimeOffset.UtcNow, limit: limit, cancellationToken: cancellationToken);
    }

    // MARK: domains & certificates

    /// <inheritdoc />
    public async Task<IReadOnlyList<ManagedDomain>> ListDomainsAsync(CancellationToken cancellationToken = default)
    {
        var principal = await RequireAsync(Permission.ManageDomains, cancellationToken);
        var domains = await store.Domains.ListAsync(cancellationToken);
        return [.. domains.Where(d => ApiHelpers.CanAccessDomain(principal, d))];
    }

    /// <inheritdoc />
    public async Task<ManagedDomain> AttachDomainAsync(AttachDomainRequest request, CancellationToken cancellationToken = default)
    {
        var principal = await RequireAsync(Permission.ManageDomains, cancellationToken);
        ArgumentNullException.ThrowIfNull(request);
        if (string.IsNullOrWhiteSpace(request.Name))
            throw Failed(System.Net.HttpStatusCode.BadRequest, "invalid_request", "A domain name is required.");
        if (await store.Domains.FindByNameAsync(request.Name, cancellationToken) is not null)
            throw Failed(System.Net.HttpStatusCode.Conflict, "conflict", $"'{request.Name}' is already known.");
        // A domain lands in the signed-in account unless a global administrator names another one.
        // Client administrators are fenced to their own account.
        var account = principal.AccountId;
        if (!string.IsNullOrWhiteSpace(request.AccountId))
        {
            var requested = request.AccountId.Trim();
            if (!principal.CanBrowseAccounts && !string.Equals(requested, principal.AccountId, StringComparison.Ordinal))
                throw Failed(System.Net.HttpStatusCode.Forbidden, "forbidden", "Only a Fenvinor Admin can attach a domain to another account.");
            account = requested;
        }
        var saved = await store.Domains.UpsertAsync(
            new ManagedDomain
            {
                Id = Guid.NewGuid().ToString("n"),
                Name = request.Name,
                DnsProvider = request.DnsProvider,
                Status = DomainStatus.Unknown,
                SiteId = request.SiteId,
                AccountId = account,
            },
            cancellationToken);
        // A domain named for a client is a client's: establish that owner in DNS, once,
        // where the registrar resolves it. Best-effort inside, and only for a domain with
        // both sides of a record to write &mdash; customer domains have neither, and are
        // pointed at their mail site instead.
        if (!string.IsNullOrWhiteSpace(saved.AccountId))
            await mailDomains.AttachAsync(saved.Name, saved.AccountId, cancellationToken);
        await ApiHelpers.AuditAsync(store, principal, "domain.attach", "domain", saved.Id, true, new { domain = saved.Name }, cancellationToken);
        return saved;
    }

    /// <inheritdoc />
    public async Task ForgetDomainAsync(string id, CancellationToken cancellationToken = default)
    {
        var principal = await RequireAsync(Permission.ManageDomains, cancellationToken);
        if (await store.Domains.GetAsync(id, cancellationToken) is { } domain && !ApiHelpers.CanAccessDomain(principal, domain))
            throw Failed(System.Net.HttpStatusCode.NotFound, "domain_not_found", $"No domain '{id}'.");
        var deleted = await store.Domains.DeleteAsync(id, cancellationToken);
        if (!deleted)
            throw Failed(System.Net.HttpStatusCode.NotFound, "domain_not_found", $"No domain '{id}'.");
        await ApiHelpers.AuditAsync(store, principal, "domain.forget", "domain", id, true, null, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<DnsRecord>> ListDnsRecordsAsync(string domainId, CancellationToken cancellationToken = default)
    {
        var principal = await RequireAsync(Permission.ManageDomains, cancellationToken);
        var (domain, provider) = await ResolveDnsAsync(principal, domainId, cancellationToken);
        return await provider.ListAsync(domain.Name, cancellationToken: cancellationToken);
    }

    /// <inheritdoc />
    public async Task<DnsRecord> UpsertDnsRecordAsync(string domainId, DnsRecord record, CancellationToken cancellationToken = default)
    {
        var principal = await RequireAsync(Permission.ManageDomains, cancellationToken);
        var (domain, provider) = await ResolveDnsAsync(principal, domainId, cancellationToken);
        var saved = await provider.UpsertAsync(domain.Name, record, cancellationToken);
        await ApiHelpers.AuditAsync(store, principal, "dns.upsert", "domain", domain.Id, true, new { name = record.Name, type = record.Type.ToString() }, cancellationToken);
        return saved;
    }

    /// <inheritdoc />
    public async Task DeleteDnsRecordAsync(string domainId, string recordId, CancellationToken cancellationToken = default)
    {
        var principal = await RequireAsync(Permission.ManageDomains, cancellationToken);
        var (domain, provider) = await ResolveDnsAsync(principal, domainId, cancellationToken);
        var deleted = await provider.DeleteAsync(domain.Name, recordId, cancellationToken);
        if (!deleted)
            throw Failed(System.Net.HttpStatusCode.NotFound, "record_not_found", $"No DNS record '{recordId}'.");
        await ApiHelpers.AuditAsync(store, principal, "dns.delete", "domain", domain.Id, true, new { recordId }, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<DnsRecord>> PointDomainAtAsync(string domainId, PointAtRequest request, CancellationToken cancellationToken = default)
    {
        var principal = await RequireAsync(Permission.ManageDomains, cancellationToken);
        var (domain, provider) = await ResolveDnsAsync(principal, domainId, cancellationToken);

        if (!System.Net.IPAddress.TryParse(request.Address, out var address))
            throw Failed(System.Net.HttpStatusCode.BadRequest, "invalid_request", $"'{request.Address}' is not an IP address.");

        // The one-command "point my customer's domain at the cluster" action: the domain
        // as-is and its www in its place, as the right address family.
        var type = address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6
            ? DnsRecordType.AAAA : DnsRecordType.A;
        var records = new List<DnsRecord>();
        foreach (var name in request.Names ?? ["@", "www"])
            records.Add(await provider.UpsertAsync(domain.Name, new DnsRecord
            {
                Name = name, Type = type, Value = address.ToString(), TtlSeconds = 300, Proxied = request.Proxied,
            }, cancellationToken));
        await ApiHelpers.AuditAsync(store, principal, "dns.point-at", "domain", domain.Id, true, new { toward = request.Address }, cancellationToken);
        return records;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<DnsRecord>> PublishMailDnsAsync(string siteId, MailDnsRequest request, CancellationToken cancellationToken = default)
    {
        var principal = await RequireAsync(Permission.ManageSites, cancellationToken);
        var site = await store.Sites.GetAsync(siteId, cancellationToken)
                   ?? await store.Sites.GetBySlugAsync(siteId, cancellationToken)
                   ?? throw Failed(System.Net.HttpStatusCode.NotFound, "site_not_found", $"No site '{siteId}'.");
        if (!principal.CanAccessAccount(site))
            throw Failed(System.Net.HttpStatusCode.NotFound, "site_not_found", $"No site '{siteId}'.");

        // The records a Mail site &mdash; or any site &mdash; needs to receive and send mail,
        // published once rather than looked up at every registrar by hand. See
        // <see cref="ElvitiaMailDnsBootstrap"/> for what is written and for what is left out.
        var records = await mailDns.PublishAsync(site, request.Address, cancellationToken);
        await ApiHelpers.AuditAsync(store, principal, "mail.dns", "site", site.Id, true, new { toward = request.Address }, cancellationToken);
        return records;
    }

    /// <inheritdoc />
    public async Task<CertificateDescriptor> IssueCertificateAsync(IReadOnlyList<string> dnsNames, CancellationToken cancellationToken = default)
    {
        await RequireAsync(Permission.ManageCertificates, cancellationToken);
        return await certificates.IssueInternalAsync(dnsNames, cancellationToken);
    }

    /// <summary>The caller's domain and its provider when it names one, else the configured one.</summary>
    private async Task<(ManagedDomain Domain, IDnsProvider Provider)> ResolveDnsAsync(Principal principal, string id, CancellationToken cancellationToken)
    {
        var domain = await store.Domains.GetAsync(id, cancellationToken)
                     ?? await store.Domains.FindByNameAsync(id, cancellationToken)
                     ?? throw Failed(System.Net.HttpStatusCode.NotFound, "domain_not_found", $"No domain '{id}'.");
        if (!ApiHelpers.CanAccessDomain(principal, domain))
            throw Failed(System.Net.HttpStatusCode.NotFound, "domain_not_found", $"No domain '{id}'.");
        var provider = dnsProviders.Find(domain.DnsProvider)
                       ?? await dnsProviders.FindConfiguredAsync(cancellationToken)
                       ?? throw Failed(System.Net.HttpStatusCode.ServiceUnavailable, "no_dns_provider", "No DNS provider is configured.");
        return (domain, provider);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<ProviderStatus>> ListProvidersAsync(CancellationToken cancellationToken = default)
    {
        // Which registrars and DNS providers exist, and whether each has credentials.
        // It discloses nothing and changes nothing, but it tells an operator what is
        // wired-not-configured.
        await RequireAsync(Permission.ManageDomains, cancellationToken);

        var rows = new List<ProviderStatus>();
        foreach (var provider in dnsProviders.All)
            rows.Add(new ProviderStatus
            {
                Provider = provider.Provider,
                Kind = "dns",
                Configured = await provider.IsConfiguredAsync(cancellationToken),
            });
        foreach (var registrar in registrars.All)
            rows.Add(new ProviderStatus
            {
                Provider = registrar.Provider,
                Kind = "registrar",
                Configured = await registrar.IsConfiguredAsync(cancellationToken),
            });
        return rows;
    }

    /// <inheritdoc />
    public async Task<ProviderCredentialsResponse> SetProviderCredentialsAsync(
        string provider, IReadOnlyDictionary<string, string> credentials, CancellationToken cancellationToken = default)
    {
        var principal = await RequireAsync(Permission.ManageDomains, cancellationToken);
        ArgumentException.ThrowIfNullOrWhiteSpace(provider);
        ArgumentNullException.ThrowIfNull(credentials);

        var written = new List<string>();
        foreach (var (key, value) in credentials)
        {
            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(value))
                continue;
            await store.Domains.SetProviderSecretAsync(provider.Trim(), key.Trim(), value, cancellationToken);
            written.Add(key.Trim());
        }
        if (written.Count == 0)
            throw Failed(System.Net.HttpStatusCode.BadRequest, "invalid_request", "No credentials supplied.");

        await ApiHelpers.AuditAsync(store, principal, "provider.credentials.set", "provider", provider.Trim(), true,
            new { keys = written.ToArray() }, cancellationToken);
        return new ProviderCredentialsResponse { Provider = provider.Trim(), Keys = written };
    }

    // MARK: access

    /// <inheritdoc />
    public async Task<IReadOnlyList<ApiToken>> ListTokensAsync(CancellationToken cancellationToken = default)
    {
        await RequireAsync(Permission.ManageTokens, cancellationToken);
        return await store.Access.ListTokensAsync(cancellationToken: cancellationToken);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<Role>> ListRolesAsync(CancellationToken cancellationToken = default)
    {
        await RequireAsync(Permission.ViewSites, cancellationToken);
        return await store.Access.ListRolesAsync(cancellationToken);
    }

    /// <inheritdoc />
    public async Task<TokenCreatedResponse> CreateTokenAsync(CreateTokenRequest request, CancellationToken cancellationToken = default)
    {
        var principal = await RequireAsync(Permission.ManageTokens, cancellationToken);
        var role = await store.Access.GetRoleAsync(request.RoleId, cancellationToken)
                   ?? throw Failed(System.Net.HttpStatusCode.NotFound, "role_not_found", $"No role with id '{request.RoleId}'.");
        if (!principal.Can(role.Permissions))
            throw Failed(System.Net.HttpStatusCode.Forbidden, "forbidden", "You cannot issue a token with permissions you do not hold yourself.");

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
            ExpiresUtc = request.ExpiresUtc,
        }, cancellationToken);
        await ApiHelpers.AuditAsync(store, principal, "token.create", "token", token.Id, true, null, cancellationToken);
        return new TokenCreatedResponse { Token = minted.Value, Created = token };
    }

    /// <inheritdoc />
    public async Task RevokeTokenAsync(string id, CancellationToken cancellationToken = default)
    {
        var principal = await RequireAsync(Permission.ManageTokens, cancellationToken);
        await store.Access.RevokeTokenAsync(id, cancellationToken);
        await ApiHelpers.AuditAsync(store, principal, "token.revoke", "token", id, true, null, cancellationToken);
    }

    // MARK: certificates

    /// <inheritdoc />
    public async Task<IReadOnlyList<CertificateDescriptor>> ListCertificatesAsync(CancellationToken cancellationToken = default)
    {
        await RequireAsync(Permission.ViewSites, cancellationToken);
        return await store.Certificates.ListAsync(cancellationToken);
    }

    /// <inheritdoc />
    public async Task RevokeCertificateAsync(string id, RevocationReason reason = RevocationReason.Unspecified, CancellationToken cancellationToken = default)
    {
        var principal = await RequireAsync(Permission.ManageCertificates, cancellationToken);
        var outcome = await certificates.RevokeAsync(id, reason, cancellationToken);
        await ApiHelpers.AuditAsync(store, principal, "certificate.revoke", "certificate", id, outcome == RevocationOutcome.Revoked, outcome.ToString(), cancellationToken);
        switch (outcome)
        {
            case RevocationOutcome.NotFound:
                throw Failed(System.Net.HttpStatusCode.NotFound, "certificate_not_found", $"No certificate with id '{id}'.");
            case RevocationOutcome.NotOurs:
                throw Failed(System.Net.HttpStatusCode.BadRequest, "invalid_request", "That certificate was issued by a public CA. Revoke it with that CA; this control plane's CRL only covers what its internal CA issued.");
            case RevocationOutcome.AlreadyRevoked:
                return;
        }
        // The CRL only reaches nodes through the snapshot, so without this the revocation
        // exists on disk and nowhere else until something else happens to republish.
        await snapshots.PublishAsync(cancellationToken);
    }

    // MARK: bundles

    /// <inheritdoc />
    public async Task<IReadOnlyList<DeploymentBundle>> ListBundlesAsync(string? siteId, CancellationToken cancellationToken = default)
    {
        var principal = await RequireAsync(Permission.ViewSites, cancellationToken);
        // Only bundles of sites the caller's account reaches, as the site listing is scoped.
        var reachable = (await store.Sites.ListAsync(cancellationToken)).Where(principal.CanAccessAccount).Select(s => s.Id).ToHashSet(StringComparer.Ordinal);
        return [.. (await store.Bundles.ListAsync(siteId, cancellationToken)).Where(b => reachable.Contains(b.SiteId))];
    }

    /// <inheritdoc />
    public async Task ActivateBundleAsync(string bundleId, CancellationToken cancellationToken = default)
    {
        var principal = await RequireAsync(Permission.DeploySites, cancellationToken);
        var bundle = await store.Bundles.GetAsync(bundleId, cancellationToken)
                     ?? throw Failed(System.Net.HttpStatusCode.NotFound, "bundle_not_found", $"No bundle with id '{bundleId}'.");
        var site = await store.Sites.GetAsync(bundle.SiteId, cancellationToken)
                   ?? throw Failed(System.Net.HttpStatusCode.NotFound, "site_not_found", $"Bundle '{bundleId}' belongs to a site that no longer exists.");
        if (!principal.CanAccessAccount(site))
            throw Failed(System.Net.HttpStatusCode.NotFound, "bundle_not_found", $"No bundle with id '{bundleId}'.");
        await deployer.ActivateAsync(site, bundle, cancellationToken);
        await ApiHelpers.AuditAsync(store, principal, "bundle.activate", "site", site.Id, true, null, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<DeploymentBundle> UploadBundleZipAsync(string siteId, Stream zip, bool activate = true, string? notes = null, CancellationToken cancellationToken = default)
    {
        var principal = await RequireAsync(Permission.DeploySites, cancellationToken);
        var site = await store.Sites.GetAsync(siteId, cancellationToken)
                   ?? throw Failed(System.Net.HttpStatusCode.NotFound, "site_not_found", $"No site '{siteId}'.");
        if (!principal.CanAccessAccount(site))
            throw Failed(System.Net.HttpStatusCode.NotFound, "site_not_found", $"No site '{siteId}'.");
        var bundleId = Guid.NewGuid().ToString("n");
        var path = Path.Combine(options.ResolveBundleDirectory(), bundleId + ".zip");
        Directory.CreateDirectory(options.ResolveBundleDirectory());
        await using (var file = File.Create(path))
            await zip.CopyToAsync(file, cancellationToken);

        var hash = Convert.ToHexString(SHA256.HashData(await File.ReadAllBytesAsync(path, cancellationToken))).ToLowerInvariant();
        var size = new FileInfo(path).Length;
        var recorded = await deployer.RecordAsync(site, bundleId, path, "sha256:" + hash, size, activate, notes, principal.DisplayName, cancellationToken);
        await ApiHelpers.AuditAsync(store, principal, "bundle.upload", "site", siteId, true, null, cancellationToken);
        return recorded;
    }

    /// <inheritdoc />
    public async Task<DeploymentBundle> UploadAlnoVioPackageAsync(
        string siteId, Stream content, string role, string? fileName = null,
        bool activate = true, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(content);
        var principal = await RequireAsync(Permission.DeploySites, cancellationToken);
        var site = await store.Sites.GetAsync(siteId, cancellationToken)
                   ?? throw Failed(System.Net.HttpStatusCode.NotFound, "site_not_found", $"No site with id '{siteId}'.");
        if (!principal.CanAccessAccount(site))
            throw Failed(System.Net.HttpStatusCode.NotFound, "site_not_found", $"No site with id '{siteId}'.");
        if (site.Workload is not Elvitia.Srv.Abstractions.Sites.AlnoVioWorkload)
            throw Failed(System.Net.HttpStatusCode.BadRequest, "not_alnovio",
                "Database packages can only be uploaded to a AlnoVio site.");

        var isTokens = AlnoVioPackageRoles.IsTokens(role);
        var entryName = isTokens ? "tokens.txt" : "data.ddb";
        // The role, not the caller-supplied filename, is the record: shown in the admin as-is, and
        // checked against the archive's manifest at install time.
        var notes = isTokens ? "tokens" : "database";

        var bundleId = Guid.NewGuid().ToString("n");
        var stagingDir = Path.Combine(Path.GetTempPath(), "srv-dbpkg-" + bundleId);
        var archivePath = Path.Combine(options.ResolveBundleDirectory(), bundleId + ".zip");
        try
        {
            Directory.CreateDirectory(stagingDir);
            // The raw payload is staged under the role's fixed entry name; the caller's
            // filename is not used.
            var stagedPath = Path.Combine(stagingDir, entryName);
            await using (var fs = File.Create(stagedPath))
                await content.CopyToAsync(fs, cancellationToken).ConfigureAwait(false);

            Directory.CreateDirectory(options.ResolveBundleDirectory());
            var packed = await BundleArchive.PackAsync(stagingDir, archivePath, cancellationToken).ConfigureAwait(false);

            var recorded = await deployer.RecordAsync(
                site, bundleId, packed.Path, packed.Hash, packed.SizeBytes,
                activate, notes, principal.DisplayName, cancellationToken).ConfigureAwait(false);
            await ApiHelpers.AuditAsync(store, principal, "database.package.upload", "site", siteId, true,
                new { bundle = recorded.Id, role = notes, sha256 = recorded.Hash, activate }, cancellationToken);
            return recorded;
        }
        finally
        {
            try { if (Directory.Exists(stagingDir)) Directory.Delete(stagingDir, recursive: true); }
            catch { /* best-effort staging cleanup; a stale temp dir is harmless */ }
        }
    }

    private async Task<Principal> RequireAsync(Permission required, CancellationToken cancellationToken)
    {
        var principal = await WhoAmIAsync(cancellationToken)
                        ?? throw Failed(System.Net.HttpStatusCode.Unauthorized, "unauthenticated", "Sign in to use the admin client.");
        if (!principal.Can(required))
            throw Failed(System.Net.HttpStatusCode.Forbidden, "forbidden", $"This action requires the {required} permission.");
        return principal;
    }

    /// <summary>Throws the SDK exception the <c>HttpClient</c> implementation would throw for the same failure.</summary>
    private static SrvApiException Failed(System.Net.HttpStatusCode status, string code, string message) =>
        new(status, code, message);

    private async Task RejectIfBundleNotOwnedAsync(
        Site site,
        Site? existing,
        CancellationToken cancellationToken)
    {
        var error = await Elvitia.Srv.Data.BundleOwnership.CheckAsync(store.Bundles, site, existing, cancellationToken);
        if (error is not null) throw Failed(System.Net.HttpStatusCode.BadRequest, "invalid_request", error);
    }

    /// <summary>
    /// Validates a Mail site &mdash; its payload ids and its remote-managed-host rule &mdash; and
    /// refuses to add a second one to the cluster, answering 400/409 rather than a 500 for a
    /// submission the store's unique index would otherwise reject. Defensive in depth: the
    /// editor already prevents these, so they only trip for a hand-built request.
    /// </summary>
    private static void RejectIfMailInvalid(Site site, IReadOnlyList<Site> existing)
    {
        // Out of range or on two bundles is refused by name, rather than deploying a
        // different payload than the one the admin chose. Runs first: it is the
        // contradiction, and "this may only host Mail" is not where to send someone
        // who pinned the wrong payload.
        if (BundleIds.Validate(site) is { } payload)
            throw Failed(System.Net.HttpStatusCode.BadRequest, "invalid_request", payload);
        if (MailSiteRules.Validate(site) is { } reason)
            throw Failed(System.Net.HttpStatusCode.BadRequest, "invalid_request", reason);

        // A mail site may not be saved as running while its PTR is unproven.
        if (MailSiteRules.RefuseRunning(site) is { } unverified)
            throw Failed(System.Net.HttpStatusCode.BadRequest, "ptr_not_verified", unverified);

        if (MailSiteRules.IsDuplicateMailSite(site, existing))
            throw Failed(System.Net.HttpStatusCode.Conflict, "mail_site_exists", "A mail site already exists. Only one is allowed.");
    }

    /// <inheritdoc />
    public async Task<Site> VerifyMailPtrAsync(string siteId, MailPtrRequest request, CancellationToken cancellationToken = default)
    {
        var principal = await RequireAsync(Permission.ManageSites, cancellationToken);
        var site = await store.Sites.GetAsync(siteId, cancellationToken)
                   ?? await store.Sites.GetBySlugAsync(siteId, cancellationToken)
                   ?? throw Failed(System.Net.HttpStatusCode.NotFound, "site_not_found", $"No site with id '{siteId}'.");
        if (!principal.CanAccessAccount(site))
            throw Failed(System.Net.HttpStatusCode.NotFound, "site_not_found", $"No site with id '{siteId}'.");

        var (outcome, updated) = await mailPtr.VerifyAsync(site, request.Name, request.Address, cancellationToken).ConfigureAwait(false);
        if (!outcome.Success || updated is null)
            throw Failed(System.Net.HttpStatusCode.BadRequest, outcome.Code ?? "invalid_request", outcome.Message ?? "PTR verification failed.");

        await snapshots.PublishAsync(cancellationToken);
        await ApiHelpers.AuditAsync(store, principal, "mail.ptr", "site", site.Id, true, null, cancellationToken);
        return updated;
    }
}
