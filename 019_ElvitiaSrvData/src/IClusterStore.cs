using Elvitia.Srv.Abstractions.Config;

namespace Elvitia.Srv.Data;

/// <summary>
/// Durable cluster state: the effective settings document, the config version counter (bumped
/// on every cluster-wide config change) and small value entries (node registration tokens).
/// </summary>
public interface IClusterStore
{
    /// <summary>
    /// Nullable: there may be no settings document stored yet.
    /// </summary>
    Task<ClusterSettings?> GetSettingsAsync(CancellationToken cancellationToken = default);
    Task SaveSettingsAsync(ClusterSettings settings, CancellationToken cancellationToken = default);
    Task<long> GetConfigVersionAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Call after every cluster-wide config change so the counter moves; returns the bumped value.
    /// </summary>
    Task<long> BumpConfigVersionAsync(CancellationToken cancellationToken = default);

    /// <summary>Generic key/value entries for cluster-scoped secrets (e.g. the node registration token).</summary>
    Task<string?> GetValueAsync(string key, CancellationToken cancellationToken = default);
    Task SetValueAsync(string key, string value, CancellationToken cancellationToken = default);
}
