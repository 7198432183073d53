namespace Elvitia.Srv.Abstractions.Admin;

/// <summary>
/// A domain the operator holds under management. One row per domain; the site and account
/// it belongs to are text references.
/// </summary>
public sealed record ManagedDomain
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public string? RegistrarProvider { get; init; }
    public string? DnsProvider { get; init; }
    /// <summary>
    /// Not required, so an unset status is the enum's zero value.
    /// </summary>
    public DomainStatus Status { get; init; }
    public DateTimeOffset? ExpiresUtc { get; init; }
    /// <summary>
    /// Defaults to false here, unlike DomainRegistration, which defaults to true.
    /// </summary>
    public bool AutoRenew { get; init; }
    public IReadOnlyList<string> Nameservers { get; init; } = [];
    public string? SiteId { get; init; }
    public string? AccountId { get; init; }
    public DateTimeOffset CreatedUtc { get; init; }
    public DateTimeOffset? LastCheckedUtc { get; init; }
}
