namespace Elvitia.Srv.Abstractions.Config;

/// <summary>
/// One entry in the certificate revocation list. Closes the gap left
/// after <see cref="CertificateDescriptor.RevokedUtc"/>, where a cert's
/// own record goes away but its serial number is still out in the
/// wild — anyone holding a matching cert can keep impersonating. The
/// CRL is the separate identity proof: it says "this serial number
/// is no longer valid" and the public TLS bootstrap refuses any cert
/// whose serial appears here, even if a descriptor with that thumbprint
/// resurfaces (which would be a malformed / replayed backup).
/// </summary>
public sealed record CertificateRevocationRecord
{
    /// <summary>Serial number as a hex string, no leading zero padding inferred.</summary>
    public required string SerialNumber { get; init; }

    /// <summary>Cert descriptor id this revocation corresponds to. Not set when the cert was already removed before the CRL entry was created.</summary>
    public string CertificateId { get; init; }

    /// <summary>Wall-clock UTC time the cert was revoked.</summary>
    public required DateTimeOffset RevokedUtc { get; init; }

    /// <summary>
    /// UTC time after which this CRL entry can be safely removed — set
    /// to the cert's <see cref="CertificateDescriptor.NotAfterUtc"/>
    /// so an expired cert can't be resurrected by removing its record
    /// and re-importing the same PFX.
    /// </summary>
    public required DateTimeOffset ExpiresUtc { get; init; }

    /// <summary>Operator-supplied reason or "Removed" when revoked as a side-effect of cert deletion.</summary>
    public RevocationReason Reason { get; init; } = RevocationReason.Unspecified;
}

// RevocationReason: built copy in RevocationReason.cs.
