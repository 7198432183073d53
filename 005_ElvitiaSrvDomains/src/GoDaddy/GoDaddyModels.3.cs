/*
 * Defines the JSON shapes exchanged with GoDaddy's domain API: availability and domain records
 * read back, a purchase body with consent and four contact blocks, a PATCH body, and the error
 * envelope. Each property's wire name is fixed by its JsonPropertyName attribute, independent of
 * the C# name. GoDaddyJsonContext, at the end, is a source-generated serializer context for the
 * listed root types; the consent, contact, address and error-field types are reached through those
 * roots' properties, so they need no attribute of their own. Its WhenWritingNull option drops
 * every null property from serialized output, which is what makes the nullable members below
 * optional on the wire.
 */
using System.Text.Json.Serialization;

namespace Elvitia.Srv.Domains.GoDaddy;

/// <summary>Result of a domain availability check.</summary>
public sealed class GoDaddyAvailability
{
    [JsonPropertyName("available")] public bool Available { get; init; }
    /// <summary>
    /// Price, Currency and Period are nullable, so a response that omits them leaves null rather
    /// than zero.
    /// </summary>
    [JsonPropertyName("price")]     public long? Price { get; init; }
    [JsonPropertyName("currency")]  public string? Currency { get; init; }
    [JsonPropertyName("period")]    public int?    Period { get; init; }
}

/// <summary>
/// Domain record as returned by GoDaddy's /v1/domains/{domain} endpoint.
/// Only a subset of the API is consumed here.
/// </summary>
public sealed class GoDaddyDomain
{
    [JsonPropertyName("domain")]      public string? Domain { get; init; }
    [JsonPropertyName("status")]      public string? Status { get; init; }
    [JsonPropertyName("expires")]     public DateTimeOffset? Expires { get; init; }
    /// <summary>
    /// A non-nullable bool, so a response without renewAuto reads as false, indistinguishable from
    /// an explicit false.
    /// </summary>
    [JsonPropertyName("renewAuto")]   public bool    RenewAuto { get; init; }
    [JsonPropertyName("nameServers")] public IReadOnlyList<string>? NameServers { get; init; }
}

/// <summary>
/// Request body for registering a new domain.
/// </summary>
public sealed class GoDaddyPurchase
{
    [JsonPropertyName("domain")]          public required string Domain { get; init; }
    /// <summary>
    /// Period is a plain int, so it is always written, as 0 when never set; WhenWritingNull skips
    /// only nulls, never default values.
    /// </summary>
    [JsonPropertyName("period")]          public int Period { get; init; }
    [JsonPropertyName("renewAuto")]       public bool RenewAuto { get; init; }
    [JsonPropertyName("privacy")]         public bool Privacy { get; init; }
    /// <summary>
    /// Left null, nameServers is omitted from the request body entirely rather than sent as null.
    /// </summary>
    [JsonPropertyName("nameServers")]     public IReadOnlyList<string>? NameServers { get; init; }

    [JsonPropertyName("consent")]         public required GoDaddyConsent Consent { get; init; }

    // All four contacts are required by GoDaddy.
    [JsonPropertyName("contactRegistrant")] public required GoDaddyContact ContactRegistrant { get; init; }
    [JsonPropertyName("contactAdmin")]      public required GoDaddyContact ContactAdmin { get; init; }
    [JsonPropertyName("contactTech")]       public required GoDaddyContact ContactTech { get; init; }
    [JsonPropertyName("contactBilling")]    public required GoDaddyContact ContactBilling { get; init; }
}

/// <summary>Agreement consent for a purchase.</summary>
public sealed class GoDaddyConsent
{
    /// <summary>RFC3339 timestamp the customer agreed to the agreement keys.</summary>
    [JsonPropertyName("agreedAt")]   public required string AgreedAt { get; init; }
    /// <summary>Identifier for who agreed.</summary>
    [JsonPropertyName("agreedBy")]   public required string AgreedBy { get; init; }
    /// <summary>Keys of the agreements being consented to.</summary>
    [JsonPropertyName("agreementKeys")] public required IReadOnlyList<string> AgreementKeys { get; init; }
}

