namespace Zaltaria.Host.Sessions;

/// <summary>
/// Lightweight summary of an agent session.
/// </summary>
public sealed record AgentSessionInfo(
    string Id,
    string AgentId,
    string AgentName,
    DateTimeOffset ConnectedAtUtc,
    DateTimeOffset LastSeenUtc,
    string? RemoteAddress);
