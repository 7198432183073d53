/*
 * Carries out domain availability checks, purchases, lookups and nameserver and auto-renew updates
 * against GoDaddy's REST API, and converts GoDaddy's records to the server's ManagedDomain and
 * DomainAvailability types. Each public operation normalizes the domain name, builds a relative
 * path with an optional JSON body, and goes through SendAsync. SendAsync reads the key, secret and
 * environment from the store on every call, picks the API root, signs the request, and converts a
 * failure status into RegistrarException. An empty or unparsable success body comes back as null,
 * and each caller then falls back to its own defaults.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Elvitia.Srv.Abstractions.Admin;
using Elvitia.Srv.Data;
using Microsoft.Extensions.Logging;

namespace Elvitia.Srv.Domains.GoDaddy;

/// <summary>
/// Registers and manages domains through GoDaddy's Domains API (v1).
/// </summary>
/// <remarks>
/// <para>
/// Credentials are read from the server store under the
/// <c>godaddy</c> provider key. The API environment defaults to the
/// OTE (test) environment, which issues free, undeletable test domains —
/// set the <c>environment</c> credential to <c>production</c> to use the
/// live API.
/// </para>
/// <para>
/// Registration (<see cref="RegisterAsync"/>) purchases a real domain and
/// charges the GoDaddy account.
/// </para>
/// </remarks>
public sealed class GoDaddyRegistrar : IDomainRegistrar
{
    /// <summary>
    /// Requests are built with absolute URIs, so no BaseAddress on this client is needed.
    /// </summary>
    private readonly HttpClient http;
    /// <summary>
    /// Credentials are read from here on each request, so changed settings apply to the next call.
    /// </summary>
    private readonly ISrvStore store;
    private readonly ILogger<GoDaddyRegistrar> logger;

    /// <summary>Registrar provider key, as it appears on <see cref="ManagedDomain"/>.</summary>
    public const string ProviderKey = "godaddy";

    /// <summary>Credential setting holding the API key.</summary>
    public const string ApiKeyKey = "api-key";

    /// <summary>Credential setting holding the API secret.</summary>
    public const string ApiSecretKey = "api-secret";

    /// <summary>Credential setting choosing the API environment.</summary>
    public const string EnvironmentKey = "environment";

    /// <summary>Production API root.</summary>
    public const string ProductionRoot = "https://api.godaddy.com/";

    /// <summary>OTE (test) API root — free, and undeletable test domains.</summary>
    public const string TestRoot = "https://api.ote-godaddy.com/";

    public GoDaddyRegistrar(HttpClient http, ISrvStore store, ILogger<GoDaddyRegistrar> logger)
    {
        this.http = http;
        this.store = store;
        this.logger = logger;
    }

    /// <summary>
    /// Returns ProviderKey, the same value stamped on every ManagedDomain this class builds.
    /// </summary>
    public string Provider => ProviderKey;

    /// <inheritdoc />
    public async Task<bool> IsConfiguredAsync(CancellationToken cancellationToken = default) =>
        await ReadCredentialAsync(ApiKeyKey, cancellationToken).ConfigureAwait(false) is not null &&
        await ReadCredentialAsync(ApiSecretKey, cancellationToken).ConfigureAwait(false) is not null;

    /// <inheritdoc />
    public async Task<DomainAvailability> CheckAsync(string domain, CancellationToken cancellationToken = default)
    {
        // Rejects null or blank input before Normalize, which would otherwise dereference it.
        ArgumentException.ThrowIfNullOrWhiteSpace(domain);
        // Normalize trims whitespace and trailing dots and lower-cases the name, so " Example.COM.
        // " becomes "example.com".
        var normalized = Normalize(domain);

        var raw = await SendAsync<GoDaddyAvailability>(
            HttpMethod.Get,
            "v1/domains/available?domain=" + Uri.EscapeDataString(normalized),
            content: null,
            GoDaddyJsonContext.Default.GoDaddyAvailability,
            cancellationToken).ConfigureAwait(false);

        // A null raw value (empty or unparsable body) reports the domain as unavailable for one
        // year. Price is converted from micro-units to minor units by integer division, so
        // 11990000 becomes 1199, and 11995000 also becomes 1199 because the remainder is dropped.
        return new DomainAvailability
        {
            Domain = normalized,
            Available = raw?.Available ?? false,
            PriceMinorUnits = raw?.Price is { } price ? price / 10_000 : null,
            Currency = raw?.Currency,
            Years = raw?.Period ?? 1
        };
    }

    /// <inheritdoc />
    public async Task<ManagedDomain> RegisterAsync(
        DomainRegistration registration,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(registration);
        var normalized = Normalize(registration.Domain);
        // One converted contact serves the registrant, admin, tech and billing roles below.
        var contact = ToContact(registration.Contact);

        // An empty nameserver list becomes null, so no "nameServers" key is sent.
        var purchase = new GoDaddyPurchase
        {
            Domain = normalized,
            Period = registration.Years,
            RenewAuto = registration.AutoRenew,
            NameServers = registration.Nameservers.Count > 0
                ? registration.Nameservers.ToArray()
                : null,
            Privacy = registration.PrivacyProtection,
            ContactRegistrant = contact,
            ContactAdmin = contact,
            ContactTech = contact,
            ContactBilling = contact,
            Consent = new GoDaddyConsent
            {
                AgreedAt = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                AgreedBy = registration.Contact.Email,
                AgreementKeys = new[] { "DNRA" }     // Domain Name Registration Agreement
            }
        };

        logger.LogInformation("Registering {Domain} for {Years} year(s).", normalized, registration.Years);

        // Success means only that no exception was thrown: a failure status throws
        // RegistrarException from SendAsync, and the result body is not read here.
        await SendAsync<GoDaddyPurchaseResult>(
            HttpMethod.Post,
            "v1/domains/purchase",
            JsonContent.Create(purchase, GoDaddyJsonContext.Default.GoDaddyPurchase),
            GoDaddyJsonContext.Default.GoDaddyPurchaseResult,
            cancellationToken).ConfigureAwait(false);

        // The status is reported as Registering rather than Active. The Id is a new local GUID in
        // "n" format, 32 hex digits without hyphens, and ExpiresUtc is left unset.
        return new ManagedDomain
        {
            Id = Guid.NewGuid().ToString("n"),
            Name = normalized,
            RegistrarProvider = ProviderKey,
            Status = DomainStatus.Registering,
            AutoRenew = registration.AutoRenew,
            Nameservers = registration.Nameservers,
            CreatedUtc = DateTimeOffset.UtcNow
        };
    }

    /// <inheritdoc />
    public async Task<ManagedDomain?> GetAsync(string domain, CancellationToken cancellationToken = default)
    {
        var normalized = Normalize(domain);

        // With allowNotFound, a 404 comes back as null instead of throwing.
        var raw = await SendAsync<GoDaddyDomain>(
            HttpMethod.Get,
            "v1/domains/" + Uri.EscapeDataString(normalized),
            content: null,
            GoDaddyJsonContext.Default.GoDaddyDomain,
            cancellationToken,
            allowNotFound: true).ConfigureAwait(false);

        // Null also results from an empty or unparsable success body, so those cases look the same
        // as an unknown domain.
        if (raw is null)
        {
            return null;
        }

        // A fresh GUID is generated on each call, so repeated lookups of the same domain return
        // different Ids.
        return new ManagedDomain
        {
            Id = Guid.NewGuid().ToString("n"),
            Name = normalized,
            RegistrarProvider = ProviderKey,
            Status = MapStatus(raw.Status, raw.Expires),
            ExpiresUtc = raw.Expires,
            AutoRenew = raw.RenewAuto,
            Nameservers = raw.NameServers ?? Array.Empty<string>(),
            LastCheckedUtc = DateTimeOffset.UtcNow
        };
    }

    /// <inheritdoc />
    public async Task SetNameserversAsync(
        string domain,
        IReadOnlyList<string> nameservers,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(nameservers);
        // Checked before any credential read or HTTP call, so one nameserver or none fails without
        // contacting GoDaddy.
        if (nameservers.Count < 2)
        {
            throw new RegistrarException(ProviderKey, "At least two nameservers are required.");
        }

        var normalized = Normalize(domain);
        // The body carries only nameServers, because RenewAuto stays null and is omitted.
        await SendAsync<GoDaddyEmpty>(
            HttpMethod.Patch,
            "v1/domains/" + Uri.EscapeDataString(normalized),
            JsonContent.Create(new GoDaddyUpdate { NameServers = nameservers.ToArray() }, GoDaddyJsonContext.Default.GoDaddyUpdate),
            GoDaddyJsonContext.Default.GoDaddyEmpty,
            cancellationToken).ConfigureAwait(false);

        logger.LogInformation(
            "Delegated {Domain} to {Nameservers}.", normalized, string.Join(", ", nameservers));
    }

    /// <inheritdoc />
    public async Task SetAutoRenewAsync(string domain, bool enabled, CancellationToken cancellationToken = default)
    {
        var normalized = Normalize(domain);
        // The body carries only renewAuto, because NameServers stays null and is omitted.
        await SendAsync<GoDaddyEmpty>(
            HttpMethod.Patch,
            "v1/domains/" + Uri.EscapeDataString(normalized),
            JsonContent.Create(new GoDaddyUpdate { RenewAuto = enabled }, GoDaddyJsonContext.Default.GoDaddyUpdate),
            GoDaddyJsonContext.Default.GoDaddyEmpty,
            cancellationToken).ConfigureAwait(false);

        logger.LogInformation("Auto-renew for {Domain} is now {State}.", normalized, enabled ? "on" : "off");
    }

    // --- HTTP ------------------------------------------------------------

    /// <summary>
    /// Sends one request and deserializes the response, or returns the
    /// default when the caller allows a 404.
    /// </summary>
    private async Task<T?> SendAsync<T>(
        HttpMethod method,
        string path,
        HttpContent? content,
        System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> typeInfo,
        CancellationToken cancellationToken,
        bool allowNotFound = false)
    {
        // Both the key and the secret must be present, and the same check backs IsConfiguredAsync.
        var key = await ReadCredentialAsync(ApiKeyKey, cancellationToken).ConfigureAwait(false);
        var secret = await ReadCredentialAsync(ApiSecretKey, cancellationToken).ConfigureAwait(false);
        if (key is null || secret is null)
        {
            throw new RegistrarException(ProviderKey,
                "No GoDaddy API credentials are configured. Set them in the admin client.");
        }

        // Only "production", compared case-insensitively, selects the live root; a missing or any
        // other value selects the OTE test root.
        var environment = await ReadCredentialAsync(EnvironmentKey, cancellationToken).ConfigureAwait(false);
        var root = string.Equals(environment, "production", StringComparison.OrdinalIgnoreCase)
            ? ProductionRoot
            : TestRoot;

        using var request = new HttpRequestMessage(method, new Uri(new Uri(root), path))
        {
            Content = content
        };
        // The header value is "sso-key" followed by the key and secret joined by a colon.
        request.Headers.Authorization = new AuthenticationHeaderValue("sso-key", key + ":" + secret);

        using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);

        // Checked before IsSuccessStatusCode so that a permitted 404 does not reach the error
        // path.
        if (allowNotFound && response.StatusCode == HttpStatusCode.NotFound)
        {
            return default;
        }

        if (!response.IsSuccessStatusCode)
        {
            // A null result from the error parse falls back to the numeric status code and reason
            // phrase.
            var error = await TryReadErrorAsync(response, cancellationToken).ConfigureAwait(false);
            throw new RegistrarException(ProviderKey,
                error is not null
                    ? "GoDaddy refused the request: " + error
                    : $"GoDaddy returned {(int)response.StatusCode} {response.ReasonPhrase}.");
        }

        // Action endpoints (delegate, auto-renew, purchase) may return no body.
        if (response.Content.Headers.ContentLength is 0)
        {
            return default;
        }

        // An unknown length (null) falls through to parsing, and a JsonException is swallowed so
        // callers get default, the same as for an empty body.
        try
        {
            return await response.Content.ReadFromJsonAsync(typeInfo, cancellationToken).ConfigureAwait(false);
        }
        catch (JsonException)
        {
            return default;
        }
    }

    /// <summary>
    /// Builds a readable error from GoDaddy's envelope, for example Message "Invalid input" with
    /// one field "domain"/"bad" becomes "Invalid input (domain: bad)". The message falls back to
    /// Code and then to "unspecified". It returns null for a null or non-JSON body.
    /// </summary>
    private static async Task<string?> TryReadErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            var error = await response.Content.ReadFromJsonAsync(
                GoDaddyJsonContext.Default.GoDaddyError, cancellationToken).ConfigureAwait(false);
            if (error is null)
            {
                return null;
            }

            var detail = error.Fields.Count > 0
                ? " (" + string.Join("; ", error.Fields.Select(f => f.Path + ": " + f.Message)) + ")"
                : string.Empty;
            return (error.Message ?? error.Code ?? "unspecified") + detail;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Requires a non-null domain; GetAsync and the update methods call this without a prior null
    /// check.
    /// </summary>
    private static string Normalize(string domain) => domain.Trim().TrimEnd('.').ToLowerInvariant();

    /// <summary>GoDaddy statuses are finer-grained than <see cref="DomainStatus"/>.</summary>
    private static DomainStatus MapStatus(string? status, DateTimeOffset? expires)
    {
        // An expiry in the past wins over any status string, including ACTIVE.
        if (expires is not null && expires < DateTimeOffset.UtcNow)
        {
            return DomainStatus.Expired;
        }

        // Compared upper-cased, so "active" also maps to Active; a null or unlisted status maps to
        // Unknown.
        return status?.ToUpperInvariant() switch
        {
            "ACTIVE" => DomainStatus.Active,
            "PENDING" or "AWAITING_PAYMENT" or "PENDING_REGISTRATION" => DomainStatus.Registering,
            "EXPIRED" => DomainStatus.Expired,
            _ => DomainStatus.Unknown
        };
    }

    /// <summary>
    /// Copies the contact field by field, with the address fields nested under AddressMailing.
    /// </summary>
    private static GoDaddyContact ToContact(DomainContact contact) => new()
    {
        NameFirst = contact.FirstName,
        NameLast = contact.LastName,
        Email = contact.Email,
        Phone = contact.Phone,
        Organization = contact.Organization,
        AddressMailing = new GoDaddyAddress
        {
            Address1 = contact.Address1,
            Address2 = contact.Address2,
            City = contact.City,
            State = contact.State,
            PostalCode = contact.PostalCode,
            Country = contact.Country
        }
    };

    /// <summary>
    /// A null result means the setting is absent, which SendAsync and IsConfiguredAsync treat as
    /// not configured.
    /// </summary>
    private Task<string?> ReadCredentialAsync(string key, CancellationToken cancellationToken) =>
        store.Domains.GetProviderSecretAsync(ProviderKey, key, cancellationToken);
}
