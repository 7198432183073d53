using Elvitia.Srv.Abstractions.Sites;

namespace Elvitia.Srv.Abstractions.Config;

/// <summary>
/// Metadata for a certificate known to the control plane.
/// <para>
/// Can be a manually uploaded static certificate (PFX) or a
/// Let's Encrypt cert (future slice). The private + public key
/// material itself isn't part of this contract — it lives in
/// the certificate store below.
/// </para>
/// </summary>
public sealed record CertificateDescriptor
{
    /// <summary>Stable identifier; defaults to a server-assigned id on creation.</summary>
    public required string Id { get; init; }

    /// <summary>
    /// Subject Alternative Names the cert claims. For a static cert,
    /// declared by the operator at upload (or extracted from the PFX
    /// in a future slice). For Let's Encrypt, declared when the cert
    /// is requested.
    /// </summary>
    public required IReadOnlyList<string> SubjectNames { get; init; }

    /// <summary>UTC validity start.</summary>
    public required DateTimeOffset NotBeforeUtc { get; init; }

    /// <summary>UTC validity end.</summary>
    public required DateTimeOffset NotAfterUtc { get; init; }

    /// <summary>How the cert is sourced / renewed.</summary>
    public required TlsMode Source { get; init; }

    /// <summary>SHA-256 fingerprint of the cert's public key. Used as the SNI lookup index.</summary>
    public required string Thumbprint { get; init; }

    /// <summary>
    /// PKCS#12 (PFX) bytes for a static cert, base64-encoded for JSON
    /// serialisation. Not set for ACME-issued certs whose key material
    /// is stored separately by the future Let's Encrypt manager.
    /// </summary>
    /// <remarks>
    /// This is stored inline in the control-plane document. A
    /// future change moves cert bytes to a dedicated certificate store
    /// so the document stays small.
    /// </remarks>
    public string Pkcs12Base64 { get; init; }

    /// <summary>
    /// Soft-delete marker. Null when the cert is active; set to a
    /// UTC timestamp when the operator revokes it. Used by the
    /// TLS handshake to refuse certs that shouldn't be served.
    /// </summary>
    public DateTimeOffset? RevokedUtc { get; init; }
}
