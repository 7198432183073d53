/*
 * Immutable records describe the JSON bodies for buying and updating a domain and the reply to a
 * purchase, with each property bound to its camelCase key by JsonPropertyName. A purchase nests
 * one consent block and four contacts, and each contact holds a mailing address. Properties marked
 * required must be set in every object initializer, so a purchase cannot be built without consent
 * and all four contacts.
 */
using System.Text.Json.Serialization;

namespace Elvitia.Srv.Domains.GoDaddy;

/// <summary>Body for <c>POST /v1/domains/purchase</c>. Field names match GoDaddy's API.</summary>
public sealed record GoDaddyPurchase
{
    /// <summary>Apex domain, e.g. "example.com".</summary>
    [JsonPropertyName("domain")] public required string Domain { get; init; }

    /// <summary>Registration period in years.</summary>
    [JsonPropertyName("period")] public int Period { get; init; } = 1;

    /// <summary>
    /// These flags default to false, so an unset flag is sent as false rather than left out.
    /// </summary>
    [JsonPropertyName("renewAuto")] public bool RenewAuto { get; init; }
    [JsonPropertyName("privacy")] public bool Privacy { get; init; }

    /// <summary>
    /// Nullable and without a default, so this stays null unless the caller supplies name servers.
    /// </summary>
    [JsonPropertyName("nameServers")] public IReadOnlyList<string>? NameServers { get; init; }

    [JsonPropertyName("consent")] public required GoDaddyConsent Consent { get; init; }

    /// <summary>
    /// Each of the four contact roles is required, though one contact instance may be assigned to
    /// several roles.
    /// </summary>
    [JsonPropertyName("contactRegistrant")] public required GoDaddyContact ContactRegistrant { get; init; }
    [JsonPropertyName("contactAdmin")] public required GoDaddyContact ContactAdmin { get; init; }
    [JsonPropertyName("contactTech")] public required GoDaddyContact ContactTech { get; init; }
    [JsonPropertyName("contactBilling")] public required GoDaddyContact ContactBilling { get; init; }
}

public sealed record GoDaddyConsent
{
    /// <summary>ISO-8601 timestamp the registrant agreed to terms.</summary>
    [JsonPropertyName("agreedAt")] public required string AgreedAt { get; init; }

    /// <summary>IP the consent was captured from.</summary>
    [JsonPropertyName("agreedBy")] public required string AgreedBy { get; init; }

    /// <summary>Agreement keys typically ["DNRA"] — domain name registration agreement.</summary>
    [JsonPropertyName("agreementKeys")] public required IReadOnlyList<string> AgreementKeys { get; init; }
}

/// <summary>
/// Only Organization is optional here; the name, email, phone and address must all be set.
/// </summary>
public sealed record GoDaddyContact
{
    [JsonPropertyName("nameFirst")] public required string NameFirst { get; init; }
    [JsonPropertyName("nameLast")] public required string NameLast { get; init; }
    [JsonPropertyName("email")] public required string Email { get; init; }
    [JsonPropertyName("phone")] public required string Phone { get; init; }
    [JsonPropertyName("organization")] public string? Organization { get; init; }
    [JsonPropertyName("addressMailing")] public required GoDaddyAddress AddressMailing { get; init; }
}

public sealed record GoDaddyAddress
{
    [JsonPropertyName("address1")] public required string Address1 { get; init; }
    /// <summary>
    /// Address2 is the address's only optional line.
    /// </summary>
    [JsonPropertyName("address2")] public string? Address2 { get; init; }
    [JsonPropertyName("city")] public required string City { get; init; }
    /// <summary>ISO 3166-2 state, e.g. "TX".</summary>
    [JsonPropertyName("state")] public required string State { get; init; }
    [JsonPropertyName("postalCode")] public required string PostalCode { get; init; }
    /// <summary>ISO 3166-1 alpha-2, e.g. "US".</summary>
    [JsonPropertyName("country")] public required string Country { get; init; }
}

/// <summary>
/// Every property is nullable, so a caller can set just one of them; bool? separates an unset
/// RenewAuto from an explicit false.
/// </summary>
public sealed record GoDaddyUpdate
{
    [JsonPropertyName("nameServers")] public IReadOnlyList<string>? NameServers { get; init; }
    [JsonPropertyName("renewAuto")] public bool? RenewAuto { get; init; }
}

public sealed record GoDaddyPurchaseResult
{
    /// <summary>
    /// The order id and total are read as 64-bit integers, while Currency may come back null.
    /// </summary>
    [JsonPropertyName("orderId")] public long OrderId { get; init; }
    [JsonPropertyName("total")] public long Total { get; init; }
    [JsonPropertyName("currency")] public string? Currency { get; init; }
}
