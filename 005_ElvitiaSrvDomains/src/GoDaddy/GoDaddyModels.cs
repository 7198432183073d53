/*
 * Defines the JSON wire shapes for the GoDaddy Domains API that the registrar sends and receives:
 * request bodies for partial updates and purchases, and response bodies for availability, domain
 * details, purchase results and errors. Each property carries an explicit JsonPropertyName, which
 * takes precedence over the camel-case policy on the context. Optional request fields use
 * WhenWritingNull so that null values are left out of the body. GoDaddyJsonContext provides
 * source-generated type info for the top-level types, and the contact, address and consent records
 * are reached through GoDaddyPurchase's properties.
 */
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Elvitia.Srv.Domains.GoDaddy;

// Hand-written contracts for the GoDaddy Domains API (v1). Only the fields
// this server reads or writes are modelled; the API returns far more, all
// of which is ignored.

/// <summary>GET /v1/domains/available response.</summary>
public sealed record GoDaddyAvailability
{
    /// <summary>
    /// Non-nullable, so a response without "available" reads as false, and CheckAsync then reports
    /// the domain as unavailable.
    /// </summary>
    [JsonPropertyName("available")] public bool Available { get; init; }

    /// <summary>Price in the currency's micro-units (e.g. 11990000 = 11.99).</summary>
    [JsonPropertyName("price")] public long? Price { get; init; }

    /// <summary>
    /// Both stay null when absent, and CheckAsync then passes Currency through as null and falls
    /// back to one year for Period.
    /// </summary>
    [JsonPropertyName("currency")] public string? Currency { get; init; }
    [JsonPropertyName("period")] public int? Period { get; init; }
}

/// <summary>GET /v1/domains/{domain} response (subset).</summary>
public sealed record GoDaddyDomain
{
    /// <summary>
    /// GetAsync ignores this echoed name and keeps its own normalized input as the domain name.
    /// </summary>
    [JsonPropertyName("domain")] public string? Domain { get; init; }

    /// <summary>PENDING | PENDING_REGISTRATION | AWAITING_PAYMENT | ACTIVE | EXPIRED ...</summary>
    [JsonPropertyName("status")] public string? Status { get; init; }

    /// <summary>
    /// MapStatus compares this with the current time, and an expiry in the past yields Expired
    /// whatever Status says.
    /// </summary>
    [JsonPropertyName("expires")] public DateTimeOffset? Expires { get; init; }
    /// <summary>
    /// Defaults to false when the response omits it.
    /// </summary>
    [JsonPropertyName("renewAuto")] public bool RenewAuto { get; init; }
    /// <summary>
    /// Null when absent, and GetAsync substitutes an empty list.
    /// </summary>
    [JsonPropertyName("nameServers")] public IReadOnlyList<string>? NameServers { get; init; }
}

