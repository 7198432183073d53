/*
 * Obtains Cloudflare Origin CA certificates and can switch a zone to Full (strict) SSL, using an
 * API token read from the store on every call, so the instance holds no token state. IssueAsync
 * builds an ECDSA P-256 key and CSR locally, posts the CSR, and pairs the returned PEM with that
 * key. TrySetStrictAsync looks up the zone id by name and then patches its ssl setting, logging
 * rather than throwing on provider, HTTP or cancellation errors. Each API call goes through
 * SendBearerAsync, which adds the bearer header, and then ReadEnvelopeAsync, which turns
 * unreadable bodies and unsuccessful envelopes into DnsProviderException.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Elvitia.Srv.Data;
using Microsoft.Extensions.Logging;

namespace Elvitia.Srv.Domains.Cloudflare;

/// <summary>
/// Origin CA is Cloudflare's own certificate authority: its certificates are
/// trusted by Cloudflare's edge and by nothing else.
/// </summary>
public sealed class CloudflareOriginCa
{
    /// <summary>15 years.</summary>
    public const int ValidityDays = 5475;

    private readonly HttpClient _http;
    private readonly ISrvStore _store;
    private readonly ILogger<CloudflareOriginCa> _logger;

    public CloudflareOriginCa(HttpClient http, ISrvStore store, ILogger<CloudflareOriginCa> logger)
    {
        _http = http;
        _store = store;
        _logger = logger;
    }

    /// <summary>
    /// Only a null token counts as unconfigured here; a whitespace-only token still returns true,
    /// though TrySetStrictAsync treats it as absent.
    /// </summary>
    public async Task<bool> IsConfiguredAsync(CancellationToken cancellationToken = default) =>
        await ReadTokenAsync(cancellationToken).ConfigureAwait(false) is not null;

    /// <summary>
    /// Issues a certificate for the hostnames and returns it with its private
    /// key attached.
    ///
    /// The key is generated here and never leaves this server. Cloudflare sees
    /// only the CSR, which contains the public half.
    /// </summary>
    public async Task<X509Certificate2> IssueAsync(IReadOnlyList<string> dnsNames, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(dnsNames);
        // An empty list is rejected because the first name becomes the subject CN below.
        if (dnsNames.Count == 0)
        {
            throw new ArgumentException("An Origin CA certificate needs at least one hostname.", nameof(dnsNames));
        }

        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        string csrPem;
        var request = new CertificateRequest($"CN={dnsNames[0]}", key, HashAlgorithmName.SHA256);
        var sans = new SubjectAlternativeNameBuilder();
        foreach (var name in dnsNames)
            sans.AddDnsName(name);
        request.CertificateExtensions.Add(sans.Build(critical: false));
        // The DER signing request is wrapped as PEM under the CERTIFICATE REQUEST label, which is
        // the form sent in the Csr field.
        csrPem = new string(PemEncoding.Write("CERTIFICATE REQUEST".AsSpan(), request.CreateSigningRequest()));

        // The token is read only after the key and CSR exist, so a missing token fails after that
        // local work, with a message naming the permission to grant.
        var token = await ReadTokenAsync(cancellationToken).ConfigureAwait(false)
                    ?? throw new DnsProviderException("cloudflare", "No Cloudflare API token is configured. Add one on Domains with Zone → SSL and Certificates → Edit.");

        // origin-ecc matches the ECDSA key generated above, and the validity is the 5475-day
        // constant.
        var body = new CloudflareOriginCaRequest
        {
            Csr = csrPem,
            Hostnames = dnsNames,
            RequestType = "origin-ecc",
            RequestedValidityDays = ValidityDays,
        };

        var envelope = await SendBearerAsync(HttpMethod.Post, "certificates",
                JsonContent.Create(body, CloudflareJsonContext.Default.CloudflareOriginCaRequest),
                token, CloudflareJsonContext.Default.CloudflareEnvelopeCloudflareOriginCaCertificate,
                cancellationToken).ConfigureAwait(false);
        // A successful envelope can still lack a result or certificate body, and that is treated
        // as a failure too.
        var pem = envelope.Result?.Certificate
                  ?? throw new DnsProviderException("cloudflare", "Cloudflare issued an Origin CA certificate with no body.");

        // The PEM holds only the public certificate; CopyWithPrivateKey attaches the local key and
        // throws if its public half does not match the certificate.
        using var public_ = X509Certificate2.CreateFromPem(pem.AsSpan());
        using var withKey = public_.CopyWithPrivateKey(key);
        // Exported and reloaded rather than returned as-is, so the result owns
        // its key instead of referring to the local one disposed here.
        var result = X509CertificateLoader.LoadPkcs12(
            withKey.Export(X509ContentType.Pfx),
            password: (string?)null,
            keyStorageFlags: X509KeyStorageFlags.Exportable);

        // The u format prints the expiry as a sortable universal date-time.
        _logger.LogInformation("Cloudflare Origin CA issued a certificate for {Names}, valid until {Expiry:u}.",
            string.Join(", ", dnsNames), result.NotAfter);

        return result;
    }

    /// <summary>
    /// Best effort, and allowed to fail: sets the zone's SSL mode to
    /// Full (strict).
    /// </summary>
    public async Task TrySetStrictAsync(string zone, CancellationToken cancellationToken)
    {
        try
        {
            var token = await ReadTokenAsync(cancellationToken).ConfigureAwait(false);
            // A missing or blank token returns quietly, without a log entry.
            if (string.IsNullOrWhiteSpace(token))
            {
                return;
            }

            // The zone is trimmed and loses a trailing dot before escaping, so " example.com. " is
            // queried as example.com; only the first match is used.
            var found = await SendBearerAsync(HttpMethod.Get, "zones?name=" + Uri.EscapeDataString(zone.Trim().TrimEnd('.')),
                null, token, CloudflareJsonContext.Default.CloudflareEnvelopeIReadOnlyListCloudflareZone, cancellationToken).ConfigureAwait(false);
            var zoneId = found.Result?.FirstOrDefault()?.Id;
            if (string.IsNullOrWhiteSpace(zoneId))
            {
                return;
            }

            // Only the envelope's Success is checked; the returned setting is not inspected.
            await SendBearerAsync(HttpMethod.Patch, $"zones/{zoneId}/settings/ssl",
                JsonContent.Create(new CloudflareSslSettingWrite { Value = "strict" }, CloudflareJsonContext.Default.CloudflareSslSettingWrite),
                token, CloudflareJsonContext.Default.CloudflareEnvelopeCloudflareSslSettingWrite, cancellationToken).ConfigureAwait(false);

            _logger.LogInformation("Set Cloudflare SSL mode for {Zone} to full (strict).", zone);
        }
        catch (Exception ex) when (ex is DnsProviderException or HttpRequestException or TaskCanceledException)
        {
            // Only these three exception types are logged here; any other exception propagates to
            // the caller.
            _logger.LogWarning("Could not set Cloudflare SSL to strict for {Zone}: {Message}. Set Full (strict) in the dashboard.", zone, ex.Message);
        }
    }

    private Task<string?> ReadTokenAsync(CancellationToken cancellationToken) =>
        _store.Domains.GetProviderSecretAsync("cloudflare", "api-token", cancellationToken);

    private async Task<CloudflareEnvelope<T>> SendBearerAsync<T>(
        HttpMethod method, string path, HttpContent? content, string token,
        System.Text.Json.Serialization.Metadata.JsonTypeInfo<CloudflareEnvelope<T>> typeInfo,
        CancellationToken cancellationToken)
    {
        // The base URI ends in a slash, so a relative path such as "certificates" resolves to
        // .../client/v4/certificates instead of replacing v4, and a query string like zones?name=
        // carries through.
        using var request = new HttpRequestMessage(method, new Uri(new Uri("https://api.cloudflare.com/client/v4/"), path))
        {
            Content = content,
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return await ReadEnvelopeAsync(request, typeInfo, cancellationToken).ConfigureAwait(false);
    }

    private async Task<CloudflareEnvelope<T>> ReadEnvelopeAsync<T>(
        HttpRequestMessage request,
        System.Text.Json.Serialization.Metadata.JsonTypeInfo<CloudflareEnvelope<T>> typeInfo,
        CancellationToken cancellationToken)
    {
        // The status code is not checked; the body is parsed whatever the status.
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        CloudflareEnvelope<T>? envelope = null;
        try
        {
            // A JSON parse error is swallowed so it reaches the null check below, which reports
            // the status, for example "Cloudflare returned 502 Bad Gateway with an unreadable
            // body."
            envelope = await response.Content.ReadFromJsonAsync(typeInfo, cancellationToken).ConfigureAwait(false);
        }
        catch (System.Text.Json.JsonException)
        {
        }

        if (envelope is null)
        {
            throw new DnsProviderException("cloudflare",
                $"Cloudflare returned {(int)response.StatusCode} {response.ReasonPhrase} with an unreadable body.");
        }

        // Failure is reported in the envelope, not the status code.
        if (!envelope.Success)
        {
            // The envelope's own Describe text becomes the exception message.
            throw new DnsProviderException("cloudflare", envelope.Describe());
        }

        return envelope;
    }
}
