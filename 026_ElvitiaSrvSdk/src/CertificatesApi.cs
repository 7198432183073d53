/*
 * Wraps a SrvClient to list, issue and revoke instance certificates under the certificates
 * endpoint. Issuing and revoking each build a small request body, holding either the DNS names or
 * the revocation reason (which defaults to Unspecified), and post it through the client's
 * SendAsync. One SrvJsonContext type info writes the body and another reads the descriptor or
 * revocation response, and the certificate id is escaped into the revoke path.
 */
using System.Net.Http;

using Elvitia.Srv.Abstractions.Admin;
using Elvitia.Srv.Abstractions.Api;
using Elvitia.Srv.Abstractions.Config;
using Elvitia.Srv.Abstractions.Json;
using Elvitia.Srv.Bundles;
using Elvitia.Srv;

namespace Elvitia.Srv.Sdk;

/// <summary>Accessor for <c>/api/v1/certificates</c>.</summary>
public readonly struct CertificatesApi
{
    /// <summary>
    /// The only state. A default struct leaves it null, so calls on that instance would throw.
    /// </summary>
    private readonly SrvClient _client;

    /// <summary>
    /// Stores the client as given, without a null check.
    /// </summary>
    public CertificatesApi(SrvClient client) => _client = client;

    /// <summary>Lists the instance's certificates.</summary>
    public Task<IReadOnlyList<CertificateDescriptor>> ListAsync(
        CancellationToken cancellationToken = default) =>
        _client.GetAsync<IReadOnlyList<CertificateDescriptor>>(
            "api/v1/certificates", SrvJsonContext.Default.IReadOnlyListCertificateDescriptor,
            cancellationToken);

    /// <summary>Issues a certificate for the given DNS names.</summary>
    public Task<CertificateDescriptor> IssueAsync(
        IReadOnlyList<string> dnsNames, CancellationToken cancellationToken = default) =>
        _client.SendAsync<IssueCertificateRequest, CertificateDescriptor>(
            HttpMethod.Post, "api/v1/certificates/issue",
            new IssueCertificateRequest { DnsNames = dnsNames },
            SrvJsonContext.Default.IssueCertificateRequest,
            SrvJsonContext.Default.CertificateDescriptor,
            cancellationToken);

    /// <summary>Revokes a certificate.</summary>
    public Task<RevokeCertificateResponse> RevokeAsync(
        string id, RevocationReason reason = RevocationReason.Unspecified,
        CancellationToken cancellationToken = default) =>
        _client.SendAsync<RevokeCertificateBody, RevokeCertificateResponse>(
            HttpMethod.Post, $"api/v1/certificates/{Uri.EscapeDataString(id)}/revoke",
            new RevokeCertificateBody { Reason = reason },
            SrvJsonContext.Default.RevokeCertificateBody,
            SrvJsonContext.Default.RevokeCertificateResponse,
            cancellationToken);
}
