using Elvitia.Srv.Abstractions.Admin;

namespace Elvitia.Srv.Data;

/// <summary>
/// Controller-side registry of deployment bundle packages. The zip content lives on disk
/// (<c>ELVITIA_CONTROLLER_BUNDLES_PATH</c>); this store holds the metadata and which bundle is
/// active (pinned) per site. Local — replicas of a node serve the bundle from their own disk.
/// </summary>
public interface IBundleStore
{
    /// <summary>Bundles for a site (or all bundles when <paramref name="siteId"/> is null), newest activation first.</summary>
    Task<IReadOnlyList<DeploymentBundle>> ListAsync(string? siteId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Lookup by bundle id; null means no such bundle exists.
    /// </summary>
    Task<DeploymentBundle?> GetAsync(string id, CancellationToken cancellationToken = default);

    /// <summary>The currently activated bundle for a site, or null when it runs the live assets.</summary>
    Task<DeploymentBundle?> GetActiveAsync(string siteId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Records metadata only; the zip content stays on disk under the bundles path, outside this
    /// store.
    /// </summary>
    Task<DeploymentBundle> CreateAsync(DeploymentBundle bundle, CancellationToken cancellationToken = default);

    /// <summary>
    /// Pins a bundle as the active release for its site (the site's previously active bundle is
    /// deactivated). An unknown id changes nothing and returns false.
    /// </summary>
    Task<bool> ActivateAsync(string bundleId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes the registry entry for the id; the package itself lives on disk.
    /// </summary>
    Task<bool> DeleteAsync(string id, CancellationToken cancellationToken = default);
}
