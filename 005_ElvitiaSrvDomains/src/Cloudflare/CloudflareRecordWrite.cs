/*
 * Payload sent when creating or updating a DNS record; type, name and content must be set at
 * construction, and the other members fall back to defaults.
 */
using System.Text.Json.Serialization;

namespace Elvitia.Srv.Domains.Cloudflare;

/// <summary>
/// New-record / update payload for Cloudflare DNS records.
/// </summary>
public sealed record CloudflareRecordWrite
{
    [JsonPropertyName("type")]                                public required string Type    { get; init; }
    [JsonPropertyName("name")]                                public required string Name    { get; init; }
    [JsonPropertyName("content")]                             public required string Content { get; init; }
    /// <summary>
    /// An unset TTL is sent as 300 seconds.
    /// </summary>
    [JsonPropertyName("ttl")]                                 public int              Ttl     { get; init; } = 300;
    /// <summary>
    /// If unset, records are sent unproxied (false).
    /// </summary>
    [JsonPropertyName("proxied")]                             public bool             Proxied { get; init; }
    [JsonPropertyName("priority")]                            public int?             Priority { get; init; }
}
