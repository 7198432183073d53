using System.Text.Json.Serialization;

namespace Brabevex.Shared.Dto;

/// <summary>
/// Operator / overseer verdict on a runtime tool that a <see cref="GapRequest"/> produced.
/// </summary>
public sealed record ToolFeedbackRequest(
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("key")] string Key,
    [property: JsonPropertyName("accepted")] bool Accepted,
    [property: JsonPropertyName("reason")] string? Reason = null);
