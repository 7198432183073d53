using System.Text.Json.Serialization;

namespace Elvitia.Srv.Domains.Cloudflare;

/// <summary>
/// Subset of the Origin CA certificate response. Cloudflare also returns the
/// CSR, request type, and a few diagnostic fields we don't currently use.
/// </summary>
public sealed record CloudflareOriginCaCertificate
{
    [JsonPropertyName("id")]           public string? Id            { get; init; }
    [JsonPropertyName("certificate")]  public string? Certificate   { get; init; }
    /// <summary>
    /// Kept as the raw string from the response; callers must parse it themselves.
    /// </summary>
    [JsonPropertyName("expires_on")]   public string? ExpiresOn     { get; init; }
}