/// <summary>A contact block (registrant/admin/tech/billing).</summary>
public sealed class GoDaddyContact
{
    [JsonPropertyName("nameFirst")]       public required string NameFirst { get; init; }
    [JsonPropertyName("nameLast")]        public required string NameLast { get; init; }
    [JsonPropertyName("email")]           public required string Email { get; init; }
    [JsonPropertyName("phone")]           public required string Phone { get; init; }
    /// <summary>
    /// Organization and, in GoDaddyAddress, Address2 are the only optional contact fields; when
    /// null they are left out of the body.
    /// </summary>
    [JsonPropertyName("organization")]    public string? Organization { get; init; }
    [JsonPropertyName("addressMailing")]  public required GoDaddyAddress AddressMailing { get; init; }
}

/// <summary>A simple postal address.</summary>
public sealed class GoDaddyAddress
{
    [JsonPropertyName("address1")]    public required string Address1 { get; init; }
    [JsonPropertyName("address2")]    public string? Address2 { get; init; }
    [JsonPropertyName("city")]        public required string City { get; init; }
    [JsonPropertyName("state")]       public required string State { get; init; }
    [JsonPropertyName("postalCode")]  public required string PostalCode { get; init; }
    [JsonPropertyName("country")]     public required string Country { get; init; }
}

/// <summary>GoDaddy's purchase confirmation — the order ID the customer can show for support.</summary>
public sealed class GoDaddyPurchaseResult
{
    /// <summary>
    /// OrderId and Total are non-nullable, so a confirmation missing either one reads as 0.
    /// </summary>
    [JsonPropertyName("orderId")]  public long OrderId { get; init; }
    [JsonPropertyName("total")]    public long Total { get; init; }
    [JsonPropertyName("currency")] public string? Currency { get; init; }
}

/// <summary>Partial update applied via PATCH /v1/domains/{domain}.</summary>
public sealed class GoDaddyUpdate
{
    /// <summary>
    /// Both members are nullable so a PATCH carries only what was set: a null field is dropped,
    /// while RenewAuto set to false is still sent, keeping "turn off" distinct from "leave
    /// unchanged".
    /// </summary>
    [JsonPropertyName("nameServers")] public IReadOnlyList<string>? NameServers { get; init; }
    [JsonPropertyName("renewAuto")]   public bool? RenewAuto { get; init; }
}

/// <summary>An empty JSON object.</summary>
public sealed class GoDaddyEmpty;

/// <summary>GoDaddy error envelope.</summary>
public sealed class GoDaddyError
{
    [JsonPropertyName("code")]    public string? Code { get; init; }
    [JsonPropertyName("message")] public string? Message { get; init; }
    /// <summary>
    /// Initialised to an empty collection, so when the response has no fields property, callers can
    /// iterate it without a null check.
    /// </summary>
    [JsonPropertyName("fields")]  public IReadOnlyList<GoDaddyErrorField> Fields { get; init; } = [];
}

/// <summary>
/// Each item of GoDaddyError.Fields; the context generates its serializer through that property.
/// </summary>
public sealed class GoDaddyErrorField
{
    [JsonPropertyName("path")]    public string? Path { get; init; }
    [JsonPropertyName("message")] public string? Message { get; init; }
}

[JsonSerializable(typeof(GoDaddyAvailability))]
[JsonSerializable(typeof(GoDaddyDomain))]
[JsonSerializable(typeof(GoDaddyPurchase))]
[JsonSerializable(typeof(GoDaddyPurchaseResult))]
[JsonSerializable(typeof(GoDaddyUpdate))]
[JsonSerializable(typeof(GoDaddyError))]
[JsonSerializable(typeof(GoDaddyEmpty))]
[JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
internal sealed partial class GoDaddyJsonContext : JsonSerializerContext;
