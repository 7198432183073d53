namespace Elvitia.Srv.Abstractions.Sites;

/// <summary>
/// The bundle release a site is serving against (README §Release Coherence → Signals and
/// assumptions → Binds to activeBundleId). Static and managed-app workloads carry that link
/// natively (StaticWorkload.BundleId, ManagedAppWorkload.BundleId).
/// </summary>
public static class SiteRelease
{
    /// <summary>The bundle release the site is actively serving against, or null when the
    /// workload kind carries no native binding or the binding is empty.</summary>
    public static string? ActiveBundleId(Site site)
    {
        ArgumentNullException.ThrowIfNull(site);
        // Only static and managed-app workloads carry a bundle id; proxy, database and mail sites
        // always yield null.
        var bundleId = site.Workload switch
        {
            StaticWorkload staticWorkload => staticWorkload.BundleId,
            ManagedAppWorkload managedApp => managedApp.BundleId,
            _ => null,
        };
        // An empty id becomes null so callers test one absent value. IsStale treats a missing id
        // on either side as not stale: ("b1", null) is false, while ("b1", "b2") is true.
        return string.IsNullOrEmpty(bundleId) ? null : bundleId;
    }

    /// <summary>True when an observed bundle release differs from the site's active one — the drift that blocks a release verdict.</summary>
    public static bool IsStale(string? activeBundleId, string? servingBundleId) =>
        !string.IsNullOrEmpty(activeBundleId) && !string.IsNullOrEmpty(servingBundleId)
        && !string.Equals(activeBundleId, servingBundleId, StringComparison.Ordinal);
}
