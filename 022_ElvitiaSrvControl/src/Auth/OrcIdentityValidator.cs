using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Elvitia.Protos.V1;
using Elvitia.SDK.Clients.V1.Orc;
using Elvitia.SDK.Interfaces.Authentication;
using Grpc.Core;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Elvitia.Srv.Control.Auth;

/// <summary>
/// Durable model of the caller behind an Orc client key, as asserted by Orc. Carries no secret —
/// the presented key itself is never echoed back and is held only for the lifetime of a cache entry.
/// </summary>
public sealed record OrcIdentity
{
    /// <summary>Orc user id (the <c>account</c> claim in Orc tokens).</summary>
    public required string UserId { get; init; }

    public required string Email { get; init; }
    public required string DisplayName { get; init; }

    /// <summary>Orc role, e.g. <c>Admin</c> / <c>User</c>.</summary>
    public string Role { get; init; }

    /// <summary>Orc account id, when the user belongs to an account.</summary>
    public string? AccountId { get; init; }

    public string? AccountName { get; init; }

    /// <summary>
    /// Whether the issuing gate Orc recorded when it issued the key was reported at all. False
    /// means the record carries no issuing-app id.
    /// </summary>
    public bool IssuingAppReported { get; init; }

    /// <summary>The issuing gate id Orc recorded, or <c>null</c> when it was not reported.</summary>
    public string? IssuingAppId { get; init; }
}

/// <summary>Resolves a stored Orc client key to the identity that was issued it.</summary>
public interface IOrcIdentityValidator
{
    /// <summary><c>null</c> when the key is invalid, revoked, or the lookup was unavailable.</summary>
    Task<OrcIdentity?> ValidateAsync(string clientKey, CancellationToken cancellationToken);

    /// <summary>Drops any cached result for this key immediately — called on sign-out.</summary>
    void Forget(string clientKey) { }
}

/// <summary>Production <see cref="IOrcIdentityLookup"/> over the SDK Orc client.</summary>
public sealed class SdkOrcIdentityLookup : IOrcIdentityLookup
{
    private static readonly TimeSpan Deadline = TimeSpan.FromSeconds(5);

    private readonly ILogger<SdkOrcIdentityLookup> _logger;

    public SdkOrcIdentityLookup(ILogger<SdkOrcIdentityLookup> logger) => _logger = logger;

    public async Task<(OrcLookupStatus Status, OrcIdentity? Identity)> LookupAsync(
        string clientKey, CancellationToken cancellationToken)
    {
        try
        {
            // A new client is built for each lookup, so the presented key is bound only to this
            // call. The client is disposed when the call ends.
            using var client = new OrcApiClient(
                new FixedClientKey(clientKey), new Uri(GetAuthConfiguration.OrcApiBaseUrl));
            var me = await client.GetCurrentUserAsync(new GetAuthenticatedUserRequest(),
                Deadline, cancellationToken).ConfigureAwait(false);

            var user = me.User;
            // This denial is cached by the validator for RejectedTtl.
            if (user is null || string.IsNullOrEmpty(user.Id))
            {
                // A valid response with the user field empty: degrade to Rejected.
                return (OrcLookupStatus.Rejected, null);
            }

            Account? account = null;
            // The account is fetched only when an account id is present. This second call has its
            // own deadline, so one lookup can take up to two deadlines.
            if (!string.IsNullOrEmpty(me.AccountId))
            {
                var accountPage = await client.GetAccountAsync(
                    new GetAccountRequest { AccountId = me.AccountId },
                    Deadline, cancellationToken).ConfigureAwait(false);
                account = accountPage.Account;
            }

            var (reportsIssuer, issuerId) = IssuingAppFrom(me);
            var identity = new OrcIdentity
            {
                UserId = user.Id,
                Email = user.EmailAddress,
                DisplayName = user.Name,
                Role = user.Role.ToString(),
                AccountId = me.AccountId,
                AccountName = account?.Name,
                IssuingAppReported = reportsIssuer,
                IssuingAppId = issuerId,
            };
            return (OrcLookupStatus.Valid, identity);
        }
        catch (OrcApiException ex) when (IsTransient(ex.ServiceStatusCode))
        {
            _logger.LogWarning(ex, "Orc identity lookup unavailable ({Status}); failing closed.",
                ex.ServiceStatusCode);
            return (OrcLookupStatus.Unavailable, null);
        }
        catch (RpcException ex) when (IsTransient(ex.StatusCode))
        {
            _logger.LogWarning(ex, "Orc identity lookup unavailable ({Status}); failing closed.",
                ex.StatusCode);
            return (OrcLookupStatus.Unavailable, null);
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning(ex, "Orc identity lookup unavailable; failing closed.");
            return (OrcLookupStatus.Unavailable, null);
        }
        catch (OrcApiException ex) when (ex.ServiceStatusCode
            is StatusCode.Unauthenticated or StatusCode.PermissionDenied or StatusCode.NotFound)
        {
            // A revoked or unknown key: a definite denial, which the validator caches.
            return (OrcLookupStatus.Rejected, null);
        }
    }

