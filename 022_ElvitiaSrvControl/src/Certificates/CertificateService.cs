using System.Security.Cryptography.X509Certificates;
using Elvitia.Srv.Abstractions.Config;
using Elvitia.Srv.Abstractions.Sites;
using Elvitia.Srv.Certs;
using Elvitia.Srv.Data;
using Microsoft.Extensions.Logging;

namespace Elvitia.Srv.Control.Certificates;

/// <summary>
/// The control plane's certificates: the internal CA (root and issuing intermediate, kept in
/// <c>&lt;state&gt;/internal-ca.pfx</c>), leaf issuance into the certificate store, revocation, and
/// the CRLs the issued certificates point at.
/// </summary>
public sealed class CertificateService
{
    private readonly ISrvStore _store;
    private readonly ControlOptions _options;
    private readonly CertificateOptions _certificateOptions;
    private readonly ILogger<CertificateService> _logger;
    /// <summary>
    /// This serialises loading or creating the CA, so concurrent first callers never create two
    /// different authorities.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private InternalCertificateAuthority? _authority;

    public CertificateService(ISrvStore store, ControlOptions options, CertificateOptions certificateOptions,
        ILogger<CertificateService> logger)
    {
        _store = store;
        _options = options;
        _certificateOptions = certificateOptions;
        _logger = logger;
    }

    private string AuthorityPath => Path.Combine(_options.StateDirectory, "internal-ca.pfx");

