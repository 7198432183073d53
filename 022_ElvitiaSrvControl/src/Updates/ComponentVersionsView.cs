using Elvitia.Srv.Abstractions;
using Elvitia.Srv.Abstractions.Api;
using Elvitia.Srv.Data;

namespace Elvitia.Srv.Control.Updates;

/// <summary>Every component's version against the newest release known, for the Components page.</summary>
public sealed class ComponentVersionsView(ISrvStore store, UpdateCache cache, UpdateOptions options) : IComponentVersionsView
{
    /// <summary>
    /// Only whether a token is set reaches the view, never the token itself. A missing server or
    /// repository shows as an empty string.
    /// </summary>
    public async Task<ComponentVersions> GetAsync(CancellationToken cancellationToken) =>
        IComponentVersionsView.Build(
            SrvVersion.Current,
            cache.Current?.Version,
            new UpdateSettingsView
            {
                Enabled = options.Enabled,
                Configured = options.IsConfigured,
                Server = options.Server?.ToString() ?? "",
                Repository = options.Repository ?? "",
                CheckInterval = options.CheckInterval,
                IncludePrereleases = options.IncludePrereleases,
                HasToken = !string.IsNullOrWhiteSpace(options.Token),
            },
            await store.Nodes.ListAsync(cancellationToken).ConfigureAwait(false));
}
