/*
 * Carries a key as base64 text under the JSON name key_base64.
 */
using System.Text.Json.Serialization;

namespace Brabevex.Shared.Dto;

public sealed record Tier2KeyResponse(
    [property: JsonPropertyName("key_base64")] string KeyBase64);
