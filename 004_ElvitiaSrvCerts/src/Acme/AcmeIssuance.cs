using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace Elvitia.Srv.Certs.Acme;

/// <summary>
/// A finished issuance: the leaf, the chain above it, and the same material packaged for
/// the relay that will serve it.
/// </summary>
/// <param name="Certificate">
/// The leaf carrying its private key — Kestrel cannot serve a certificate without one.
/// </param>
/// <param name="Chain">The intermediates above it, as the order supplied them.</param>
/// <param name="Pkcs12">The leaf and its chain as an exportable bundle.</param>
public sealed record AcmeIssuance(
    X509Certificate2 Certificate,
    IReadOnlyList<X509Certificate2> Chain,
    byte[] Pkcs12);
