using System;
using System.Collections.Generic;

namespace Zaltaria.Host.Api;

/// <summary>
/// Public unauthenticated status response.
/// Intentionally tiny: this endpoint must be safe to expose to CORS
/// callers and WAN tunnel testers without leaking host state.
/// </summary>
public sealed record StatusResponse(
    string Product,
    string Version,
    string ListenUrl,
    string ConfigRoot,
    long UptimeSeconds,
    int AgentCount,
    int AppCount,
    bool FirstRunAdminTokenPending,
    PermissionHealth Permissions);

/// <summary>
/// Platform permission probe results. Tri-state: null means "unknown --
/// probe pending or platform without an equivalent permission concept."
/// </summary>
public sealed record PermissionHealth(
    bool? Accessibility,
    bool? ScreenRecording,
    string? Notes);

/// <summary>
/// Lightweight agent snapshot for the dashboard's Agents tab. Excludes
/// the token itself.
/// </summary>
public sealed record AgentSummary(
    string Id,
    string Name,
    bool Enabled,
    DateTimeOffset CreatedAtUtc,
    IReadOnlyList<string> AllowedAppIds,
    int RateLimitPerMinute);

/// <summary>POST /api/agents request body.</summary>
public sealed record CreateAgentRequest(
    string? Name,
    System.Collections.Generic.List<string>? AllowedAppIds,
    int? RateLimitPerMinute);

/// <summary>
/// POST /api/agents response. Includes the freshly-minted plaintext
/// token. Caller must persist it on their side after this response is
/// received.
/// </summary>
public sealed record CreateAgentResponse(
    string Id,
    string Name,
    string Token,
    string McpConfigJson);
