using Elvitia.Srv.Abstractions.Nodes;

namespace Elvitia.Srv.Abstractions.Control;

/// <summary>Node → control: periodic health + what it holds.</summary>
public sealed record NodeHeartbeat
{
    public required string NodeId { get; init; }
    public required NodeLoad Load { get; init; }
    /// <summary>
    /// The node's applied version, set beside the authoritative one in NodeHeartbeatResponse.
    /// </summary>
    public required long ConfigVersion { get; init; }                 // version it has applied
    /// <summary>
    /// Empty by default, so a heartbeat may list no sites.
    /// </summary>
    public IReadOnlyList<SiteRuntimeStatus> Sites { get; init; } = [];
    public string? DdbVersion { get; init; }
}
