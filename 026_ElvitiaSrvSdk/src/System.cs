/*
 * Exposes access control (users, roles, grants and API tokens), log and audit reads, and
 * managed-domain and DNS operations. Each is a struct that wraps one SrvClient and maps each
 * method to a single HTTP call on a fixed path, with ids escaped by Uri.EscapeDataString. Filters
 * for logs, audit and log clearing are gathered as name/value pairs that SrvClient.Query turns
 * into a suffix appended directly to the path. Timestamps are formatted by SrvClient.Stamp and
 * numbers in invariant culture. Domain listing, domain adding and provider-credential updates pass
 * their results through ControlDefaults.WithDefaults, while the other methods hand back the
 * client's task directly.
 */
using System.Collections.Generic;
using System.Globalization;
using Elvitia.Srv.Abstractions.Admin;
using Elvitia.Srv.Abstractions.Api;
using Elvitia.Srv.Abstractions.Json;

namespace Elvitia.Srv.Sdk;

/// <summary>Account: users, roles, grants, and tokens.</summary>
public readonly struct AccessApi
{
    /// <summary>
    /// This is the sole state, as in the other API structs. A default instance has no client, so
    /// construct it with one.
    /// </summary>
    private readonly SrvClient _client;
    public AccessApi(SrvClient client) => _client = client;

    /// <summary>All users.</summary>
    public Task<IReadOnlyList<AdminUser>> ListUsersAsync(CancellationToken cancellationToken = default)
        => _client.GetAsync("api/v1/users", SrvJsonContext.Default.IReadOnlyListAdminUser, cancellationToken);

    /// <summary>The role catalogue.</summary>
    public Task<IReadOnlyList<Role>> ListRolesAsync(CancellationToken cancellationToken = default)
        => _client.GetAsync("api/v1/roles", SrvJsonContext.Default.IReadOnlyListRole, cancellationToken);

    /// <summary>Grant a role assignment. Returns the stored assignment.</summary>
    public Task<RoleAssignment> GrantAsync(RoleAssignment assignment, CancellationToken cancellationToken = default)
        => _client.SendAsync(HttpMethod.Post, "api/v1/grants", assignment,
            SrvJsonContext.Default.RoleAssignment, SrvJsonContext.Default.RoleAssignment, cancellationToken);

    /// <summary>Revoke a role assignment by its id.</summary>
    public Task RevokeGrantAsync(string assignmentId, CancellationToken cancellationToken = default)
        => _client.SendNoContentAsync(HttpMethod.Delete, $"api/v1/grants/{Uri.EscapeDataString(assignmentId)}", cancellationToken);

    /// <summary>The API tokens.</summary>
    public Task<IReadOnlyList<ApiToken>> ListTokensAsync(CancellationToken cancellationToken = default)
        => _client.GetAsync("api/v1/tokens", SrvJsonContext.Default.IReadOnlyListApiToken, cancellationToken);

    /// <summary>Create an API token.</summary>
    public Task<TokenCreatedResponse> CreateTokenAsync(CreateTokenRequest request, CancellationToken cancellationToken = default)
        => _client.SendAsync(HttpMethod.Post, "api/v1/tokens", request,
            SrvJsonContext.Default.CreateTokenRequest, SrvJsonContext.Default.TokenCreatedResponse, cancellationToken);

    /// <summary>Revoke a token by its id.</summary>
    public Task RevokeTokenAsync(string tokenId, CancellationToken cancellationToken = default)
        => _client.SendNoContentAsync(HttpMethod.Delete, $"api/v1/tokens/{Uri.EscapeDataString(tokenId)}", cancellationToken);
}

