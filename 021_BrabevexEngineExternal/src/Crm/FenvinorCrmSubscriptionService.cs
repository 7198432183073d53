using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text.Json;
using Brabevex.Engine.Delta;
using Brabevex.Engine.Reason;

namespace Brabevex.Engine.External.Crm;

/// <summary>
/// HTTP client for the CRM-portal subscriptions endpoint. Layers a
/// 5-minute in-memory TTL cache on top so repeated lookups for the same
/// account don't round-trip to the CRM.
///
/// The CRM response carries subscription line items that this client
/// maps onto the discrete fields of <see cref="SubscriptionStatus"/>.
/// </summary>
public sealed class FenvinorCrmSubscriptionService : ISubscriptionService, IDisposable
{
    private readonly HttpClient _http;
    private readonly bool _ownsHttp;
    private readonly FenvinorCrmOptions _options;
    private readonly ConcurrentDictionary<string, CacheEntry> _cache = new();

    /// <summary>
    /// Cache duration for resolved subscription state. Default 5 minutes.
    /// Bumping this trades more stale-state window for fewer CRM round-trips.
    /// </summary>
    public TimeSpan CacheDuration { get; set; } = TimeSpan.FromMinutes(5);

    public FenvinorCrmSubscriptionService(FenvinorCrmOptions options, HttpClient? http = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options;
        if (http is null)
        {
            _http = new HttpClient { Timeout = options.Timeout };
            _ownsHttp = true;
        }
        else
        {
            _http = http;
            _ownsHttp = false;
        }
    }

    public async Task<SubscriptionStatus> GetStatusAsync(string accountId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(accountId);

        // An expired entry is left in the dictionary and simply overwritten by the next fetch;
        // entries are never evicted otherwise.
        if (_cache.TryGetValue(accountId, out var cached) && cached.ExpiresAt > DateTimeOffset.UtcNow)
            return cached.Status;

        // Concurrent misses for the same account each fetch, and the last write wins; no
        // single-flight guard exists.
        var status = await FetchAsync(accountId, ct).ConfigureAwait(false);
        // Expiry is stamped when the fetch completes, not when it started, and uses CacheDuration
        // as it stands at that moment.
        _cache[accountId] = new CacheEntry(status, DateTimeOffset.UtcNow + CacheDuration);
        return status;
    }

    /// <summary>
    /// Drops the cached entry for an account, forcing the next
    /// <see cref="GetStatusAsync"/> call to round-trip.
    /// </summary>
    public void Invalidate(string accountId)
    {
        ArgumentException.ThrowIfNullOrEmpty(accountId);
        _cache.TryRemove(accountId, out _);
    }

    private async Task<SubscriptionStatus> FetchAsync(string accountId, CancellationToken ct)
    {
        // The account id is escaped so characters like '/' or '?' can't change the request path.
        string url = _options.BaseUrl.TrimEnd('/')
                   + "/api/accounts/" + Uri.EscapeDataString(accountId) + "/subscriptions";

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (!string.IsNullOrEmpty(_options.Token))
            request.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _options.Token);

        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        // An account the CRM doesn't know is treated as Free, and that result is cached like any
        // other.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            return SubscriptionStatus.Free;

        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        return Parse(body);
    }

    /// <summary>
    /// Pure JSON-parse step. Visible for unit testing — tests feed a
    /// canned payload and assert the resulting <see cref="SubscriptionStatus"/>.
    /// </summary>
    internal static SubscriptionStatus Parse(string body)
    {
        ArgumentNullException.ThrowIfNull(body);
        // An empty body is read as Free rather than letting JsonDocument.Parse throw.
        if (body.Length == 0)
            return SubscriptionStatus.Free;

        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;

        var items = new List<CrmLineItem>();
        if (root.TryGetProperty("items", out var itemsEl) && itemsEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var line in itemsEl.EnumerateArray())
            {
                // Lines without a string "code" are skipped outright, not counted as inactive.
                if (!line.TryGetProperty("code", out var codeEl) || codeEl.ValueKind != JsonValueKind.String)
                    continue;
                string code = codeEl.GetString() ?? string.Empty;
                // A missing, non-numeric or non-Int32 quantity falls back to 1.
                int quantity = 1;
                if (line.TryGetProperty("quantity", out var qEl) && qEl.ValueKind == JsonValueKind.Number
                    && qEl.TryGetInt32(out int parsed))
                    quantity = parsed;
                bool active = true;
                // Only an explicit JSON false deactivates a line; a missing flag, null or any
                // other value counts as active.
                if (line.TryGetProperty("active", out var aEl) && aEl.ValueKind == JsonValueKind.False)
                    active = false;
                items.Add(new CrmLineItem(code, quantity, active));
            }
        }

        // Without a parseable expires_at the status never expires.
        DateTimeOffset expiresAt = DateTimeOffset.MaxValue;
        if (root.TryGetProperty("expires_at", out var expEl) && expEl.ValueKind == JsonValueKind.String
            && DateTimeOffset.TryParse(expEl.GetString(), out var parsedExp))
            expiresAt = parsedExp;

        return SubscriptionResolver.Resolve(items, expiresAt);
    }

    public void Dispose()
    {
        if (_ownsHttp) _http.Dispose();
    }

    private sealed record CacheEntry(SubscriptionStatus Status, DateTimeOffset ExpiresAt);
}

