/*
 * Records and activates deployment bundles for a site. DeployAsync packs a source path into a
 * GUID-named zip in the bundle directory and passes it to RecordAsync. RecordAsync stores a bundle
 * row with the site's next version number and, when asked, calls ActivateAsync. Activation points
 * the matching slot of the site's workload at the bundle's id and hash, marks the bundle active in
 * the store, saves the site, then publishes a snapshot. For multi-package workloads, the bundle
 * notes decide which slot is updated.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Elvitia.Srv.Abstractions.Admin;
using Elvitia.Srv.Abstractions.Sites;
using Elvitia.Srv.Bundles;
using Elvitia.Srv.Control.Snapshot;
using Elvitia.Srv.Data;
using Elvitia.Srv.Mcp;

namespace Elvitia.Srv.Control.Services;

public sealed class BundleDeployer : IBundleDeployer
{
    private readonly ISrvStore _store;
    private readonly ControlOptions _options;
    private readonly SnapshotBuilder _snapshots;

    public BundleDeployer(ISrvStore store, ControlOptions options, SnapshotBuilder snapshots)
    {
        _store = store;
        _options = options;
        _snapshots = snapshots;
    }

    public async Task<DeploymentBundle> RecordAsync(
        Site site,
        string bundleId,
        string archivePath,
        string hash,
        long sizeBytes,
        bool activate,
        string? notes,
        string? uploadedBy,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(site);
        // The version is computed before the row is created, so this bundle does not count toward
        // its own number.
        var bundle = new DeploymentBundle
        {
            Id = bundleId,
            SiteId = site.Id,
            Kind = site.Workload.Kind,
            Version = await NextVersionAsync(site.Id, cancellationToken).ConfigureAwait(false),
            Hash = hash,
            SizeBytes = sizeBytes,
            StoragePath = archivePath,
            Notes = notes,
            UploadedBy = uploadedBy,
            CreatedUtc = DateTimeOffset.UtcNow,
        };
        await _store.Bundles.CreateAsync(bundle, cancellationToken).ConfigureAwait(false);
        // The returned copy carries IsActive = true, but the row written above was created without
        // it.
        if (activate) { await ActivateAsync(site, bundle, cancellationToken).ConfigureAwait(false); return bundle with { IsActive = true }; }
        return bundle;
    }

    public async Task<DeploymentBundle> DeployAsync(Site site, string sourcePath, bool activate, string? notes, string? uploadedBy, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(site);
        var id = Guid.NewGuid().ToString("n");
        var path = Path.Combine(_options.ResolveBundleDirectory(), id + ".zip");
        // The bundle id and the archive file name share one GUID.
        var packed = await BundleArchive.PackAsync(sourcePath, path, cancellationToken).ConfigureAwait(false);
        return await RecordAsync(site, id, path, packed.Hash, packed.SizeBytes, activate, notes, uploadedBy, cancellationToken).ConfigureAwait(false);
    }

    public async Task ActivateAsync(Site site, DeploymentBundle bundle, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(site);
        ArgumentNullException.ThrowIfNull(bundle);

        // Arms are tried in order. For AlnoVio and ElvitiaMail, a matching notes role picks the
        // tokens or secrets slot, and any other notes fall through to the database or mailbox
        // slot. Other workload types keep their workload unchanged, yet the bundle is still marked
        // active below.
        var workload = site.Workload switch
        {
            StaticWorkload w => w with { BundleId = bundle.Id, BundleHash = bundle.Hash },
            ManagedAppWorkload w => w with { BundleId = bundle.Id, BundleHash = bundle.Hash },
            AlnoVioWorkload w when AlnoVioPackageRoles.IsTokens(bundle.Notes) =>
                w with { TokensPackageId = bundle.Id, TokensPackageHash = bundle.Hash },
            AlnoVioWorkload w =>
                w with { DatabasePackageId = bundle.Id, DatabasePackageHash = bundle.Hash },
            ElvitiaMailWorkload w when ElvitiaMailPackageRoles.IsSecrets(bundle.Notes) =>
                w with { SecretsPackageId = bundle.Id, SecretsPackageHash = bundle.Hash },
            ElvitiaMailWorkload w when ElvitiaMailPackageRoles.IsTokens(bundle.Notes) =>
                w with { TokensPackageId = bundle.Id, TokensPackageHash = bundle.Hash },
            ElvitiaMailWorkload w =>
                w with { MailboxPackageId = bundle.Id, MailboxPackageHash = bundle.Hash },
            _ => site.Workload,
        };
        await _store.Bundles.ActivateAsync(bundle.Id, cancellationToken).ConfigureAwait(false);
        await _store.Sites.UpdateAsync(site with { Workload = workload }, cancellationToken).ConfigureAwait(false);
        // Publishing runs only after both store writes have completed.
        await _snapshots.PublishAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task<int> NextVersionAsync(string siteId, CancellationToken cancellationToken)
    {
        // Versions are counted across every bundle of the site, whatever its kind or role. For
        // example, existing versions 1 and 3 give 4, and a site with no bundles gives 1.
        var existing = await _store.Bundles.ListAsync(siteId, cancellationToken).ConfigureAwait(false);
        var max = 0;
        foreach (var bundle in existing) if (bundle.Version > max) max = bundle.Version;
        return max + 1;
    }
}
