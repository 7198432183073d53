using System.Text.Json.Serialization;

namespace Brabevex.Shared.Dto;

/// <summary>
/// Request payload for POST /respond/brief.
/// </summary>
/// <param name="Prompt">The user's raw text prompt.</param>
/// <param name="SessionId">Optional session identifier. When null,
/// the server mints a new session and returns the id in the response.</param>
public sealed record BriefRequest(
    [property: JsonPropertyName("prompt")] string Prompt,
    [property: JsonPropertyName("session")] string? SessionId = null);
