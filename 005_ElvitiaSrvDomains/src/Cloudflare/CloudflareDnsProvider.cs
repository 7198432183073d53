using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Elvitia.Srv.Abstractions.Admin;
using Elvitia.Srv.Data;
using Microsoft.Extensions.Logging;

namespace Elvitia.Srv.Domains.Cloudflare;

/// <summary>
/// The Cloudflare DNS provider.
///
/// <para>
/// Configured from the admin client with an API token, which is read back through
/// <see cref="ISrvStore"/>.
/// </para>
///
/// <para>
/// The record writes are idempotent upserts, not creates. ElvitiaFly publishes records - the SPF
/// policy, DKIM keys, DMARC - that must match exactly what the control plane states, and
/// re-running a verification must be safe. An upsert matches on type+name first: same record,
/// updated in place; no match, created. A bespoke second record is never left behind by a retry.
/// </para>
///
/// <para>
/// Cloudflare's API is the standard <c>{ success, errors, result }</c> envelope; a zone call
/// can return several errors at once and all of them are kept in the surfaced message.
/// </para>
/// </summary>
public sealed class CloudflareDnsProvider : IDnsProvider
{
    /// <summary>
    /// Doubles as the store key for the token and as the provider name in every
    /// DnsProviderException.
    /// </summary>
    public const string ProviderKey = "cloudflare";
    public const string ApiTokenKey = "api-token";
    /// <summary>
    /// The trailing slash matters: a relative path such as "zones/abc" then resolves to
    /// ".../client/v4/zones/abc" instead of replacing "v4".
    /// </summary>
    public const string ApiRoot = "https://api.cloudflare.com/client/v4/";

    /// <summary>
    /// Supplied by the caller, who owns its lifetime; this class never disposes it.
    /// </summary>
    private readonly HttpClient _http;
    private readonly ISrvStore _store;
    private readonly ILogger<CloudflareDnsProvider> _logger;

    // Zone name -> Cloudflare zone id. Zone ids do not change, so this lives for the process.
    private readonly ConcurrentDictionary<string, string> _zoneIds = new(StringComparer.OrdinalIgnoreCase);

    public CloudflareDnsProvider(HttpClient http, ISrvStore store, ILogger<CloudflareDnsProvider> logger)
    {
        _http = http;
        _store = store;
        _logger = logger;
    }

    public string Provider => ProviderKey;

    /// <summary>
    /// Reads the store on every call, so a token set in the admin client counts at once.
    /// </summary>
    public async Task<bool> IsConfiguredAsync(CancellationToken cancellationToken = default) =>
        await ReadTokenAsync(cancellationToken).ConfigureAwait(false) is not null;

    public async Task<IReadOnlyList<DnsRecord>> ListAsync(
        string zone, DnsRecordType? type = null, string? name = null, CancellationToken cancellationToken = default)
    {
        var zoneId = await ResolveZoneAsync(zone, cancellationToken).ConfigureAwait(false);

        // Room for the two optional filters, type and name.
        var query = new List<string>(2);
        if (type is not null) query.Add($"type={type}");
        // Cloudflare filters on fully qualified names, so "mail" in zone "example.com" is sent as
        // "mail.example.com".
        if (!string.IsNullOrWhiteSpace(name)) query.Add("name=" + Uri.EscapeDataString(Qualify(name, zone)));
        var path = $"zones/{zoneId}/dns_records" + (query.Count > 0 ? "?" + string.Join('&', query) : string.Empty);

        var response = await SendAsync<IReadOnlyList<CloudflareRecord>>(HttpMethod.Get, path, null,
            CloudflareJsonContext.Default.CloudflareEnvelopeIReadOnlyListCloudflareRecord, cancellationToken).ConfigureAwait(false);

        var records = new List<DnsRecord>();
        // A missing result list is treated as no records.
        foreach (var raw in response.Result ?? Array.Empty<CloudflareRecord>())
        {
            records.Add(ToRecord(raw));
        }
        return records;
    }