    /// <summary>
    /// Pulls the issuing-gate fields off <c>GetAuthenticatedUserResponse</c> through
    /// <see cref="IssuingAppIdExtensions"/>, which tolerates an older Orc reporting no issuing-app
    /// id at all.
    /// </summary>
    internal static (bool Reported, string? AppId) IssuingAppFrom(GetAuthenticatedUserResponse me) =>
        (me.ReportsIssuingAppId(), me.GetIssuingAppId());

    /// <summary>
    /// Transient statuses the SDK's connect-retry also treats as transient — fail closed rather
    /// than cache a denial.
    /// </summary>
    internal static bool IsTransient(StatusCode code) => code
        is StatusCode.Cancelled or StatusCode.Unavailable or StatusCode.DeadlineExceeded
        or StatusCode.ResourceExhausted or StatusCode.Aborted;

    /// <summary>Feeds a stored client key to the SDK per-request via its own interface.</summary>
    private sealed class FixedClientKey(string key) : IClientKeyProvider
    {
        public string? GetClientKey() => key;
    }
}

/// <summary>
/// In-process Orc-identity cache in front of <see cref="IOrcIdentityLookup"/>: a positive result
/// is reused for <see cref="ValidTtl"/>, a definite denial for <see cref="RejectedTtl"/> — a
/// revoked key or a user who lost the role drops out within seconds.
/// </summary>
/// <remarks>
/// <para>
/// Keys are stored hashed: the raw client key is a secret and is never a cache key or logged.
/// </para>
/// <para>
/// A freshly looked-up identity is checked against the <see cref="IssuingAppPolicy"/>; a rejection
/// is cached as a denial, for <see cref="RejectedTtl"/> when the policy deems it cacheable and for
/// the shorter <see cref="UnattributedRejectedTtl"/> otherwise. A cached identity is re-checked
/// against the policy on every hit.
/// </para>
/// <para>
/// Unavailability of the lookup is never cached: the request fails closed and nothing about it
/// is remembered.
/// </para>
/// </remarks>
public sealed class OrcClientKeyValidator : IOrcIdentityValidator, IDisposable
{
    public static readonly TimeSpan ValidTtl = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan RejectedTtl = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Shorter cache window for a rejection the issuing-app policy does not deem cacheable: gates
    /// can be toggled live at Orc and an unattributed record repaired, so such a denial is worth
    /// re-checking on a tighter cadence.
    /// </summary>
    public static readonly TimeSpan UnattributedRejectedTtl = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Bound on the presented client key: it is untrusted input and must be bounded before it is
    /// hashed or sent on.
    /// </summary>
    public const int MaxKeyLength = 512;

