/*
 * Builds and holds a two-tier ECDSA P-256 authority, either freshly generated by Create or
 * reloaded by Import from the PKCS#12 that Export writes, and uses it to sign leaf certificates
 * and revocation lists. The two public issuing methods check their input and then share one
 * private Issue routine, which makes a new key per leaf and signs it with the intermediate. The
 * two revocation-list methods differ only in which certificate signs, and both pass to one shared
 * builder. Every timestamp comes from the injected clock, and every validity window starts five
 * minutes before now, so a peer whose clock runs slightly behind still accepts it.
 */
using System.Formats.Asn1;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Elvitia.Srv.Certs;

/// <summary>
/// The link's own X.509 authority: a self-signed root, a single-tier intermediate
/// beneath it, and the issuing operations the relays call out to — server certificates,
/// node identities, and the revocation lists it signs.
/// </summary>
public sealed class InternalCertificateAuthority
{
    /// <summary>The root's lifetime.</summary>
    public static readonly TimeSpan RootLifetime = TimeSpan.FromDays(3650);

    /// <summary>The intermediate's lifetime.</summary>
    public static readonly TimeSpan IntermediateLifetime = TimeSpan.FromDays(365 * 5);

    /// <summary>The default lifetime of an issued leaf.</summary>
    public static readonly TimeSpan LeafLifetime = TimeSpan.FromDays(90);

    /// <summary>The lifetime of a published revocation list.</summary>
    public static readonly TimeSpan RevocationListLifetime = TimeSpan.FromDays(7);

    /// <summary>
    /// The root may arrive without its private key, since the constructor checks only the
    /// intermediate's key; only CreateRootRevocationList needs the root's key.
    /// </summary>
    private readonly X509Certificate2 _root;
    private readonly X509Certificate2 _intermediate;
    private readonly TimeProvider _clock;

