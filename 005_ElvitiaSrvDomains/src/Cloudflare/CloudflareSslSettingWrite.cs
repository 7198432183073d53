using System.Text.Json.Serialization;

namespace Elvitia.Srv.Domains.Cloudflare;

/// <summary>
/// Patch payload for <c>PATCH /zones/{id}/settings/ssl</c>. Cloudflare's SSL
/// settings endpoint accepts values like "off", "flexible", "full", and "strict".
/// </summary>
public sealed record CloudflareSslSettingWrite
{
    /// <summary>
    /// Any string is sent as given. Nothing here limits Value to the accepted modes.
    /// </summary>
    [JsonPropertyName("value")] public required string Value { get; init; }
}
