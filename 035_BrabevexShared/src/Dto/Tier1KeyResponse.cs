using System.Text.Json.Serialization;

namespace Brabevex.Shared.Dto;

/// <summary>
/// Wire shape for <c>GET /sense/tier1/key</c>.
/// </summary>
/// <param name="KeyId">Active key id.</param>
/// <param name="KeyBase64">Base64-encoded AES-256 key.</param>
public sealed record Tier1KeyResponse(
    string KeyId,
    string KeyBase64)
{
    /// <summary>Active key id.</summary>
    [JsonPropertyName("key_id")]
    public string KeyId { get; init; } = KeyId;

    /// <summary>Base64-encoded AES-256 key.</summary>
    [JsonPropertyName("key_base64")]
    public string KeyBase64 { get; init; } = KeyBase64;
}