    public async Task<DnsRecord> UpsertAsync(string zone, DnsRecord record, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(record);

        var zoneId = await ResolveZoneAsync(zone, cancellationToken).ConfigureAwait(false);
        var fqdn = Qualify(record.Name, zone);

        // A TTL of zero or less becomes 300 seconds. MX without a priority gets 10; other types
        // pass Priority through, null included.
        var body = new CloudflareRecordWrite
        {
            Type = record.Type.ToString(),
            Name = fqdn,
            Content = record.Value,
            Ttl = record.TtlSeconds <= 0 ? 300 : record.TtlSeconds,
            Proxied = record.Proxied,
            Priority = record.Type == DnsRecordType.MX ? record.Priority ?? 10 : record.Priority,
        };

        // Find the record this should reconcile: same name AND same type. A name can
        // legitimately carry several record types.
        var existingId = record.Id;
        // A caller-supplied Id skips the lookup and goes straight to an in-place PUT.
        if (existingId is null)
        {
            // Filtering by type and name here means every candidate MatchExisting sees already
            // shares both.
            var existing = await ListAsync(zone, record.Type, record.Name, cancellationToken).ConfigureAwait(false);
            existingId = MatchExisting(record, existing);
        }

        var json = JsonContent.Create(body, CloudflareJsonContext.Default.CloudflareRecordWrite);
        // POST creates a new record; PUT rewrites the matched record under its existing id, so a
        // retry does not add a second one.
        var response = existingId is null
            ? await SendAsync<CloudflareRecord>(HttpMethod.Post, $"zones/{zoneId}/dns_records", json,
                CloudflareJsonContext.Default.CloudflareEnvelopeCloudflareRecord, cancellationToken).ConfigureAwait(false)
            : await SendAsync<CloudflareRecord>(HttpMethod.Put, $"zones/{zoneId}/dns_records/{existingId}", json,
                CloudflareJsonContext.Default.CloudflareEnvelopeCloudflareRecord, cancellationToken).ConfigureAwait(false);

        // success can be true with no record in result; that still fails, since callers rely on
        // the returned record.
        if (response.Result is null)
        {
            throw new DnsProviderException(ProviderKey, "Cloudflare accepted the write but returned no record.");
        }

        _logger.LogInformation("Cloudflare {Action} {Type} {Name} in {Zone}.",
            existingId is null ? "created" : "updated", record.Type, fqdn, zone);

        return ToRecord(response.Result);
    }

