/*
 * Read-side DNS record model: System.Text.Json maps each snake_case field onto an init-only
 * property, and any other fields in the payload are ignored.
 */
using System.Text.Json.Serialization;

namespace Elvitia.Srv.Domains.Cloudflare;

/// <summary>
/// Cloudflare DNS record, subset we care about. Returned by
/// <c>GET /zones/{id}/dns_records</c>.
/// </summary>
public sealed record CloudflareRecord
{
    [JsonPropertyName("id")]      public string? Id       { get; init; }
    [JsonPropertyName("type")]    public string? Type     { get; init; }
    [JsonPropertyName("name")]    public string? Name     { get; init; }
    [JsonPropertyName("content")] public string? Content  { get; init; }
    [JsonPropertyName("ttl")]     public int     Ttl      { get; init; }
    [JsonPropertyName("proxied")] public bool    Proxied  { get; init; }
    /// <summary>
    /// Nullable, so an absent priority stays null; absent ttl and proxied instead become 0 and
    /// false.
    /// </summary>
    [JsonPropertyName("priority")] public int?   Priority { get; init; }
}
