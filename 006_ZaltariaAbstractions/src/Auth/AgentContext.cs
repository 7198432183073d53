/*
 * Immutable record of an agent's identity, allowed apps and per-minute rate limit.
 */
namespace Zaltaria.Abstractions.Auth;

public sealed record AgentContext(
    string AgentId,
    string Name,
    IReadOnlyList<string> AllowedAppIds,
    int RateLimitPerMinute,
    bool IsRemotePeer = false);
