/*
 * Runs as a background service that keeps the mail site's secrets bundle in step with its host
 * certificate. After a 15-second start delay it loops: run one reconcile pass, then wait on the
 * certificate reconcile signal subscription, bounded by the certificate check interval. Each pass
 * stages the previous package's known entries, or failing that the files under SecretsPath, and
 * overwrites smtp.pfx with the certificate's PKCS#12 bytes when one exists. It then packs the
 * staging directory into the bundle directory. The archive is recorded and activated through the
 * deployer only when its hash differs from the workload's SecretsPackageHash.
 */
using Elvitia.Srv.Abstractions.Admin;
using Elvitia.Srv.Abstractions.Config;
using Elvitia.Srv.Abstractions.Sites;
using Elvitia.Srv.Bundles;
using Elvitia.Srv.Control.Certificates;
using Elvitia.Srv.Data;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Elvitia.Srv.Control.Services;

/// <summary>
/// Builds the mail-secrets package for the elvitiaMail site: keeps the existing secrets, contributes
/// <c>smtp.pfx</c> from the host certificate, and records and rolls out a new bundle when the
/// package hash changes.
/// </summary>
public sealed class MailSecretsReconciler : BackgroundService
{
    private readonly ISrvStore _store;
    private readonly ControlOptions _options;
    private readonly BundleDeployer _deployer;
    private readonly CertificateReconcileSignal _signal;
    private readonly CertificateOptions _certificateOptions;
    private readonly ILogger<MailSecretsReconciler> _logger;

    public MailSecretsReconciler(
        ISrvStore store,
        ControlOptions options,
        BundleDeployer deployer,
        CertificateReconcileSignal signal,
        CertificateOptions certificateOptions,
        ILogger<MailSecretsReconciler> logger)
    {
        _store = store;
        _options = options;
        _deployer = deployer;
        _signal = signal;
        _certificateOptions = certificateOptions;
        _logger = logger;
    }

    /// <inheritdoc />
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Subscribe once, before the first pass, so a reconcile signal raised between passes is not lost.
        using var wake = _signal.Subscribe();

