namespace Zaltaria.Host;

/// <summary>Facts about this running host process: when it started, where it listens, its build.</summary>
public sealed class HostRuntimeState
{
    public DateTimeOffset StartedAtUtc { get; init; }
    public string ListenUrl { get; init; } = "";
    public string Version { get; init; } = "";
}