    public async Task<bool> DeleteAsync(string zone, string recordId, CancellationToken cancellationToken = default)
    {
        // Outside the try, so a missing token or unknown zone propagates instead of reading as
        // "not deleted".
        var zoneId = await ResolveZoneAsync(zone, cancellationToken).ConfigureAwait(false);
        try
        {
            await SendAsync<object>(HttpMethod.Delete, $"zones/{zoneId}/dns_records/{recordId}", null,
                CloudflareJsonContext.Default.CloudflareEnvelopeObject, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (DnsProviderException ex)
        {
            // Any provider-reported failure, a record that is already gone included, yields false.
            // Transport errors and cancellation still throw.
            _logger.LogDebug("Cloudflare could not delete record {RecordId}: {Message}", recordId, ex.Message);
            return false;
        }
    }

    // ------------------------------------------------------------------ helpers

    private async Task<string> ResolveZoneAsync(string zone, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(zone);
        // " Example.COM. " and "example.com" share one cache entry and one lookup.
        var normalized = zone.Trim().TrimEnd('.').ToLowerInvariant();

        // Two concurrent first lookups may both query; each stores the same id, so the race costs
        // only a request.
        if (_zoneIds.TryGetValue(normalized, out var cached))
        {
            return cached;
        }

        var response = await SendAsync<IReadOnlyList<CloudflareZone>>(
            HttpMethod.Get, "zones?name=" + Uri.EscapeDataString(normalized), null,
            CloudflareJsonContext.Default.CloudflareEnvelopeIReadOnlyListCloudflareZone, cancellationToken)
            .ConfigureAwait(false);

        // The first zone Cloudflare lists is taken; an empty list means the zone is absent or the
        // token cannot see it.
        var id = response.Result?.FirstOrDefault()?.Id
            ?? throw new DnsProviderException(ProviderKey,
                $"Cloudflare does not serve DNS for '{normalized}'. Check that the zone exists and that the API token has access to it.");

        _zoneIds[normalized] = id;
        return id;
    }

    /// <summary>
    /// ElvitiaFly speaks in record names; Cloudflare speaks in fully qualified names. The zone apex
    /// is its own name spelled bare or as <c>@</c>.
    /// </summary>
    internal static string Qualify(string name, string zone)
    {
        // "@", "" and "example.com" give "example.com"; "mail" and "mail.example.com." give
        // "mail.example.com".
        var apex = zone.Trim().TrimEnd('.').ToLowerInvariant();
        var trimmed = name.Trim().TrimEnd('.');
        if (trimmed is "@" or "" || string.Equals(trimmed, apex, StringComparison.OrdinalIgnoreCase))
        {
            return apex;
        }
        return trimmed.EndsWith(apex, StringComparison.OrdinalIgnoreCase) ? trimmed.ToLowerInvariant() : (trimmed + "." + apex).ToLowerInvariant();
    }

    /// <summary>
    /// Pick the existing record an upsert should rewrite.
    ///
    /// A zone legitimately carries several records of the same type on the same name - the SPF
    /// record and the domain-verification TXT both live on the apex - so "first record of this
    /// type" must not decide the update. For TXT the distinguishing key is the policy prefix
    /// (<c>v=spf1</c>, <c>v=DKIM1</c>, <c>v=DMARC1</c>); only a record carrying the same prefix
    /// is the one this should replace. Any other TXT record matches only an identical value; other
    /// types fall back to the first record of the type.
    /// </summary>
    internal static string? MatchExisting(DnsRecord record, IReadOnlyList<DnsRecord> existing)
    {
        // Only a TXT value with a recognised policy prefix uses prefix matching; everything else
        // falls through.
        if (record.Type == DnsRecordType.TXT && TryTxtPolicyPrefix(record.Value, out var prefix))
        {
            foreach (var candidate in existing)
            {
                if (TryTxtPolicyPrefix(candidate.Value, out var candidatePrefix) &&
                    string.Equals(candidatePrefix, prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return candidate.Id;
                }
            }
            // No record with the same prefix: create, even when other TXT records sit on the name.
            return null;
        }

        if (record.Type == DnsRecordType.TXT)
        {
            // A TXT record without a policy prefix is the same record only when it carries the same value.
            var value = record.Value?.Trim().Trim('"');
            return existing.FirstOrDefault(c => string.Equals(c.Value?.Trim().Trim('"'), value, StringComparison.Ordinal))?.Id;
        }

        // The first record of the type, which is what a single-record type would hold anyway.
        return existing.FirstOrDefault()?.Id;
    }

    /// <summary>
    /// The recognised policy prefix of a TXT value, or false for an ordinary TXT record - a
    /// domain-verification token is deliberately not one, so it never collides with the policy
    /// records on the apex.
    /// </summary>
    internal static bool TryTxtPolicyPrefix(string? value, out string prefix)
    {
        prefix = string.Empty;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Cloudflare returns TXT content wrapped in quotes.
        var normalized = value.Trim().TrimStart('"');
        // Matched case-insensitively but returned in one fixed spelling, so "V=SPF1" and "v=spf1"
        // compare equal.
        if (normalized.StartsWith("v=spf1", StringComparison.OrdinalIgnoreCase)) { prefix = "v=spf1"; return true; }
        if (normalized.StartsWith("v=DKIM1", StringComparison.OrdinalIgnoreCase)) { prefix = "v=DKIM1"; return true; }
        if (normalized.StartsWith("v=DMARC1", StringComparison.OrdinalIgnoreCase)) { prefix = "v=DMARC1"; return true; }
        return false;
    }

    private static DnsRecord ToRecord(CloudflareRecord record) => new()
    {
        Id = record.Id,
        Name = record.Name ?? string.Empty,
        Type = Enum.TryParse<DnsRecordType>(record.Type, ignoreCase: true, out var type) ? type : DnsRecordType.TXT,
        Value = record.Content ?? string.Empty,
        TtlSeconds = record.Ttl,
        Proxied = record.Proxied,
        Priority = record.Priority,
    };

    private async Task<CloudflareEnvelope<T>> SendAsync<T>(
        HttpMethod method, string path, HttpContent? content,
        System.Text.Json.Serialization.Metadata.JsonTypeInfo<CloudflareEnvelope<T>> typeInfo,
        CancellationToken cancellationToken)
    {
        // Checked before any network call, so a missing token never reaches Cloudflare.
        var token = await ReadTokenAsync(cancellationToken).ConfigureAwait(false)
            ?? throw new DnsProviderException(ProviderKey, "No Cloudflare API token is configured. Set one in the admin client.");

        using var request = new HttpRequestMessage(method, new Uri(new Uri(ApiRoot), path)) { Content = content };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        // The HTTP status is not checked; the envelope's success flag decides, so error responses
        // still surface Cloudflare's own messages.
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);

        CloudflareEnvelope<T>? envelope = null;
        try
        {
            // An empty or malformed body raises JsonException and a JSON null gives null; both end
            // up as the unreadable-body error with the status code.
            envelope = await response.Content.ReadFromJsonAsync(typeInfo, cancellationToken).ConfigureAwait(false);
        }
        catch (System.Text.Json.JsonException)
        {
            // Handled below as an unreadable body.
        }

        if (envelope is null)
        {
            throw new DnsProviderException(ProviderKey,
                $"Cloudflare returned {(int)response.StatusCode} {response.ReasonPhrase} with an unreadable body.");
        }

        if (!envelope.Success)
        {
            throw new DnsProviderException(ProviderKey, envelope.Describe());
        }

        return envelope;
    }

    private Task<string?> ReadTokenAsync(CancellationToken cancellationToken) =>
        _store.Domains.GetProviderSecretAsync(ProviderKey, ApiTokenKey, cancellationToken);
}

/// <summary>
/// Cloudflare's standard response envelope.
/// </summary>
public sealed record CloudflareEnvelope<T>
{
    [JsonPropertyName("success")]
    public bool Success { get; init; }

    [JsonPropertyName("errors")]
    public IReadOnlyList<CloudflareError> Errors { get; init; } = Array.Empty<CloudflareError>();

    [JsonPropertyName("result")]
    public T? Result { get; init; }

    /// <summary>
    /// Errors [{1003, "a"}, {9109, "b"}] give "1003: a; 9109: b"; a null message leaves "1003: ".
    /// </summary>
    public string Describe() =>
        Errors.Count == 0
            ? "Cloudflare reported failure without detail."
            : string.Join("; ", Errors.Select(e => $"{e.Code}: {e.Message}"));
}

public sealed record CloudflareError
{
    [JsonPropertyName("code")]
    public int Code { get; init; }

    [JsonPropertyName("message")]
    public string? Message { get; init; }
}

public sealed record CloudflareZone
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; init; } = string.Empty;

    [JsonPropertyName("status")]
    public string? Status { get; init; }

    [JsonPropertyName("name_servers")]
    public IReadOnlyList<string> NameServers { get; init; } = Array.Empty<string>();
}
