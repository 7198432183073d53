using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AlnoVio.Execution;
using Elvitia.Srv.Abstractions.Admin;
using Elvitia.Srv.Abstractions.Sites;
using Elvitia.Srv.Bundles;
using Elvitia.Srv.Data;
using Microsoft.Extensions.Logging;

namespace Elvitia.Srv.Control.Services;

/// <summary>
/// Control-host implementation of <see cref="ISiteCreateDefaults"/>: on
/// the "create a site" path it (1) creates an EMPTY engine database and
/// packages it as the site's database primary, and (2) generates a
/// bootstrap token and packages a <c>tokens.txt</c> granting <c>dbo</c>.
///
/// Packaging uses <see cref="BundleDeployer.RecordAsync"/> with activation,
/// which updates the site's package ids and hashes.</summary>
public sealed class AlnoVioSiteBootstrap : ISiteCreateDefaults, IAlnoVioTokenRefresh
{
    /// <summary>
    /// Fills in a starter database package and a bootstrap token package for new database sites. It
    /// can also replace the token package later.
    /// </summary>
    private readonly ISrvStore _store;
    private readonly ControlOptions _options;
    private readonly BundleDeployer _deployer;
    private readonly ILogger<AlnoVioSiteBootstrap> _logger;

    public AlnoVioSiteBootstrap(ISrvStore store, ControlOptions options, BundleDeployer deployer,
        ILogger<AlnoVioSiteBootstrap> logger)
    {
        _store = store;
        _options = options;
        _deployer = deployer;
        _logger = logger;
    }

    public async Task<Site> EnsureDefaultsAsync(Site site, string uploadedBy,
        CancellationToken cancellationToken = default, string? alnoVioBootstrapToken = null)
    {
        ArgumentNullException.ThrowIfNull(site);
        if (site.Workload is not AlnoVioWorkload dw) return site;
        // A part is generated only when the site has neither a node-local path nor a package id
        // for it.
        var needsPrimary = string.IsNullOrWhiteSpace(dw.DatabasePath) && string.IsNullOrWhiteSpace(dw.DatabasePackageId);
        var needsTokens = string.IsNullOrWhiteSpace(dw.TokensPath) && string.IsNullOrWhiteSpace(dw.TokensPackageId);
        if (!needsPrimary && !needsTokens) return site;

        var current = site;
        // The database step runs first, and the tokens step receives its returned site. That site
        // carries the new database package id, so the tokens activation does not write it back
        // out.
        if (needsPrimary) current = await CreateAndActivateEmptyDatabaseAsync(current, uploadedBy, cancellationToken).ConfigureAwait(false);
        if (needsTokens) current = await CreateAndActivateStarterTokensAsync(current, uploadedBy, alnoVioBootstrapToken, cancellationToken).ConfigureAwait(false);
        return current;
    }

