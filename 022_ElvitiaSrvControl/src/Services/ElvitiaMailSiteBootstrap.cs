/*
 * Gives a newly applied mail site a DKIM key on its first release, then replays its domain
 * bindings. When the workload names neither a secrets path nor a secrets package, a fresh RSA key
 * is staged as dkim.pem in a temporary folder, packed into a zip under the bundle directory and
 * recorded against the site through the deployer. The public TXT form is also written to the state
 * directory, where ElvitiaMailDnsBootstrap reads it as a fallback. DkimKey supplies both the
 * private PEM and that TXT value.
 */
using Elvitia.Srv.Abstractions.Sites;
using Elvitia.Srv.Bundles;
using Elvitia.Srv.Data;
using Microsoft.Extensions.Logging;

namespace Elvitia.Srv.Control.Services;

/// <summary>
/// First-release helper for <see cref="ElvitiaMailWorkload"/> sites.
/// </summary>
public sealed class ElvitiaMailSiteBootstrap : ISiteCreateDefaults
{
    private readonly ISrvStore _store;
    private readonly ControlOptions _options;
    private readonly BundleDeployer _deployer;
    private readonly MailSiteDomainBinder _domains;
    private readonly ILogger<ElvitiaMailSiteBootstrap> _logger;

    /// <summary>Creates the helper.</summary>
    public ElvitiaMailSiteBootstrap(ISrvStore store, ControlOptions options, BundleDeployer deployer, MailSiteDomainBinder domains, ILogger<ElvitiaMailSiteBootstrap> logger)
    {
        _store = store;
        _options = options;
        _deployer = deployer;
        _domains = domains;
        _logger = logger;
    }

    /// <summary>
    /// Creates-and-activates the DKIM bundle on first apply when missing, then replays host/DKIM pointers.
    /// </summary>
    public async Task<Site> EnsureDefaultsAsync(Site site, string? uploadedBy, CancellationToken cancellationToken = default, string? alnoVioBootstrapToken = null)
    {
        ArgumentNullException.ThrowIfNull(site);
        if (site.Workload is not ElvitiaMailWorkload mail)
        {
            return site;
        }

        // Either field counts as an existing key source, so a site with only a dev SecretsPath
        // never gets a generated bundle.
        var needsSecrets = string.IsNullOrWhiteSpace(mail.SecretsPath) && string.IsNullOrWhiteSpace(mail.SecretsPackageId);
        if (needsSecrets)
        {
            site = await CreateAndActivateDkimSecretsAsync(site, uploadedBy, cancellationToken).ConfigureAwait(false);
        }

        // Runs whether or not a key was just made, and on the reloaded site when one was.
        return await _domains.ReplayOntoAsync(site, cancellationToken).ConfigureAwait(false);
    }

    private async Task<Site> CreateAndActivateDkimSecretsAsync(Site site, string? uploadedBy, CancellationToken cancellationToken)
    {
        // The "n" format gives 32 hex digits with no hyphens; the same value names the staging
        // folder, the archive file and the recorded package, which keeps the three linked.
        var packageId = Guid.NewGuid().ToString("n");
        var stagingDir = Path.Combine(Path.GetTempPath(), "srv-mail-secrets-" + packageId);
        var archivePath = Path.Combine(_options.ResolveBundleDirectory(), packageId + ".zip");

        try
        {
            Directory.CreateDirectory(stagingDir);
            Directory.CreateDirectory(_options.ResolveBundleDirectory());
            var pem = DkimKey.GeneratePem();
            await File.WriteAllTextAsync(Path.Combine(stagingDir, "dkim.pem"), pem, cancellationToken).ConfigureAwait(false);
            // Writing the public TXT is best effort: a failure is only logged at debug level and
            // the bundle is still packed, leaving ElvitiaMailDnsBootstrap to derive the TXT from
            // dkim.pem instead.
            try
            {
                var pub = DkimKey.PublicTxt(pem);
                var publicTxt = Path.Combine(_options.StateDirectory, $"daisimail-{site.Slug}-dkim.txt");
                await File.WriteAllTextAsync(publicTxt, pub + Environment.NewLine, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Could not write public DKIM TXT for {Slug}.", site.Slug);
            }

            var packed = await BundleArchive.PackAsync(stagingDir, archivePath, cancellationToken).ConfigureAwait(false);
            await _deployer.RecordAsync(site, packageId, packed.Path, packed.Hash, packed.SizeBytes, true, notes: "secrets", uploadedBy: uploadedBy, cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("Created DKIM secrets package {PackageId} for site {Slug}.", packageId, site.Slug);
            // Re-reads the site so the caller sees what RecordAsync stored; if the row cannot be
            // found, the site passed in is returned unchanged.
            return await _store.Sites.GetAsync(site.Id, cancellationToken).ConfigureAwait(false) ?? site;
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot replace the result, or the exception,
            // coming out of the try block.
            try
            {
                if (Directory.Exists(stagingDir))
                {
                    Directory.Delete(stagingDir, recursive: true);
                }
            }
            catch
            {
            }
        }
    }
}

/// <summary>
/// Generates a per-site 2048-bit RSA keypair for DKIM and exports the public key as a single-string TXT value
/// (<c>v=DKIM1; k=rsa; p=base64</c>) suitable for a DKIM TXT record.
/// </summary>
internal static class DkimKey
{
    /// <summary>PKCS#8 PEM of a fresh 2048-bit RSA key.</summary>
    public static string GeneratePem()
    {
        using var rsa = System.Security.Cryptography.RSA.Create(2048);
        return rsa.ExportPkcs8PrivateKeyPem();
    }

    /// <summary>Converts a PKCS#8 PEM to <c>v=DKIM1; k=rsa; p=base64(SubjectPublicKeyInfo)</c>.</summary>
    public static string PublicTxt(string pem)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pem);
        using var rsa = System.Security.Cryptography.RSA.Create();
        // ImportFromPem reads the PKCS#8 "PRIVATE KEY" block that GeneratePem writes, and the
        // exported SubjectPublicKeyInfo holds only the public half.
        rsa.ImportFromPem(pem);
        var spki = Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo());
        return $"v=DKIM1; k=rsa; p={spki}";
    }
}
