using System.Collections.Generic;

namespace Elvitia.Srv.Domains.Cloudflare;

/// <summary>
/// Body of POST /client/v4/certificates. Cloudflare signs the supplied CSR after
/// validating it covers the listed hostnames.
/// </summary>
public sealed record CloudflareOriginCaRequest
{
    [System.Text.Json.Serialization.JsonPropertyName("csr")]             public required string              Csr              { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("hostnames")]       public required IReadOnlyList<string> Hostnames      { get; init; }
    /// <summary>
    /// Defaults to "origin-ecc" unless the caller overrides it.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("request_type")]    public string                       RequestType       { get; init; } = "origin-ecc";
    /// <summary>
    /// Sent under "requested_validity" and counted in days: 5475 is 15 × 365, with no leap days
    /// added.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("requested_validity")] public int                       RequestedValidityDays { get; init; } = 5475;
}
