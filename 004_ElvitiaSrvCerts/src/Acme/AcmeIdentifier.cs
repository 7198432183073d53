using System.Text.Json.Serialization;

namespace Elvitia.Srv.Certs.Acme;

/// <summary>One name an order asks a certificate for (RFC 8555 §9.7.7), e.g. type "dns".</summary>
public sealed record AcmeIdentifier
{
    [JsonPropertyName("type")]
    public required string Type { get; init; }

    [JsonPropertyName("value")]
    public required string Value { get; init; }
}
