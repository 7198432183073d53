using Elvitia.Srv.Abstractions.Sites;

namespace Elvitia.Srv.Data;

/// <summary>
/// Re-aligns a site's AlnoVio bootstrap token with the token its elvitia.vault was encrypted with
/// and persists it. Needed when an existing site is uploaded again from a package whose vault was
/// encrypted with a different token than the site currently runs with (e.g. a production bundle
/// covered by a previously generated token).
/// </summary>
public interface IAlnoVioTokenRefresh
{
    /// <returns>
    /// The site with its token aligned and saved. Throws <see cref="AlnoVioTokenMismatchException"/>
    /// when no candidate decrypts the vault.
    /// </returns>
    Task<Site> RefreshBootstrapTokenAsync(
        Site site, string uploadedBy, string? requestedToken = null, CancellationToken cancellationToken = default);
}