    private readonly IOrcIdentityLookup _lookup;
    private readonly TimeProvider _clock;
    private readonly IssuingAppPolicy _issuingApp;
    private readonly MemoryCache _cache = new(new MemoryCacheOptions { SizeLimit = 20_000 });

    public OrcClientKeyValidator(IOrcIdentityLookup lookup, TimeProvider clock,
        IssuingAppPolicy? issuingApp = null)
    {
        _lookup = lookup;
        _clock = clock;
        // No enforced allow-list + no ledger by default.
        _issuingApp = issuingApp ?? new IssuingAppPolicy("YOUR_ISSUING_APP_ID",
            enforceAllowList: false, ledger: null, clock: _clock, false);
    }

    /// <summary>The issuing-app policy this validator applies.</summary>
    public IssuingAppPolicy IssuingApp => _issuingApp;

    public async Task<OrcIdentity?> ValidateAsync(string clientKey, CancellationToken cancellationToken)
    {
        // Empty, blank and oversized keys are refused before hashing or lookup, and nothing is
        // cached for them.
        if (string.IsNullOrWhiteSpace(clientKey) || clientKey.Length > MaxKeyLength)
            return null;

        // Raw key is never a cache key or a log field — only its hash is kept in memory.
        var cacheKey = Hash(clientKey);
        // One timestamp serves both the hit check and every expiry computed below.
        var now = _clock.GetUtcNow();
        // Expiry is judged by the injected clock, not by the cache's own timer. A hit that holds
        // no identity is a cached denial and returns null without a lookup.
        if (_cache.TryGetValue(cacheKey, out Entry? cached) && cached is not null && cached.Expires > now)
            return cached.Identity is not null
                && IssuingAppPolicy.IsAllowed(_issuingApp.Evaluate(cached.Identity, reportsIssuer: false))
                ? cached.Identity : null;

        var (status, identity) = await _lookup.LookupAsync(clientKey, cancellationToken)
            .ConfigureAwait(false);
        switch (status)
        {
            case OrcLookupStatus.Valid when identity is not null:
                var decision = _issuingApp.Evaluate(identity, reportsIssuer: true);
                if (!IssuingAppPolicy.IsAllowed(decision))
                {
                    // A rejection the policy deems cacheable is held for 30 seconds and any other
                    // for 5. Either way no identity is stored, so a hit on this entry returns
                    // null.
                    Remember(cacheKey, new Entry(null, now + (IssuingAppPolicy.IsCacheableRejection(decision)
                        ? RejectedTtl : UnattributedRejectedTtl)));
                    return null;
                }

                Remember(cacheKey, new Entry(identity, now + ValidTtl));
                return identity;
            case OrcLookupStatus.Unavailable:
                // Unavailable is never cached, so the next call tries the lookup again.
                return null; // fail closed; never cached
            default:
                // This branch covers Denied and also a Valid status with no identity. Both are
                // cached as denials for the full RejectedTtl.
                Remember(cacheKey, new Entry(null, now + RejectedTtl));
                return null;
        }
    }

    public void Forget(string clientKey)
    {
        // A blank key cannot have been cached, because ValidateAsync refuses it first. Removing a
        // hash that is not present does nothing.
        if (!string.IsNullOrWhiteSpace(clientKey))
            _cache.Remove(Hash(clientKey));
    }

    private void Remember(string cacheKey, Entry entry) =>
        _cache.Set(cacheKey, entry, new MemoryCacheEntryOptions
        {
            Size = 1,
            AbsoluteExpirationRelativeToNow = entry.Expires - _clock.GetUtcNow() + TimeSpan.FromSeconds(1),
        });

    /// <summary>
    /// This is SHA-256 as upper-case hex, which is always 64 characters. The same key always yields
    /// the same hash, and Forget relies on that.
    /// </summary>
    private static string Hash(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    public void Dispose() => _cache.Dispose();

    /// <summary>
    /// A null Identity marks a cached denial.
    /// </summary>
    private sealed record Entry(OrcIdentity? Identity, DateTimeOffset Expires);
}