    public async Task<Site> RefreshBootstrapTokenAsync(
        Site site,
        string uploadedBy,
        string? requestedToken = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(site);
        if (site.Workload is not AlnoVioWorkload dw)
            throw new InvalidOperationException("Only a AlnoVio site has a dbo bootstrap token to refresh.");
        // Refused because this site reads tokens from a node-local path instead of a package.
        if (!string.IsNullOrWhiteSpace(dw.TokensPath))
            throw new InvalidOperationException("This site uses a node-local tokens path. Edit tokens.txt on each node instead.");
        return await CreateAndActivateStarterTokensAsync(site, uploadedBy, requestedToken, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Create an empty engine database in a temp dir, package
    /// its files (data.ddb plus any non-lock files the engine creates),
    /// and activate it as the site's database primary.</summary>
    private async Task<Site> CreateAndActivateEmptyDatabaseAsync(Site site, string uploadedBy,
        CancellationToken cancellationToken)
    {
        var id = Guid.NewGuid().ToString("n");
        var workDir = Path.Combine(Path.GetTempPath(), "srv-empty-db-" + id);
        var archivePath = Path.Combine(_options.ResolveBundleDirectory(), id + ".zip");
        try
        {
            Directory.CreateDirectory(workDir);
            Directory.CreateDirectory(_options.ResolveBundleDirectory());

            await using (await ElvitiaDatabase.CreateAsync(workDir, cancellationToken: cancellationToken).ConfigureAwait(false))
            {
                // Dispose to flush data.ddb before packaging.
            }

            // Checked only after the engine handle is disposed above.
            var primary = Path.Combine(workDir, "data.ddb");
            if (!File.Exists(primary))
                throw new InvalidOperationException(
                    "AlnoVio CreateAsync did not produce data.ddb; cannot seed an empty package.");

            // Stage the primary and any other files the engine wrote
            // (lock files excluded) in a temp pack directory, keeping
            // their filenames.
            var packDir = Path.Combine(Path.GetTempPath(), "srv-empty-pack-" + id);
            Directory.CreateDirectory(packDir);
            File.Copy(primary, Path.Combine(packDir, "data.ddb"), overwrite: true);
            foreach (var f in Directory.EnumerateFiles(workDir))
            {
                var name = Path.GetFileName(f);
                if (name.Equals("data.ddb", StringComparison.OrdinalIgnoreCase)) continue;
                // This skips any file whose name contains "lock" in any case, not only a fixed
                // lock file name.
                if (name.Contains("lock", StringComparison.OrdinalIgnoreCase)) continue;
                File.Copy(f, Path.Combine(packDir, name), overwrite: true);
            }

            var packed = await BundleArchive.PackAsync(packDir, archivePath, cancellationToken).ConfigureAwait(false);

            // Clean up the source pack dir — packed to disk; don't leave it dangling.
            try { Directory.Delete(packDir, recursive: true); } catch { /* best-effort */ }

            // Recording with activation updates the site's
            // DatabasePackageId/Hash.
            await _deployer.RecordAsync(site, id, packed.Path, packed.Hash, packed.SizeBytes,
                activate: true, notes: "database", uploadedBy, cancellationToken).ConfigureAwait(false);

            _logger.LogInformation(
                "Created empty database package {PackageId} for site {Slug}.", id, site.Slug);
            // The site is reread because activation changed its stored workload. ActivateAsync
            // builds the workload from the site it is given, so passing on the old copy would undo
            // this package id. If the read finds nothing, the input site is returned.
            return await _store.Sites.GetAsync(site.Id, cancellationToken).ConfigureAwait(false)
                ?? site;
        }
        finally
        {
            // This runs on success and on failure. A failed delete is ignored so it does not hide
            // the original exception.
            try { if (Directory.Exists(workDir)) Directory.Delete(workDir, recursive: true); } catch { /* best-effort */ }
        }
    }

    /// <summary>Use the requested token or generate a fresh one, stage a
    /// <c>tokens.txt</c> granting it <c>dbo</c>, package it, and
    /// activate it as the site's tokens primary. The token is also
    /// written to <c>{StateDirectory}/alnovio-{slug}-bootstrap.token</c>
    /// and returned on the site.</summary>
    private async Task<Site> CreateAndActivateStarterTokensAsync(Site site, string uploadedBy,
        string? requestedToken, CancellationToken cancellationToken)
    {
        var id = Guid.NewGuid().ToString("n");
        var stagingDir = Path.Combine(Path.GetTempPath(), "srv-tokens-" + id);
        var archivePath = Path.Combine(_options.ResolveBundleDirectory(), id + ".zip");
        try
        {
            Directory.CreateDirectory(stagingDir);
            Directory.CreateDirectory(_options.ResolveBundleDirectory());

            // A caller may pass the exact token in; otherwise generate
            // srv_<base64url(32 random bytes)>.
            var token = NormalizeRequestedToken(requestedToken) ?? "srv_" + Base64Url(RandomNumberGenerator.GetBytes(32));
            // The file line is the token, one space, then the principal.
            var tokensBody = token + " dbo" + Environment.NewLine;
            await File.WriteAllTextAsync(Path.Combine(stagingDir, "tokens.txt"), tokensBody, Encoding.UTF8, cancellationToken).ConfigureAwait(false);

            _logger.LogWarning(
                "Generated bootstrap AlnoVio token for site {Slug}. Principal dbo.",
                site.Slug);

            var packed = await BundleArchive.PackAsync(stagingDir, archivePath, cancellationToken).ConfigureAwait(false);
            await _deployer.RecordAsync(site, id, packed.Path, packed.Hash, packed.SizeBytes,
                activate: true, notes: "tokens", uploadedBy, cancellationToken).ConfigureAwait(false);

            // This runs after the package is active, so a failed write is only logged at debug.
            // The token still comes back on the returned site.
            try
            {
                var tokenFile = Path.Combine(_options.StateDirectory, "alnovio-" + site.Slug + "-bootstrap.token");
                await File.WriteAllTextAsync(tokenFile, token + Environment.NewLine, cancellationToken).ConfigureAwait(false);
                _logger.LogWarning("Bootstrap token also written to {Path}.", tokenFile);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Could not write bootstrap token file for {Slug}.", site.Slug);
            }

            var refreshed = await _store.Sites.GetAsync(site.Id, cancellationToken).ConfigureAwait(false) ?? site;
            return refreshed with { AlnoVioBootstrapToken = token };
        }
        finally
        {
            try { if (Directory.Exists(stagingDir)) Directory.Delete(stagingDir, recursive: true); } catch { /* best-effort */ }
        }
    }

    /// <summary>
    /// Returns null for null or blank input so a token gets generated. Otherwise it trims the
    /// input, requires at least 16 characters and rejects spaces and tabs, since the tokens line
    /// separates token and principal with a space.
    /// </summary>
    private static string? NormalizeRequestedToken(string? requested)
    {
        if (string.IsNullOrWhiteSpace(requested)) return null;
        var trimmed = requested.Trim();
        if (trimmed.Length < 16) throw new InvalidOperationException("A AlnoVio dbo token must be at least 16 characters.");
        if (trimmed.Contains(' ', StringComparison.Ordinal) || trimmed.Contains('\t', StringComparison.Ordinal))
            throw new InvalidOperationException("A AlnoVio dbo token cannot contain whitespace.");
        return trimmed;
    }

    /// <summary>
    /// Standard base64 with the '=' padding removed and '+' and '/' mapped to '-' and '_'.
    /// </summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