    private async Task<InternalCertificateAuthority> AuthorityAsync(CancellationToken cancellationToken)
    {
        // This is a fast path without the gate. The check is repeated inside it in case another
        // caller finished in between.
        if (_authority is not null) return _authority;
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_authority is not null) return _authority;
            var crl = _certificateOptions.ResolveCrlEndpoint();
            // An existing PFX is always reused. A new CA is created only when the file is absent.
            if (File.Exists(AuthorityPath))
            {
                _authority = InternalCertificateAuthority.Import(
                    await File.ReadAllBytesAsync(AuthorityPath, cancellationToken).ConfigureAwait(false),
                    crlDistributionPoint: crl);
            }
            else
            {
                _authority = InternalCertificateAuthority.Create(_certificateOptions.Organization, crlDistributionPoint: crl);
                Directory.CreateDirectory(_options.StateDirectory);
                var fileOptions = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
                // On Unix the file is created readable and writable by its owner only, because it
                // holds the CA's private key.
                if (!OperatingSystem.IsWindows())
                    fileOptions.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
                await using (var file = new FileStream(AuthorityPath, fileOptions))
                    await file.WriteAsync(_authority.Export(), cancellationToken).ConfigureAwait(false);
                // The mode is set again because UnixCreateMode applies only when the file is newly
                // created. A file that already existed would keep its old mode.
                if (!OperatingSystem.IsWindows())
                    File.SetUnixFileMode(AuthorityPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                _logger.LogInformation("Created the internal certificate authority in {Path}.", AuthorityPath);
            }
            return _authority;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>The root certificate, DER-encoded.</summary>
    public async Task<byte[]> GetRootCertificateAsync(CancellationToken cancellationToken) =>
        (await AuthorityAsync(cancellationToken).ConfigureAwait(false)).Root.RawData;

    /// <summary>Issues a server certificate for <paramref name="dnsNames"/> from the internal CA and stores it.</summary>
    public Task<CertificateDescriptor> IssueInternalAsync(IReadOnlyList<string> dnsNames, CancellationToken cancellationToken) =>
        IssueAsync(Guid.NewGuid().ToString("n"), dnsNames, cancellationToken);

    /// <summary>Issues a fresh certificate for the same names, stored under the same id.</summary>
    public Task<CertificateDescriptor> RenewAsync(CertificateDescriptor current, CancellationToken cancellationToken) =>
        IssueAsync(current.Id, current.SubjectNames, cancellationToken);

    private async Task<CertificateDescriptor> IssueAsync(string id, IReadOnlyList<string> dnsNames, CancellationToken cancellationToken)
    {
        var authority = await AuthorityAsync(cancellationToken).ConfigureAwait(false);
        var issued = authority.IssueServerCertificate(dnsNames);
        // The PFX carries the leaf followed by its chain, so the stored material includes the
        // issuing certificates.
        var bundle = new X509Certificate2Collection { issued.Certificate };
        foreach (var link in issued.Chain) bundle.Add(link);
        var pkcs12 = bundle.Export(X509ContentType.Pfx)!;
        var descriptor = new CertificateDescriptor
        {
            Id = id,
            SubjectNames = [.. dnsNames],
            NotBeforeUtc = issued.Certificate.NotBefore.ToUniversalTime(),
            NotAfterUtc = issued.Certificate.NotAfter.ToUniversalTime(),
            Source = TlsMode.Internal,
            Thumbprint = issued.Certificate.Thumbprint,
        };
        // RenewAsync passes the existing id here. IssueInternalAsync passes a fresh 32-hex-digit
        // id.
        return await _store.Certificates.SaveAsync(descriptor, pkcs12, null, cancellationToken).ConfigureAwait(false);
    }

    public async Task<RevocationOutcome> RevokeAsync(string id, RevocationReason reason, CancellationToken cancellationToken)
    {
        var descriptor = await _store.Certificates.GetAsync(id, cancellationToken).ConfigureAwait(false);
        if (descriptor is null) return RevocationOutcome.NotFound;
        // Only internal-CA certificates can be revoked, since only this CA's CRL lists them.
        if (descriptor.Source != TlsMode.Internal) return RevocationOutcome.NotOurs;
        if (descriptor.RevokedUtc is not null) return RevocationOutcome.AlreadyRevoked;
        var material = await _store.Certificates.GetMaterialAsync(id, cancellationToken).ConfigureAwait(false);
        // A descriptor with no stored material is also reported as NotFound.
        if (material is null) return RevocationOutcome.NotFound;

        // The serial is read from the stored certificate as a hex string. GetRevocationListAsync
        // turns it back into bytes with FromHexString.
        using var leaf = X509CertificateLoader.LoadPkcs12(material.Value.Pkcs12, material.Value.Password);
        var revoked = await _store.Certificates.RevokeAsync(new CertificateRevocationRecord
        {
            SerialNumber = leaf.SerialNumber,
            CertificateId = id,
            RevokedUtc = DateTimeOffset.UtcNow,
            ExpiresUtc = descriptor.NotAfterUtc,
            Reason = reason,
        }, cancellationToken).ConfigureAwait(false);
        // A false result from the store is reported as AlreadyRevoked.
        return revoked ? RevocationOutcome.Revoked : RevocationOutcome.AlreadyRevoked;
    }

    /// <summary>The issuing CA's CRL over every unexpired revocation.</summary>
    public async Task<byte[]> GetRevocationListAsync(CancellationToken cancellationToken)
    {
        var authority = await AuthorityAsync(cancellationToken).ConfigureAwait(false);
        var now = DateTimeOffset.UtcNow;
        var records = await _store.Certificates.ListRevocationsAsync(now, cancellationToken).ConfigureAwait(false);
        // Only revocations returned for "now" are listed. Each record carries the leaf's NotAfter
        // as ExpiresUtc.
        var entries = records
            .Select(r => new RevokedCertificate(Convert.FromHexString(r.SerialNumber), r.RevokedUtc, ToX509(r.Reason)))
            .ToList();
        return authority.CreateRevocationList(entries, now.ToUnixTimeSeconds());
    }

    /// <summary>The root's CRL. The root signs only the one intermediate, which is never revoked here.</summary>
    public async Task<byte[]> GetRootRevocationListAsync(CancellationToken cancellationToken)
    {
        var authority = await AuthorityAsync(cancellationToken).ConfigureAwait(false);
        // The list of revoked entries is always empty.
        return authority.CreateRootRevocationList([], DateTimeOffset.UtcNow.ToUnixTimeSeconds());
    }

    /// <summary>
    /// Reasons without a mapping here produce a CRL entry with no reason code.
    /// </summary>
    private static X509RevocationReason? ToX509(RevocationReason reason) => reason switch
    {
        RevocationReason.KeyCompromise => X509RevocationReason.KeyCompromise,
        RevocationReason.Superseded => X509RevocationReason.Superseded,
        RevocationReason.CessationOfOperation => X509RevocationReason.CessationOfOperation,
        RevocationReason.PrivilegeWithdrawn => X509RevocationReason.PrivilegeWithdrawn,
        _ => null,
    };
}
