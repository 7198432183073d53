using Elvitia.Srv.Abstractions.Admin;

namespace Elvitia.Srv.Domains;

/// <summary>The DNS providers the control plane knows, looked up by provider id or by having credentials.</summary>
public sealed class DnsProviderRegistry(IEnumerable<IDnsProvider> providers)
{
    public IReadOnlyList<IDnsProvider> All { get; } = [.. providers];

    /// <summary>The provider with this id (case-insensitive), or null.</summary>
    public IDnsProvider? Find(string? provider) =>
        string.IsNullOrWhiteSpace(provider)
            ? null
            : All.FirstOrDefault(p => string.Equals(p.Provider, provider, StringComparison.OrdinalIgnoreCase));

    /// <summary>The first provider that has credentials, or null when none has.</summary>
    public async Task<IDnsProvider?> FindConfiguredAsync(CancellationToken cancellationToken = default)
    {
        foreach (var provider in All)
        {
            if (await provider.IsConfiguredAsync(cancellationToken).ConfigureAwait(false)) return provider;
        }

        return null;
    }
}

/// <summary>The domain registrars the control plane knows.</summary>
public sealed class RegistrarRegistry(IEnumerable<IDomainRegistrar> registrars)
{
    public IReadOnlyList<IDomainRegistrar> All { get; } = [.. registrars];

    /// <summary>The first registrar that has credentials, or null when none has.</summary>
    public async Task<IDomainRegistrar?> FindConfiguredAsync(CancellationToken cancellationToken = default)
    {
        foreach (var registrar in All)
        {
            if (await registrar.IsConfiguredAsync(cancellationToken).ConfigureAwait(false)) return registrar;
        }

        return null;
    }
}