/// <summary>Observability reads: logs and audit.</summary>
public readonly struct ObservabilityApi
{
    /// <summary>
    /// Holds the client for the log, log-clearing and audit calls. The query helpers used with it
    /// are static on SrvClient.
    /// </summary>
    private readonly SrvClient _client;
    public ObservabilityApi(SrvClient client) => _client = client;

    /// <summary>
    /// Log entries, filtered by site, node, text, minimum level, <paramref name="kind"/> and time range.
    /// </summary>
    public Task<IReadOnlyList<LogEntry>> LogsAsync(
        string? siteId = null,
        string? nodeId = null,
        string? contains = null,
        LogLevel minLevel = LogLevel.Warning,
        DateTimeOffset? since = null,
        int limit = 200,
        CancellationToken cancellationToken = default,
        LogKind? kind = null,
        DateTimeOffset? until = null)
    {
        // minLevel is always sent, Warning by default, and kind?.ToString() gives null when no
        // kind is chosen. limit uses InvariantCulture, so the default 200 is always the digits
        // "200" whatever the thread culture. kind and until follow the cancellation token in the
        // signature, so a positional caller must supply the token first.
        var query = SrvClient.Query(
            ("siteId", siteId), ("nodeId", nodeId), ("contains", contains), ("minLevel", minLevel.ToString()),
            ("kind", kind?.ToString()),
            ("since", SrvClient.Stamp(since)), ("until", SrvClient.Stamp(until)),
            ("limit", limit.ToString(CultureInfo.InvariantCulture)));
        // Returned without await, so any failure from GetAsync reaches the caller only when it
        // awaits this task.
        return _client.GetAsync($"api/v1/logs{query}", SrvJsonContext.Default.IReadOnlyListLogEntry, cancellationToken);
    }

    /// <summary>Clear stored logs — all of them, or only those of one site.</summary>
    public Task<ClearLogsResponse> ClearLogsAsync(string? siteId = null, CancellationToken cancellationToken = default)
        => _client.SendEmptyAsync(HttpMethod.Delete, $"api/v1/logs{SrvClient.Query(("siteId", siteId))}",
            SrvJsonContext.Default.ClearLogsResponse, cancellationToken);

    /// <summary>Audited change events.</summary>
    public Task<IReadOnlyList<AuditEntry>> AuditAsync(
        DateTimeOffset? from = null, DateTimeOffset? to = null,
        string? actorId = null, string? targetId = null,
        int limit = 200, CancellationToken cancellationToken = default)
    {
        // Same pattern as LogsAsync: both range ends go through Stamp, and actorId and targetId
        // pass through as given. limit is formatted invariantly, with 200 as the default.
        var query = SrvClient.Query(
            ("from", SrvClient.Stamp(from)), ("to", SrvClient.Stamp(to)),
            ("actorId", actorId), ("targetId", targetId),
            ("limit", limit.ToString(CultureInfo.InvariantCulture)));
        // The audit query suffix is likewise appended directly after the path.
        return _client.GetAsync($"api/v1/audit{query}", SrvJsonContext.Default.IReadOnlyListAuditEntry, cancellationToken);
    }
}

