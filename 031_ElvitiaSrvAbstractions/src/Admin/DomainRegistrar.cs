namespace Elvitia.Srv.Abstractions.Admin;

/// <summary>Where a domain stands with the registrar.</summary>
public enum DomainStatus
{
    /// <summary>Registered elsewhere.</summary>
    External,
    /// <summary>Registration in progress.</summary>
    Registering,
    /// <summary>Registered and in use.</summary>
    Active,
    /// <summary>Registered but not set up correctly.</summary>
    Misconfigured,
    /// <summary>The registration has lapsed.</summary>
    Expired,
    /// <summary>The registrar reported a state this build does not know.</summary>
    Unknown,
}

/// <summary>The seam between the cluster and a domain registrar.</summary>
public interface IDomainRegistrar
{
    /// <summary>Stable provider id.</summary>
    string Provider { get; }

    /// <summary>Whether the registrar accepts credentials right now.</summary>
    Task<bool> IsConfiguredAsync(CancellationToken cancellationToken = default);

    /// <summary>Checks whether <paramref name="domain"/> can be registered.</summary>
    Task<DomainAvailability> CheckAsync(string domain, CancellationToken cancellationToken = default);

    /// <summary>Registers a domain.</summary>
    Task<ManagedDomain> RegisterAsync(DomainRegistration registration, CancellationToken cancellationToken = default);

    /// <summary>Reads a domain.</summary>
    Task<ManagedDomain> GetAsync(string domain, CancellationToken cancellationToken = default);

    /// <summary>Sets the name servers of a domain.</summary>
    Task SetNameserversAsync(string domain, IReadOnlyList<string> nameservers, CancellationToken cancellationToken = default);

    /// <summary>Turns automatic renewal on or off.</summary>
    Task SetAutoRenewAsync(string domain, bool enabled, CancellationToken cancellationToken = default);
}