/// <summary>PATCH body for partial updates (nameservers, auto-renew).</summary>
public sealed record GoDaddyUpdate
{
    /// <summary>
    /// Left out when null, so a nameserver-only update serializes with no "renewAuto" key.
    /// </summary>
    [JsonPropertyName("nameServers")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? NameServers { get; init; }

    /// <summary>
    /// Nullable rather than bool so that false can be sent while an unset value is omitted;
    /// SetAutoRenewAsync(domain, false) serializes as {"renewAuto":false}.
    /// </summary>
    [JsonPropertyName("renewAuto")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? RenewAuto { get; init; }
}

/// <summary>POST /v1/domains/purchase request (subset).</summary>
public sealed record GoDaddyPurchase
{
    [JsonPropertyName("domain")] public required string Domain { get; init; }
    /// <summary>
    /// Number of years, copied from the registration.
    /// </summary>
    [JsonPropertyName("period")] public int Period { get; init; }
    [JsonPropertyName("renewAuto")] public bool RenewAuto { get; init; }
    [JsonPropertyName("privacy")] public bool Privacy { get; init; }

    /// <summary>
    /// RegisterAsync leaves this null when the registration lists no nameservers, so the key is not
    /// sent.
    /// </summary>
    [JsonPropertyName("nameServers")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? NameServers { get; init; }

    /// <summary>
    /// RegisterAsync fills all four contact roles with the same contact instance.
    /// </summary>
    [JsonPropertyName("contactRegistrant")] public required GoDaddyContact ContactRegistrant { get; init; }
    [JsonPropertyName("contactAdmin")] public required GoDaddyContact ContactAdmin { get; init; }
    [JsonPropertyName("contactTech")] public required GoDaddyContact ContactTech { get; init; }
    [JsonPropertyName("contactBilling")] public required GoDaddyContact ContactBilling { get; init; }
    [JsonPropertyName("consent")] public required GoDaddyConsent Consent { get; init; }
}

/// <summary>Contact in GoDaddy's shape (distinct from <see cref="Elvitia.Srv.Abstractions.Admin.DomainContact"/>).</summary>
public sealed record GoDaddyContact
{
    [JsonPropertyName("nameFirst")] public required string NameFirst { get; init; }
    [JsonPropertyName("nameLast")] public required string NameLast { get; init; }
    [JsonPropertyName("email")] public required string Email { get; init; }
    [JsonPropertyName("phone")] public required string Phone { get; init; }
    /// <summary>
    /// Carries no ignore condition, so a missing organization is written as "organization": null.
    /// </summary>
    [JsonPropertyName("organization")] public string? Organization { get; init; }
    [JsonPropertyName("addressMailing")] public required GoDaddyAddress AddressMailing { get; init; }
}

/// <summary>GoDaddy mailing address.</summary>
public sealed record GoDaddyAddress
{
    [JsonPropertyName("address1")] public required string Address1 { get; init; }
    [JsonPropertyName("address2")] public string? Address2 { get; init; }
    [JsonPropertyName("city")] public required string City { get; init; }
    [JsonPropertyName("state")] public string? State { get; init; }
    [JsonPropertyName("postalCode")] public string? PostalCode { get; init; }
    [JsonPropertyName("country")] public required string Country { get; init; }
}

/// <summary>
/// Consent block required by the purchase call.
/// </summary>
public sealed record GoDaddyConsent
{
    /// <summary>
    /// RegisterAsync sets this to the current UTC time in round-trip ("O") format.
    /// </summary>
    [JsonPropertyName("agreedAt")] public required string AgreedAt { get; init; }
    /// <summary>
    /// RegisterAsync sets this to the registrant contact's email address.
    /// </summary>
    [JsonPropertyName("agreedBy")] public required string AgreedBy { get; init; }

    /// <summary>Agreements being accepted (e.g. <c>["DNRA"]</c>).</summary>
    [JsonPropertyName("agreementKeys")] public required IReadOnlyList<string> AgreementKeys { get; init; }
}

/// <summary>POST /v1/domains/purchase response (subset).</summary>
public sealed record GoDaddyPurchaseResult
{
    [JsonPropertyName("domainId")] public long DomainId { get; init; }
    [JsonPropertyName("orderId")] public long OrderId { get; init; }
    [JsonPropertyName("itemCount")] public int ItemCount { get; init; }
}

/// <summary>GoDaddy error envelope.</summary>
public sealed record GoDaddyError
{
    [JsonPropertyName("code")] public string? Code { get; init; }
    [JsonPropertyName("message")] public string? Message { get; init; }

    /// <summary>
    /// Defaults to an empty array, so TryReadErrorAsync can test Count when the error body has no
    /// "fields" key.
    /// </summary>
    [JsonPropertyName("fields")]
    public IReadOnlyList<GoDaddyErrorField> Fields { get; init; } = Array.Empty<GoDaddyErrorField>();
}

/// <summary>One field-level validation failure.</summary>
public sealed record GoDaddyErrorField
{
    /// <summary>
    /// TryReadErrorAsync joins each field as "path: message" and separates entries with "; ".
    /// </summary>
    [JsonPropertyName("path")] public string? Path { get; init; }
    [JsonPropertyName("message")] public string? Message { get; init; }
}

/// <summary>Type tag for bodyless responses.</summary>
public sealed class GoDaddyEmpty;

/// <summary>Serializer context for the wire types.</summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(GoDaddyAvailability))]
[JsonSerializable(typeof(GoDaddyDomain))]
[JsonSerializable(typeof(GoDaddyUpdate))]
[JsonSerializable(typeof(GoDaddyPurchase))]
[JsonSerializable(typeof(GoDaddyPurchaseResult))]
[JsonSerializable(typeof(GoDaddyError))]
[JsonSerializable(typeof(GoDaddyEmpty))]
public sealed partial class GoDaddyJsonContext : JsonSerializerContext;
