using System.Collections.Concurrent;
using Elvitia.Srv.Abstractions.Sites;

namespace Elvitia.Srv.Host.Node;

/// <summary>
/// Tracks which bundles are on this node's disk.
/// </summary>
/// <remarks>
/// Bundle installation is asynchronous - the download and extraction run later - so a bundle
/// that has just been assigned may not be there yet. This says what the node has actually got,
/// so the question can be put to the node itself and answered honestly either way.
/// </remarks>
public sealed class BundleInventory
{
    private readonly SrvOptions _options;
    /// <summary>
    /// Only true is ever stored. A missing key means not yet checked, not absent.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _present;

    public BundleInventory(SrvOptions options)
    {
        _options = options;
        _present = new ConcurrentDictionary<string, bool>(StringComparer.Ordinal);
    }

    /// <summary>The bundle has been fetched and extracted.</summary>
    public void MarkPresent(string bundleId) => _present[bundleId] = true;

    /// <summary>
    /// After Forget, the next Has checks the disk again.
    /// </summary>
    public void Forget(string bundleId) => _present.TryRemove(bundleId, out _);

    public bool Has(string bundleId)
    {
        // A null or empty id is never reported as present.
        if (string.IsNullOrEmpty(bundleId)) return false;
        if (_present.TryGetValue(bundleId, out var present)) return present;

        // Extracted before this process started - found on disk rather than assumed lost on
        // restart.
        var onDisk = Directory.Exists(Path.Combine(_options.ResolveBundleDirectory(), bundleId));
        // Only a positive disk result is cached, so a bundle extracted later is still found on a
        // later call.
        if (onDisk) _present[bundleId] = true;
        return onDisk;
    }

    /// <summary>
    /// Whether every bundle the site depends on is on disk on this node.
    /// </summary>
    public bool CanServe(Site site)
    {
        ArgumentNullException.ThrowIfNull(site);

        // An empty id means the workload has no such dependency, so it does not block serving.
        // Workload kinds not listed here need no bundle and always count as servable.
        return site.Workload switch
        {
            StaticWorkload w => string.IsNullOrEmpty(w.BundleId) || Has(w.BundleId),
            ManagedAppWorkload w => string.IsNullOrEmpty(w.BundleId) || Has(w.BundleId),

            // A elvitia-db serves from its database package with its tokens package. Both have to
            // be on disk - serving the database without its tokens would start the instance
            // without the credentials it needs.
            AlnoVioWorkload w =>
                (string.IsNullOrEmpty(w.DatabasePackageId) || Has(w.DatabasePackageId)) &&
                (string.IsNullOrEmpty(w.TokensPackageId) || Has(w.TokensPackageId)),

            // A elvitia-mail serves from its mailbox package, with tokens and secrets layered
            // over the top. All three have to be on disk: starting the instance without its
            // tokens or secrets would mean it boots without the credentials it needs.
            ElvitiaMailWorkload w =>
                (string.IsNullOrEmpty(w.MailboxPackageId) || Has(w.MailboxPackageId)) &&
                (string.IsNullOrEmpty(w.TokensPackageId) || Has(w.TokensPackageId)) &&
                (string.IsNullOrEmpty(w.SecretsPackageId) || Has(w.SecretsPackageId)),

            _ => true,
        };
    }
}