    public InternalCertificateAuthority(
        X509Certificate2 root,
        X509Certificate2 intermediate,
        TimeProvider? clock = null,
        Uri? crlDistributionPoint = null)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(intermediate);
        // The intermediate signs every leaf and the default revocation list, so an authority
        // without its key could do nothing useful.
        if (!intermediate.HasPrivateKey)
        {
            throw new ArgumentException(
                "The intermediate must have its private key; it is what signs leaves.",
                nameof(intermediate));
        }
        _root = root;
        _intermediate = intermediate;
        _clock = clock ?? TimeProvider.System;
        // Kept as given; when null, Issue leaves the distribution-point extension out of every
        // leaf.
        CrlDistributionPoint = crlDistributionPoint;
    }

    /// <summary>The endpoint issued certificates advertise. Do not change it once certificates are out.</summary>
    public Uri? CrlDistributionPoint { get; }

    /// <summary>The root. Public; it is what relays trust.</summary>
    public X509Certificate2 Root => _root;

    /// <summary>The intermediate. Public; it rides along with every issued certificate.</summary>
    public X509Certificate2 Intermediate => _intermediate;

    /// <summary>Creates a root and an intermediate. Takes a moment — two key pairs.</summary>
    public static InternalCertificateAuthority Create(
        string organization = "ElvitiaSrv",
        TimeProvider? clock = null,
        Uri? crlDistributionPoint = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(organization);
        // clock0 only supplies timestamps here; the nullable clock itself is passed on, so the
        // constructor applies the same default.
        var clock0 = clock ?? TimeProvider.System;
        var now = clock0.GetUtcNow();

        using var rootKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var rootRequest = new CertificateRequest(
            $"CN={organization} Root CA, O={organization}", rootKey, HashAlgorithmName.SHA256);
        // A path length of 1 lets exactly one CA tier, the intermediate, sit beneath the root.
        rootRequest.CertificateExtensions.Add(
            new X509BasicConstraintsExtension(certificateAuthority: true, hasPathLengthConstraint: true, pathLengthConstraint: 1, critical: true));
        rootRequest.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, critical: true));
        rootRequest.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(rootRequest.PublicKey, critical: false));
        // CreateSelfSigned returns the root with its key attached, which is what later lets it
        // sign a root revocation list. With now at 12:00, notBefore is 11:55 and notAfter is 3650
        // days on.
        var root = rootRequest.CreateSelfSigned(now.AddMinutes(-5), now.Add(RootLifetime));

        using var intermediateKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest(
            $"CN={organization} Issuing CA, O={organization}", intermediateKey, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(
            new X509BasicConstraintsExtension(certificateAuthority: true, hasPathLengthConstraint: true, pathLengthConstraint: 0, critical: true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, critical: true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, critical: false));
        // The authority key identifier copies the root's subject key identifier, so chain builders
        // can match the intermediate to its root.
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(root, includeKeyIdentifier: true, includeIssuerAndSerial: false));
        var signed = request.Create(root, now.AddMinutes(-5), now.Add(IntermediateLifetime), SerialNumber());
        // request.Create yields a certificate without a private key; CopyWithPrivateKey attaches
        // it, which the constructor's HasPrivateKey check demands.
        var intermediate = signed.CopyWithPrivateKey(intermediateKey);

        return new InternalCertificateAuthority(root, intermediate, clock, crlDistributionPoint);
    }

    /// <summary>
    /// Issues a server certificate for the given names (subject alternative names).
    /// </summary>
    public IssuedCertificate IssueServerCertificate(IReadOnlyList<string> dnsNames, TimeSpan? lifetime = null)
    {
        ArgumentNullException.ThrowIfNull(dnsNames);
        // An empty list is refused here because Issue takes the subject CN from dnsNames[0].
        if (dnsNames.Count == 0)
        {
            throw new ArgumentException("A server certificate needs at least one DNS name.", nameof(dnsNames));
        }
        return Issue(dnsNames, lifetime, clientAuth: false);
    }

    /// <summary>
    /// Issues a node identity certificate: one DNS name plus the client-auth EKU, so
    /// that it works both to accept a connection and to make one.
    /// </summary>
    public IssuedCertificate IssueNodeIdentity(string nodeName, TimeSpan? lifetime = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(nodeName);
        return Issue(new[] { nodeName }, lifetime, clientAuth: true);
    }

    private IssuedCertificate Issue(IReadOnlyList<string> dnsNames, TimeSpan? lifetime, bool clientAuth)
    {
        var now = _clock.GetUtcNow();

        // Each leaf gets a fresh key pair that is never reused, and the caller receives it only
        // through the returned certificate.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Only the first name goes into the CN; every name, the first included, is also written to
        // the subject alternative names below.
        var request = new CertificateRequest($"CN={dnsNames[0]}", key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(
            new X509BasicConstraintsExtension(certificateAuthority: false, hasPathLengthConstraint: false, pathLengthConstraint: 0, critical: true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, critical: true));
        var usages = new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") };
        // Only node identities get this second usage, the client-auth EKU, so they can open
        // connections as well as accept them.
        if (clientAuth)
        {
            usages.Add(new Oid("1.3.6.1.5.5.7.3.2"));
        }
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(usages, critical: false));
        var names = new SubjectAlternativeNameBuilder();
        foreach (var name in dnsNames)
        {
            names.AddDnsName(name);
        }
        request.CertificateExtensions.Add(names.Build(critical: false));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, critical: false));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(_intermediate, includeKeyIdentifier: true, includeIssuerAndSerial: false));
        // The same URI goes on every leaf issued, which is why the property's comment warns
        // against changing it.
        if (CrlDistributionPoint is not null)
        {
            request.CertificateExtensions.Add(
                CertificateRevocationListBuilder.BuildCrlDistributionPointExtension(new[] { CrlDistributionPoint.AbsoluteUri }, critical: false));
        }

        // Example: with lifetime null, notAfter is now plus 90 days; if the intermediate expires
        // in 30 days, the check below clamps notAfter to that date, so no leaf outlives its
        // issuer.
        var notAfter = now.Add(lifetime ?? LeafLifetime);
        if (notAfter > _intermediate.NotAfter)
        {
            notAfter = _intermediate.NotAfter;
        }
        var signed = request.Create(_intermediate, now.AddMinutes(-5), notAfter, SerialNumber());
        // The chain is ordered nearest-first, intermediate then root, after the leaf.
        return new IssuedCertificate(signed.CopyWithPrivateKey(key), [_intermediate, _root]);
    }

    /// <summary>
    /// Builds a revocation list signed by the intermediate.
    /// </summary>
    public byte[] CreateRevocationList(
        IReadOnlyList<RevokedCertificate> revoked,
        long number,
        TimeSpan? lifetime = null)
    {
        return BuildRevocationList(_intermediate, revoked, number, lifetime);
    }

    /// <summary>
    /// Builds a revocation list signed by the root. Requires the root to carry its
    /// private key.
    /// </summary>
    public byte[] CreateRootRevocationList(
        IReadOnlyList<RevokedCertificate> revoked,
        long number,
        TimeSpan? lifetime = null)
    {
        // A root made by Create carries its key; one restored by Import carries it only if the
        // file did.
        if (!_root.HasPrivateKey)
        {
            throw new InvalidOperationException(
                "The root's private key is not available, so it cannot sign a revocation list.");
        }
        return BuildRevocationList(_root, revoked, number, lifetime);
    }

    private byte[] BuildRevocationList(
        X509Certificate2 issuer,
        IReadOnlyList<RevokedCertificate> revoked,
        long number,
        TimeSpan? lifetime)
    {
        ArgumentNullException.ThrowIfNull(revoked);
        // Zero is accepted and negatives throw; the caller owns the sequence of numbers and passes
        // each one in.
        ArgumentOutOfRangeException.ThrowIfNegative(number);
        var builder = new CertificateRevocationListBuilder();
        // An empty list still yields a valid signed list with no entries.
        foreach (var entry in revoked)
        {
            builder.AddEntry(entry.SerialBytes, entry.RevokedUtc, entry.Reason);
        }
        var now = _clock.GetUtcNow();
        // Example: with the default 7-day lifetime and an issuer expiring in 3 days, nextUpdate is
        // clamped to the issuer's NotAfter.
        var next = now.Add(lifetime ?? RevocationListLifetime);
        if (next > issuer.NotAfter)
        {
            next = issuer.NotAfter;
        }
        // No RSA padding is given because keys made by Create are ECDSA; thisUpdate is backdated
        // five minutes like the certificate windows.
        return builder.Build(
            issuer,
            crlNumber: number,
            nextUpdate: next,
            hashAlgorithm: HashAlgorithmName.SHA256,
            rsaSignaturePadding: null,
            thisUpdate: now.AddMinutes(-5));
    }

    /// <summary>
    /// Exports the whole authority — root and intermediate, each with the private key
    /// it carries. This is the file that must be kept safe.
    /// </summary>
    public byte[] Export(string? password = null)
    {
        var collection = new X509Certificate2Collection();
        // Order is not relied on when reading back: Import tells the two apart by whether each one
        // is self-signed.
        collection.Add(_intermediate);
        collection.Add(_root);
        // A null result from Export is turned into an exception, so callers never receive null
        // bytes.
        return collection.Export(X509ContentType.Pfx, password)
            ?? throw new CryptographicException("Exporting the authority produced no data.");
    }

    /// <summary>Restores an authority from a PKCS#12 file produced by <see cref="Export"/>.</summary>
    public static InternalCertificateAuthority Import(
        byte[] pkcs12, string? password = null, TimeProvider? clock = null, Uri? crlDistributionPoint = null)
    {
        ArgumentNullException.ThrowIfNull(pkcs12);
        // EphemeralKeySet keeps the keys in memory rather than in a persisted key store, and
        // Exportable lets Export be called again on the restored authority.
        var collection = X509CertificateLoader.LoadPkcs12Collection(
            pkcs12, password, System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.EphemeralKeySet | System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.Exportable);
        X509Certificate2? root = null, intermediate = null;
        foreach (var cert in collection)
        {
            // Identical raw subject and issuer names mark the self-signed root; every other
            // certificate is taken as the intermediate.
            if (cert.SubjectName.RawData.AsSpan().SequenceEqual(cert.IssuerName.RawData))
            {
                root = cert;
            }
            else
            {
                intermediate = cert;
            }
        }
        if (root is null || intermediate is null)
        {
            throw new CryptographicException("The stored authority does not contain both a root and an intermediate.");
        }
        // The constructor then checks that the intermediate came back with its private key.
        return new InternalCertificateAuthority(root, intermediate, clock, crlDistributionPoint);
    }

    private static byte[] SerialNumber()
    {
        // Eight bytes from the cryptographic generator, so serials carry no sequence and their
        // uniqueness rests on randomness alone.
        var serial = RandomNumberGenerator.GetBytes(8);
        return serial;
    }
}
