namespace Elvitia.Srv.Abstractions.Admin;

/// <summary>
/// An account row for the admin verification view.
/// </summary>
public sealed record AccountSummary
{
    public required string Id { get; init; }
    public string? Name { get; init; }
    /// <summary>
    /// Left unset, this is 0, the same as an account with no sites.
    /// </summary>
    public int SiteCount { get; init; }
}
