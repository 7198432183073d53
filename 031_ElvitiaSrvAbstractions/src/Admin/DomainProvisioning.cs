namespace Elvitia.Srv.Abstractions.Admin;

/// <summary>
/// Availability + price for one domain, straight from the registrar. <see cref="Available"/> is
/// the one fact a caller acts on.
/// </summary>
public sealed record DomainAvailability
{
    public required string Domain { get; init; }
    /// <summary>
    /// Marked required so a false is always set by the caller and never comes from the bool
    /// default.
    /// </summary>
    public required bool Available { get; init; }

    /// <summary>Per-year list price in minor currency units; null when the registrar did not say.</summary>
    public long? PriceMinorUnits { get; init; }

    /// <summary>
    /// Read together with PriceMinorUnits. 1299 minor units is 12.99 only in a currency with two
    /// decimal places, so the price can't be shown without this.
    /// </summary>
    public string? Currency { get; init; }

    /// <summary>The horizon the price is for.</summary>
    public int Years { get; init; } = 1;

    /// <summary>Set only when <see cref="Available"/> is false — why the registrar refused.</summary>
    public string? Reason { get; init; }
}

/// <summary>
/// The standing order for registering one domain.
/// </summary>
public sealed record DomainRegistration
{
    /// <summary>The one domain to register.</summary>
    public required string Domain { get; init; }

    /// <summary>Years purchased at the registrar.</summary>
    public int Years { get; init; } = 1;

    /// <summary>
    /// Registrar-side auto-renew. On by default.
    /// </summary>
    public bool AutoRenew { get; init; } = true;

    /// <summary>
    /// The domain's authoritative nameservers.
    /// </summary>
    public IReadOnlyList<string> Nameservers { get; init; } = [];

    /// <summary>The registrant — who the domain resolves to.</summary>
    public required DomainContact Contact { get; init; }

    /// <summary>
    /// Registrant-masking privacy, where the registrar offers it. On by default.
    /// </summary>
    public bool PrivacyProtection { get; init; } = true;
}

/// <summary>
/// The human/organization behind a registration.
/// </summary>
public sealed record DomainContact
{
    /// <summary>
    /// Every contact field except Organization and Address2 must be set when the contact is
    /// created. Required checks only that a value is given, so an empty string still passes.
    /// </summary>
    public required string FirstName { get; init; }
    public required string LastName { get; init; }
    public required string Email { get; init; }
    public required string Phone { get; init; }
    public string? Organization { get; init; }
    public required string Address1 { get; init; }
    public string? Address2 { get; init; }
    public required string City { get; init; }
    public required string State { get; init; }
    public required string PostalCode { get; init; }

    /// <summary>ISO-3166 alpha-2.</summary>
    public required string Country { get; init; }
}
