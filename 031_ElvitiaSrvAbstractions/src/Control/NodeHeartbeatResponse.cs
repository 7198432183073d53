namespace Elvitia.Srv.Abstractions.Control;

/// <summary>Control → node: the authoritative config version and any commands.</summary>
public sealed record NodeHeartbeatResponse
{
    public required long ConfigVersion { get; init; }
    /// <summary>
    /// Empty when unset, while ConfigVersion is always required.
    /// </summary>
    public IReadOnlyList<NodeCommand> Commands { get; init; } = [];
}