/// <summary>Domains under management: availability, registration, and DNS mutation.</summary>
public readonly struct DomainsApi
{
    /// <summary>
    /// Same single-client layout as the other API structs; construct it with a client before use.
    /// </summary>
    private readonly SrvClient _client;
    public DomainsApi(SrvClient client) => _client = client;

    /// <summary>Every managed domain.</summary>
    public async Task<IReadOnlyList<ManagedDomain>> ListAsync(CancellationToken cancellationToken = default)
    {
        // The managed-domain list is fetched once with a single GET before any defaults are
        // applied.
        var list = await _client
            .GetAsync("api/v1/domains", SrvJsonContext.Default.IReadOnlyListManagedDomain, cancellationToken)
            .ConfigureAwait(false);
        // A new list sized to the response count receives each domain after
        // ControlDefaults.WithDefaults. An empty response yields an empty list.
        var result = new List<ManagedDomain>(list.Count);
        foreach (var domain in list)
            result.Add(Elvitia.Srv.Abstractions.Control.ControlDefaults.WithDefaults(domain));
        // Callers receive the copied, defaulted list, not the deserialized instance.
        return result;
    }

    /// <summary>Availability of a domain name.</summary>
    public Task<DomainAvailability> CheckAsync(string domain, CancellationToken cancellationToken = default)
        => _client.GetAsync($"api/v1/domains/available?domain={Uri.EscapeDataString(domain)}",
            SrvJsonContext.Default.DomainAvailability, cancellationToken);

    /// <summary>Add a domain to management.</summary>
    public async Task<ManagedDomain> AddAsync(AttachDomainRequest request, CancellationToken cancellationToken = default)
        => Elvitia.Srv.Abstractions.Control.ControlDefaults.WithDefaults(await _client.SendAsync(HttpMethod.Post, "api/v1/domains", request,
                SrvJsonContext.Default.AttachDomainRequest, SrvJsonContext.Default.ManagedDomain, cancellationToken)
            .ConfigureAwait(false));

    /// <summary>Remove a domain from management.</summary>
    public Task ForgetAsync(string id, CancellationToken cancellationToken = default)
        => _client.SendNoContentAsync(HttpMethod.Delete, $"api/v1/domains/{Uri.EscapeDataString(id)}", cancellationToken);

    /// <summary>Delete one record from a domain’s zone.</summary>
    public Task DeleteRecordAsync(string id, string recordId, CancellationToken cancellationToken = default)
        => _client.SendNoContentAsync(HttpMethod.Delete, $"api/v1/domains/{Uri.EscapeDataString(id)}/dns/{Uri.EscapeDataString(recordId)}", cancellationToken);

    /// <summary>Every record of a domain’s zone.</summary>
    public Task<IReadOnlyList<DnsRecord>> RecordsAsync(string id, CancellationToken cancellationToken = default)
        => _client.GetAsync($"api/v1/domains/{Uri.EscapeDataString(id)}/dns",
            SrvJsonContext.Default.IReadOnlyListDnsRecord, cancellationToken);

    /// <summary>Create or replace one record.</summary>
    public Task<DnsRecord> UpsertRecordAsync(string id, DnsRecord record, CancellationToken cancellationToken = default)
        => _client.SendAsync(HttpMethod.Post, $"api/v1/domains/{Uri.EscapeDataString(id)}/dns", record,
            SrvJsonContext.Default.DnsRecord, SrvJsonContext.Default.DnsRecord, cancellationToken);

    /// <summary>Point the domain at a target; returns the resulting records.</summary>
    public Task<IReadOnlyList<DnsRecord>> PointAtAsync(string id, PointAtRequest request, CancellationToken cancellationToken = default)
        => _client.SendAsync(HttpMethod.Post, $"api/v1/domains/{Uri.EscapeDataString(id)}/point-at", request,
            SrvJsonContext.Default.PointAtRequest, SrvJsonContext.Default.IReadOnlyListDnsRecord, cancellationToken);

    /// <summary>Registrar provider status.</summary>
    public Task<IReadOnlyList<ProviderStatus>> ProvidersAsync(CancellationToken cancellationToken = default)
        => _client.GetAsync("api/v1/providers", SrvJsonContext.Default.IReadOnlyListProviderStatus, cancellationToken);

    /// <summary>Replace the credentials for a provider.</summary>
    public async Task<ProviderCredentialsResponse> SetCredentialsAsync(
        string provider, IReadOnlyDictionary<string, string> credentials, CancellationToken cancellationToken = default)
        => Elvitia.Srv.Abstractions.Control.ControlDefaults.WithDefaults(await _client.SendAsync(HttpMethod.Put,
                $"api/v1/providers/{Uri.EscapeDataString(provider)}/credentials", credentials,
                SrvJsonContext.Default.IReadOnlyDictionaryStringString, SrvJsonContext.Default.ProviderCredentialsResponse,
                cancellationToken)
            .ConfigureAwait(false));
}
