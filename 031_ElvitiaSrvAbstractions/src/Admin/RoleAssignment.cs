namespace Elvitia.Srv.Abstractions.Admin;

/// <summary>
/// A grant of a role to a principal, optionally scoped to one site. <see cref="SiteId"/> null
/// means cluster-wide. The same principal can hold several assignments (e.g. cluster viewer plus
/// owner of one site). IDs are opaque strings (Nanoid) passed in by the caller, keeping this
/// package dependency-free.
/// </summary>
public sealed record RoleAssignment
{
    public required string Id { get; init; }
    public required string PrincipalId { get; init; }
    /// <summary>
    /// Kept with PrincipalId so the grant records what kind of principal it targets.
    /// </summary>
    public required PrincipalKind PrincipalKind { get; init; }
    public required string RoleId { get; init; }
    public string? SiteId { get; init; }
    /// <summary>
    /// Not required; unset leaves default(DateTimeOffset).
    /// </summary>
    public DateTimeOffset CreatedUtc { get; init; }
    public string? CreatedBy { get; init; }
}
