namespace Elvitia.Srv.Abstractions.Control;

/// <summary>
/// Which optional fields matter depends on Kind, such as Version for DeploySite.
/// </summary>
public sealed record NodeCommand
{
    public required NodeCommandKind Kind { get; init; }
    public string? SiteId { get; init; }
    public string? Version { get; init; }             // for DeploySite
    public string? CommandId { get; init; }           // the service's own command id
}
