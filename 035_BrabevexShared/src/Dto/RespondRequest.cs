using System.Text.Json.Serialization;

namespace Brabevex.Shared.Dto;

/// <summary>
/// Request payload for POST /respond.
/// </summary>
/// <param name="Prompt">The user's raw text prompt.</param>
/// <param name="SessionId">Optional session identifier. When null,
/// the server mints a new session and returns the id in the response.</param>
/// <param name="Brief">When true, the server returns grounded facts WITHOUT the voice
/// layer's first-person opener, feelings claims, or dissent introduction. Reserved for
/// agent clients (Claude Code, MCP) that apply their own voice on top. Default false
/// preserves the AI-face response shape for human users.</param>
public sealed record RespondRequest(
    [property: JsonPropertyName("prompt")] string Prompt,
    [property: JsonPropertyName("session")] string? SessionId = null,
    [property: JsonPropertyName("brief")] bool Brief = false);
