using Elvitia.Srv.Abstractions.Admin;

namespace Elvitia.Srv.Data;

/// <summary>
/// Coordinates hostname availability across sites and apex domains. Authoritative checks live
/// here (unique per-site host patterns, per-apex subdomain uniqueness) so caller-side pattern
/// overlap detection isn't the only line of defence when running multiple controller replicas.
/// </summary>
public interface IDomainStore
{
    Task<IReadOnlyList<ManagedDomain>> ListAsync(CancellationToken cancellationToken = default);
    Task<ManagedDomain?> GetAsync(string id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Names alone are not unique here, since upserts key on DomainName and Host together.
    /// </summary>
    Task<ManagedDomain?> FindByNameAsync(string name, CancellationToken cancellationToken = default);

    /// <summary>Insert-or-update by <c>(DomainName, Host)</c>; an apex's display name follows its catch-all cname record, else sticky first-seen.</summary>
    Task<ManagedDomain> UpsertAsync(ManagedDomain domain, CancellationToken cancellationToken = default);
    Task<bool> DeleteAsync(string id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Provider secrets are keyed by provider and key, apart from domain records.
    /// </summary>
    Task<string?> GetProviderSecretAsync(string provider, string key, CancellationToken cancellationToken = default);
    Task SetProviderSecretAsync(string provider, string key, string? value, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<string>> ListConfiguredProvidersAsync(CancellationToken cancellationToken = default);
}
