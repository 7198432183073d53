using System.Net.Http.Json;
using Brabevex.Shared.Dto;

namespace Brabevex.Engine.External.CloudTier2;

/// <summary>
/// The Tier 2C key the clients use. They never hold the HKDF master secret; they fetch their
/// derived 32-byte key from the server. Caches it for the host process lifetime after the
/// first fetch.
///
/// <para>Sync contract: <see cref="KeyFor"/> is synchronous per
/// <see cref="ICloudTier2KeyProvider"/>, so on a cache miss it blocks on
/// <see cref="KeyForAsync"/>. Callers that have an async context should prefer
/// <see cref="KeyForAsync"/>.</para>
/// </summary>
public sealed class HttpCloudTier2KeyProvider : ICloudTier2KeyProvider
{
    private readonly HttpClient _http;
    private readonly Dictionary<string, byte[]> _cache = new();
    private readonly object _lock = new();

    public HttpCloudTier2KeyProvider(HttpClient http)
    {
        ArgumentNullException.ThrowIfNull(http);
        _http = http;
    }

    /// <summary>
    /// Synchronous bridge for callers that cannot yet move to async. The first call hits the
    /// network; subsequent calls return cached bytes. Prefer <see cref="KeyForAsync"/>.
    /// </summary>
    public byte[] KeyFor(string accountId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        lock (_lock)
        {
            // The lock guards only the dictionary; it is released before any network I/O, so a
            // slow fetch never blocks other cache hits.
            if (_cache.TryGetValue(accountId, out var cached))
            {
                return cached;
            }
        }

        // Blocking here can deadlock on a single-threaded synchronization context;
        // ConfigureAwait(false) inside KeyForAsync keeps continuations off that context.
        return KeyForAsync(accountId, CancellationToken.None).GetAwaiter().GetResult();
    }

    public async Task<byte[]> KeyForAsync(string accountId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        lock (_lock)
        {
            if (_cache.TryGetValue(accountId, out var cached))
            {
                return cached;
            }
        }

        // Concurrent misses for the same account each fetch; the last result wins in the cache,
        // and all should be the same key.
        using var response = await _http
            .GetAsync("/api/brain/tier2c/key", ct)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        var payload = await response
            .Content
            .ReadFromJsonAsync<Tier2KeyResponse>(ct)
            .ConfigureAwait(false)
            ?? throw new InvalidOperationException("Empty Tier-2C key.");

        var key = Convert.FromBase64String(payload.KeyBase64);
        // Checked before caching so a wrong-length key never enters the cache and the next call
        // fetches again.
        if (key.Length != 32)
        {
            throw new InvalidOperationException("Tier-2C key must be 32 bytes.");
        }

        lock (_lock)
        {
            // Keyed by accountId even though the request names no account; the key returned is the
            // one for the token's account.
            _cache[accountId] = key;
        }
        return key;
    }

    /// <summary>
    /// Drop the cached key for <paramref name="accountId"/>. Used by callers that want to
    /// force a re-fetch.
    /// </summary>
    public void Invalidate(string accountId)
    {
        lock (_lock)
        {
            _cache.Remove(accountId);
        }
    }
}