        try
        {
            // A stop requested during this start delay ends the service before any pass has run.
            await Task.Delay(TimeSpan.FromSeconds(15), stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await ReconcileAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // Any failure other than cancellation is logged and the loop continues, so the
                // next attempt comes after the wait below.
                _logger.LogError(exception, "Mail secrets reconciliation failed; will retry.");
            }

            try
            {
                // The wait uses the subscription taken before the loop, bounded by CheckInterval;
                // cancellation here ends the service.
                await wake.WaitAsync(_certificateOptions.CheckInterval, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    /// <summary>Runs one reconciliation pass; returns whether a new secrets package was created.</summary>
    public async Task<bool> ReconcileAsync(CancellationToken cancellationToken = default)
    {
        var site = await FindMailSiteAsync(cancellationToken).ConfigureAwait(false);
        // Only the first site with a mail workload is handled; with none, the pass reports no
        // change.
        if (site?.Workload is not ElvitiaMailWorkload workload)
        {
            return false;
        }

        // Fresh GUIDs keep staging directories and archives from separate passes apart; archiveId
        // also becomes the recorded package id.
        var stagingDir = Path.Combine(Path.GetTempPath(), $"srv-mail-secrets-rec-{Guid.NewGuid():n}");
        var archiveId = Guid.NewGuid().ToString("n");
        // The archive is packed straight into the bundle directory, which is why an unchanged
        // result has to be deleted further down.
        var archivePath = Path.Combine(_options.ResolveBundleDirectory(), archiveId + ".zip");
        try
        {
            Directory.CreateDirectory(stagingDir);
            Directory.CreateDirectory(_options.ResolveBundleDirectory());

            // Carry over every secret already present so smtp.pfx/sso.pem survive the repackage.
            await CopyExistingSecretsAsync(workload, stagingDir, cancellationToken).ConfigureAwait(false);

            // Contribute smtp.pfx from the host certificate. A missing certificate is not fatal.
            var host = ResolveHost(site, workload);
            var wrotePfx = false;
            // With no resolvable host the pfx step is skipped, and any smtp.pfx carried over from
            // the old package stays as it was.
            if (!string.IsNullOrWhiteSpace(host))
            {
                wrotePfx = await TryWriteSmtpPfxAsync(host, stagingDir, cancellationToken).ConfigureAwait(false);
            }

            var files = Directory.EnumerateFiles(stagingDir);
            // With nothing staged, no archive is packed, so there is nothing to clean up in the
            // bundle directory.
            if (!files.Any())
            {
                return false;
            }

            var packed = await BundleArchive.PackAsync(stagingDir, archivePath, cancellationToken).ConfigureAwait(false);
            // Hashes are compared case-insensitively; a workload with no recorded hash never
            // matches, so its first package is always recorded.
            if (string.Equals(packed.Hash, workload.SecretsPackageHash, StringComparison.OrdinalIgnoreCase))
            {
                // Unchanged material: discard the duplicate archive and do not roll out again.
                TryDeleteFile(archivePath);
                return false;
            }

            // Re-reads the site so the record is made against the stored copy; the copy found at
            // the start is used if the lookup returns null.
            var latest = await _store.Sites.GetAsync(site.Id, cancellationToken).ConfigureAwait(false) ?? site;
            await _deployer.RecordAsync(
                latest,
                archiveId,
                packed.Path,
                packed.Hash,
                packed.SizeBytes,
                activate: true,
                notes: "secrets",
                uploadedBy: "mail-secrets",
                cancellationToken: cancellationToken).ConfigureAwait(false);
            _logger.LogInformation(
                "Updated mail secrets package {PackageId} for site {Slug} (smtp.pfx {Pfx}).",
                archiveId,
                site.Slug,
                wrotePfx ? "included" : "omitted");
            // This is the only path that reports a new package.
            return true;
        }
        finally
        {
            // Only the staging directory is removed here; an archive that is recorded stays in the
            // bundle directory.
            TryDeleteDirectory(stagingDir);
        }
    }

    private async Task<Site?> FindMailSiteAsync(CancellationToken cancellationToken)
    {
        var sites = await _store.Sites.ListAsync(cancellationToken).ConfigureAwait(false);
        foreach (var site in sites)
        {
            if (site.Workload is ElvitiaMailWorkload)
            {
                return site;
            }
        }

        return null;
    }

    private async Task CopyExistingSecretsAsync(
        ElvitiaMailWorkload workload,
        string stagingDir,
        CancellationToken cancellationToken)
    {
        if (!string.IsNullOrWhiteSpace(workload.SecretsPackageId))
        {
            // An unknown package id or a missing archive file falls through to SecretsPath below.
            var previous = await _store.Bundles.GetAsync(workload.SecretsPackageId!, cancellationToken).ConfigureAwait(false);
            if (previous is not null && File.Exists(previous.StoragePath))
            {
                // Only dkim.pem, smtp.pfx and sso.pem are extracted, and SecretsPath is then not
                // consulted at all.
                MailSecretsFiles.ExtractKnown(previous.StoragePath, stagingDir);
                return;
            }
        }

        // No usable package yet: fall back to the files in SecretsPath.
        if (string.IsNullOrWhiteSpace(workload.SecretsPath) || !Directory.Exists(workload.SecretsPath))
        {
            return;
        }

        // Same three names as the archive extraction; other files in SecretsPath are ignored.
        foreach (var name in new[] { MailSecretsFiles.DkimPem, MailSecretsFiles.SmtpPfx, MailSecretsFiles.SsoPem })
        {
            var source = Path.Combine(workload.SecretsPath, name);
            if (File.Exists(source))
            {
                File.Copy(source, Path.Combine(stagingDir, name), overwrite: true);
            }
        }
    }

    private async Task<bool> TryWriteSmtpPfxAsync(string host, string stagingDir, CancellationToken cancellationToken)
    {
        var certificate = await _store.Certificates.FindForHostAsync(host, cancellationToken).ConfigureAwait(false);
        if (certificate is null)
        {
            return false;
        }

        var material = await _store.Certificates.GetMaterialAsync(certificate.Id, cancellationToken).ConfigureAwait(false);
        // Missing material, or a PKCS#12 blob of zero length, counts as no certificate, and the
        // carried-over smtp.pfx is kept.
        if (material is not { } value || value.Pkcs12.Length == 0)
        {
            return false;
        }

        // Overwrites any smtp.pfx copied from the previous package, so the current certificate
        // wins.
        await File.WriteAllBytesAsync(
            Path.Combine(stagingDir, MailSecretsFiles.SmtpPfx),
            value.Pkcs12,
            cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Picks the certificate host in order: the workload Hostname, then "mail." plus MailDomain,
    /// then the first binding host that is not the "*" wildcard. For example, MailDomain "
    /// example.org." gives "mail.example.org". Trailing dots are trimmed.
    /// </summary>
    internal static string ResolveHost(Site site, ElvitiaMailWorkload workload)
    {
        if (!string.IsNullOrWhiteSpace(workload.Hostname))
        {
            return workload.Hostname.Trim().TrimEnd('.');
        }

        if (!string.IsNullOrWhiteSpace(workload.MailDomain))
        {
            return "mail." + workload.MailDomain.Trim().TrimEnd('.');
        }

        foreach (var binding in site.Bindings)
        {
            if (!string.IsNullOrWhiteSpace(binding.Host) && binding.Host != "*")
            {
                return binding.Host.Trim().TrimEnd('.');
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Best effort: any exception from the delete is swallowed so cleanup cannot mask the pass
    /// result.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Recursive and best effort, so an exception here cannot replace one thrown by the pass.
    /// </summary>
    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch
        {
        }
    }
}
