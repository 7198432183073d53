using Elvitia.Srv.Abstractions.Config;

namespace Elvitia.Srv.Host.Config;

/// <summary>
/// Keeps <see cref="SrvRuntime"/> on the newest configuration: restores the cached snapshot at boot,
/// then polls the <see cref="ISnapshotSource"/> every <see cref="ClusterSettings.ConfigPollInterval"/>
/// and applies and caches whatever newer snapshot it gives.
/// </summary>
public sealed class ConfigSyncService(
    SrvRuntime runtime, ISnapshotSource source, SnapshotCache cache, ILogger<ConfigSyncService> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The source is asked first; the cache is a fallback only when the source has nothing or
        // cannot be read at boot.
        var first = await FetchAsync(stoppingToken).ConfigureAwait(false);
        if (first is null)
        {
            var cached = await cache.ReadAsync(stoppingToken).ConfigureAwait(false);
            if (cached is not null)
            {
                logger.LogInformation("Configuration source has nothing yet; serving cached configuration v{Version}.", cached.Version);
                // Put in force but not written back, since the cache already holds this snapshot.
                PutInForce(cached.WithDefaults());
            }
        }
        else
        {
            await ApplyAsync(first, stoppingToken).ConfigureAwait(false);
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            // The interval is read from the snapshot in force on each pass, so a new snapshot can
            // change the poll rate.
            await Task.Delay(runtime.Snapshot.Cluster.ConfigPollInterval, stoppingToken).ConfigureAwait(false);
            var next = await FetchAsync(stoppingToken).ConfigureAwait(false);
            // Only a strictly newer version is applied; an equal or older snapshot from the source
            // is ignored.
            if (next is not null && next.Version > runtime.Version)
            {
                await ApplyAsync(next, stoppingToken).ConfigureAwait(false);
            }
        }
    }

    private async Task<ConfigSnapshot?> FetchAsync(CancellationToken cancellationToken)
    {
        // Only I/O and access errors are absorbed here; any other exception propagates out of
        // ExecuteAsync.
        try
        {
            return await source.FetchAsync(runtime.Version, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning("Could not read configuration: {Message}", ex.Message);
            return null;
        }
    }

    private async Task ApplyAsync(ConfigSnapshot snapshot, CancellationToken cancellationToken)
    {
        // Defaults are filled before the snapshot is put in force and cached, so the cache holds
        // the completed form.
        snapshot = snapshot.WithDefaults();
        PutInForce(snapshot);
        logger.LogInformation("Applied configuration v{Version} ({Sites} site(s)).", snapshot.Version, snapshot.Sites.Count);
        // Cached only after it is in force, so a failed cache write still leaves the runtime on
        // the new version.
        await cache.WriteAsync(snapshot, cancellationToken).ConfigureAwait(false);
    }

    private void PutInForce(ConfigSnapshot snapshot)
    {
        try
        {
            runtime.Apply(snapshot);
        }
        catch (Exception ex)
        {
            // A subscriber that throws must not stop the sync: the snapshot is in force regardless.
            logger.LogError(ex, "Applying configuration v{Version} failed in a subscriber.", snapshot.Version);
        }
    }
}
