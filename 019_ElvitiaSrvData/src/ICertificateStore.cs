using Elvitia.Srv.Abstractions.Config;

namespace Elvitia.Srv.Data;

/// <summary>
/// Stores TLS certificates. Descriptors are listable; PKCS#12 material is protected at rest
/// (AES-GCM) in a separate table and only surfaces through <see cref="GetMaterialAsync"/>.
/// </summary>
public interface ICertificateStore
{
    /// <summary>
    /// Descriptors only; PKCS#12 material never surfaces here, only through GetMaterialAsync.
    /// </summary>
    Task<IReadOnlyList<CertificateDescriptor>> ListAsync(CancellationToken cancellationToken = default);
    Task<CertificateDescriptor?> GetAsync(string id, CancellationToken cancellationToken = default);

    /// <summary>The best certificate for a host: exact name match, else the most specific wildcard.</summary>
    Task<CertificateDescriptor?> FindForHostAsync(string host, CancellationToken cancellationToken = default);

    /// <summary>Stores (or replaces) a certificate's PKCS#12 bytes and descriptor.</summary>
    Task<CertificateDescriptor> SaveAsync(CertificateDescriptor descriptor, byte[] pkcs12, string? password, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gives back the bytes and password stored by SaveAsync for this id, or null when nothing is
    /// stored.
    /// </summary>
    Task<(byte[] Pkcs12, string? Password)?> GetMaterialAsync(string id, CancellationToken cancellationToken = default);
    Task<bool> DeleteAsync(string id, CancellationToken cancellationToken = default);

    /// <summary>Certificates whose NotAfter falls before the cutoff.</summary>
    Task<IReadOnlyList<CertificateDescriptor>> ListExpiringAsync(DateTimeOffset beforeUtc, CancellationToken cancellationToken = default);

    /// <summary>Records a revocation; the matching certificate's audit and state move to Revoked.</summary>
    Task<bool> RevokeAsync(CertificateRevocationRecord revocation, CancellationToken cancellationToken = default);

    /// <summary>Verification-relevant revocation records (reason Superseded is lifecycle noise).</summary>
    Task<IReadOnlyList<CertificateRevocationRecord>> ListRevocationsAsync(DateTimeOffset asOfUtc, CancellationToken cancellationToken = default);

    // ACME lifecycle state: account key PEM, orders, challenge tokens.
    Task<string?> GetAcmeStateAsync(string key, CancellationToken cancellationToken = default);
    /// <summary>
    /// Values are opaque strings per key; the same key is read back by GetAcmeStateAsync.
    /// </summary>
    Task SetAcmeStateAsync(string key, string value, CancellationToken cancellationToken = default);
}
