using Elvitia.Srv.Abstractions.Config;

namespace Elvitia.Srv.Data;

/// <summary>Retrying a stalled release: the lead resets its per-node attempt counts when the retry generation moves.</summary>
public static class RolloutRetry
{
    /// <summary>Increments <see cref="ClusterSettings.RolloutRetryGeneration"/>, saves it and returns the new value.</summary>
    public static async Task<long> BumpAsync(ISrvStore store, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(store);
        var settings = await store.Cluster.GetSettingsAsync(cancellationToken).ConfigureAwait(false) ?? ClusterSettings.Default;
        var generation = settings.RolloutRetryGeneration + 1;
        await store.Cluster.SaveSettingsAsync(settings with { RolloutRetryGeneration = generation }, cancellationToken).ConfigureAwait(false);
        return generation;
    }
}
