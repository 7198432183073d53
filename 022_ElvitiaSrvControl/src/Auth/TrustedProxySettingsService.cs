/*
 * Serves the trusted-proxy setting: reads load the stored list from the Cluster store, and writes
 * save the new list there, then hand it to TrustedProxyList.ApplyStoredAsync so this process
 * trusts it at once. One semaphore serialises writes, and every result pairs the stored entries
 * with the configuration's startup entries.
 */
using Elvitia.Srv.Abstractions.Api;
using Elvitia.Srv.Data;
using Elvitia.Srv.Mcp;

namespace Elvitia.Srv.Control.Auth;

/// <summary>
/// Reads and writes the operator's trusted-proxy list in the local Cluster store and applies a saved
/// value to <see cref="TrustedProxyList"/> at once, in this process.
/// </summary>
public sealed class TrustedProxySettingsService : ITrustedProxySettings
{
    private readonly ISrvStore _store;
    private readonly TrustedProxyList _proxies;
    /// <summary>
    /// Held across load, save and apply, so the old value reported by one SetAsync cannot
    /// interleave with another write in this process.
    /// </summary>
    private readonly SemaphoreSlim _write = new(1, 1);

    public TrustedProxySettingsService(ISrvStore store, TrustedProxyList proxies) => (_store, _proxies) = (store, proxies);

    public async Task<TrustedProxiesSetting> GetAsync(CancellationToken cancellationToken)
        => View(await TrustedProxySetting.LoadAsync(_store.Cluster, cancellationToken).ConfigureAwait(false));

    public async Task<TrustedProxiesChange> SetAsync(IReadOnlyList<string> normalized, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(normalized);
        await _write.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var old = await TrustedProxySetting.LoadAsync(_store.Cluster, cancellationToken).ConfigureAwait(false);
            await TrustedProxySetting.SaveAsync(_store.Cluster, normalized, cancellationToken).ConfigureAwait(false);
            // Runs after the save; if cancelled while waiting here, the list marks its snapshot
            // stale, and the next request re-reads Cluster.
            await _proxies.ApplyStoredAsync(normalized, cancellationToken).ConfigureAwait(false);
            return new TrustedProxiesChange(old, View(normalized));
        }
        finally
        {
            _write.Release();
        }
    }

    private TrustedProxiesSetting View(IReadOnlyList<string> stored) => new()
    {
        Stored = stored,
        Startup = _proxies.Startup,
    };
}
