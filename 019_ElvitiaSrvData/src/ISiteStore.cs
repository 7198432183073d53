/*
 * Persists sites and looks them up by id or slug; a slug identifies one site, and a create on a
 * taken slug yields null.
 */
using Elvitia.Srv.Abstractions.Sites;

namespace Elvitia.Srv.Data;

public interface ISiteStore
{
    Task<IReadOnlyList<Site>> ListAsync(CancellationToken cancellationToken = default);
    Task<Site?> GetAsync(string id, CancellationToken cancellationToken = default);
    Task<Site?> GetBySlugAsync(string slug, CancellationToken cancellationToken = default);

    /// <summary>Returns null when the slug is already taken (content-addressed upload collision).</summary>
    Task<Site?> CreateAsync(Site site, CancellationToken cancellationToken = default);
    /// <summary>
    /// The result can be null, so callers must check it before treating the update as saved.
    /// </summary>
    Task<Site?> UpdateAsync(Site site, CancellationToken cancellationToken = default);
    Task<bool> DeleteAsync(string id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Checking first does not replace checking CreateAsync's null result.
    /// </summary>
    Task<bool> IsSlugAvailableAsync(string slug, CancellationToken cancellationToken = default);

    /// <summary>Maps integer runtime ids to site ids.</summary>
    Task<IReadOnlyDictionary<int, string>> ResolveRuntimeIdsAsync(CancellationToken cancellationToken = default);
}
