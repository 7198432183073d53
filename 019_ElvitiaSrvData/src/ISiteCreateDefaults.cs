using Elvitia.Srv.Abstractions.Sites;

namespace Elvitia.Srv.Data;

/// <summary>
/// Fills missing defaults on a site before it's persisted or replicated — the reference-vault
/// DB connection string and the cluster-issued AlnoVio bootstrap token.
/// </summary>
public interface ISiteCreateDefaults
{
    /// <summary>
    /// Returns the site with any missing fields filled. The returned instance may differ from
    /// the input (e.g. replacing name/slug collisions with a suffix) and should be the value
    /// persisted by the caller.
    /// </summary>
    Task<Site> EnsureDefaultsAsync(Site site, string uploadedBy, CancellationToken cancellationToken = default, string? alnoVioBootstrapToken = null);
}