internal sealed record CrmLineItem(string Code, int Quantity, bool Active);

public sealed class FenvinorCrmOptions
{
    /// <summary>
    /// Base URL including scheme + host, no trailing path. Tests can
    /// override this to an in-process listener so they don't hit the
    /// live endpoint.
    /// </summary>
    public string BaseUrl { get; set; } = "https://crm.portal.example";

    /// <summary>
    /// Optional bearer token sent with every CRM request when set.
    /// </summary>
    public string? Token { get; set; }

    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(10);
}

/// <summary>
/// Resolves a CRM-portal response into the engine's discrete-field
/// <see cref="SubscriptionStatus"/> record.
/// </summary>
internal static class SubscriptionResolver
{
    public static SubscriptionStatus Resolve(IReadOnlyList<CrmLineItem> items, DateTimeOffset expiresAtUtc)
    {
        // No line items, or no active ones, yields the shared Free instance, discarding
        // expires_at.
        if (items.Count == 0)
            return SubscriptionStatus.Free;

        SubscriptionTier tier = SubscriptionTier.Free;
        int paidSeats = 0;
        int storageAddons = 0;
        bool any = false;

        foreach (var line in items)
        {
            if (!line.Active) continue;
            any = true;

            // Unknown codes still set any, so an account with only unrecognised active lines gets
            // a Free-tier status with the parsed expiry instead of SubscriptionStatus.Free.
            switch (line.Code)
            {
                case "brabevex-pro":
                    // Pro never downgrades a tier already raised to Team, whatever the line order.
                    if (tier < SubscriptionTier.Pro) tier = SubscriptionTier.Pro;
                    // Quantities of zero or below still count as one unit.
                    paidSeats += Math.Max(1, line.Quantity);
                    break;

                case "brabevex-team-5":
                    // A Team bundle sets Team unconditionally and adds 5 seats per unit, e.g.
                    // quantity 2 gives 10 seats.
                    tier = SubscriptionTier.Team;
                    paidSeats += 5 * Math.Max(1, line.Quantity);
                    break;

                case "brabevex-team-extra":
                    if (tier < SubscriptionTier.Team) tier = SubscriptionTier.Team;
                    paidSeats += Math.Max(1, line.Quantity);
                    break;

                // Storage add-ons never change the tier, so storage alone still resolves as Free
                // tier but with IsActive true and the parsed expiry.
                case "brabevex-storage-5gb":
                    storageAddons += Math.Max(1, line.Quantity);
                    break;
            }
        }

        if (!any)
            return SubscriptionStatus.Free;

        return new SubscriptionStatus(tier, paidSeats, storageAddons, IsActive: true, ExpiresAtUtc: expiresAtUtc);
    }
}
