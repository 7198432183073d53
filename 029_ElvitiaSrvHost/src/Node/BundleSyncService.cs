using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Elvitia.Srv.Bundles;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Elvitia.Srv.Host.Node;

/// <summary>
/// Brings a node's bundle store in line with the configuration it has been given.
/// </summary>
public sealed class BundleSyncService : BackgroundService
{
    private readonly SrvOptions _options;
    private readonly SrvRuntime _runtime;
    private readonly IBundleSource _source;
    private readonly BundleInventory _inventory;
    private readonly NodeWorkloadCoordinator _coordinator;
    private readonly ILogger<BundleSyncService> _logger;
    private readonly SemaphoreSlim _gate = new(1, 1);
    // Bundles this process has verified on disk or fetched; used only under the gate.
    private readonly HashSet<string> _verified = new(StringComparer.Ordinal);

    public BundleSyncService(SrvOptions options, SrvRuntime runtime, IBundleSource source, BundleInventory inventory,
        NodeWorkloadCoordinator coordinator, ILogger<BundleSyncService> logger)
    {
        _options = options;
        _runtime = runtime;
        _source = source;
        _inventory = inventory;
        _coordinator = coordinator;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Each applied snapshot also starts a sync at once, without waiting for the 30-second
        // poll. The task is discarded, so SyncSafelyAsync must log its own failures. The gate
        // stops it overlapping a polled pass.
        _runtime.SnapshotApplied += applied => _ = SyncSafelyAsync(stoppingToken);
        while (!stoppingToken.IsCancellationRequested)
        {
            await SyncSafelyAsync(stoppingToken).ConfigureAwait(false);
            try
            {
                // Cancellation during the wait means the host is stopping, so it ends the loop
                // rather than faulting.
                await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Every failure except cancellation is logged and swallowed, so one bad pass never ends the
    /// polling loop.
    /// </summary>
    private async Task SyncSafelyAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Reads the snapshot current when the pass runs, not the one the event carried.
            await SyncAsync(_runtime.Snapshot, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Synchronising bundles failed.");
        }
    }

    internal Task SyncAsync(CancellationToken cancellationToken) => SyncAsync(_runtime.Snapshot, cancellationToken);

    private async Task SyncAsync(Elvitia.Srv.Abstractions.Config.ConfigSnapshot snapshot, CancellationToken cancellationToken)
    {
        var wanted = Wanted(snapshot, _runtime.NodeId);
        // With nothing wanted it returns without taking the gate.
        if (wanted.Count == 0)
        {
            return;
        }

        // Polled and event-triggered passes run one at a time, so the same bundle is never
        // downloaded or extracted twice at once.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var arrived = new List<string>();
            foreach (var entry in wanted)
            {
                // A non-live bundle this process has already verified or fetched is trusted without
                // touching disk; one found on disk after a restart is hashed once first. Live
                // database bundles are always checked on disk.
                if (entry.LiveDatabase == false && _verified.Contains(entry.BundleId))
                {
                    continue;
                }

                if (await AlreadyOnDiskAsync(entry.BundleId, entry.Hash, entry.LiveDatabase, cancellationToken).ConfigureAwait(false))
                {
                    _inventory.MarkPresent(entry.BundleId);
                    _verified.Add(entry.BundleId);
                    continue;
                }

                // An exception not caught in FetchAsync ends this pass, skipping the remaining
                // bundles and the restarts until the next pass. The gate is still released.
                if (await FetchAsync(entry.BundleId, entry.Hash, cancellationToken).ConfigureAwait(false))
                {
                    _inventory.MarkPresent(entry.BundleId);
                    _verified.Add(entry.BundleId);
                    arrived.Add(entry.SiteId);
                }
            }

            // Restarts come only after every fetch, and only for sites whose bundles were
            // downloaded in this pass.
            foreach (var siteId in arrived)
            {
                await _coordinator.RestartAsync(siteId, cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>What configuration says this node should hold.</summary>
    internal static List<WantedBundle> Wanted(Elvitia.Srv.Abstractions.Config.ConfigSnapshot snapshot, string nodeId)
    {
        // Keyed by bundle id, ordinally, so a bundle shared by several sites is fetched once,
        // under the site that asked first.
        var wanted = new Dictionary<string, WantedBundle>(StringComparer.Ordinal);
        foreach (var site in snapshot.Sites)
        {
            switch (site.Workload)
            {
                case Elvitia.Srv.Abstractions.Sites.StaticWorkload staticWorkload:
                    AddWanted(wanted, site.Id, staticWorkload.BundleId, staticWorkload.BundleHash);
                    break;
                case Elvitia.Srv.Abstractions.Sites.ManagedAppWorkload app:
                    AddWanted(wanted, site.Id, app.BundleId, app.BundleHash);
                    break;
                case Elvitia.Srv.Abstractions.Sites.AlnoVioWorkload db:
                    // Both the database and the tokenizer are wanted. The database half is
                    // marked live: once its directory holds data.ddb it is neither re-verified
                    // nor re-fetched.
                    AddWanted(wanted, site.Id, db.DatabasePackageId, db.DatabasePackageHash, liveDatabase: true);
                    AddWanted(wanted, site.Id, db.TokensPackageId, db.TokensPackageHash);
                    break;
                case Elvitia.Srv.Abstractions.Sites.ElvitiaMailWorkload mail:
                    // Mail bundles are wanted only when SitePin.AppliesTo holds for this node.
                    if (Elvitia.Srv.Abstractions.Sites.SitePin.AppliesTo(site, nodeId))
                    {
                        AddWanted(wanted, site.Id, mail.MailboxPackageId, mail.MailboxPackageHash);
                        AddWanted(wanted, site.Id, mail.TokensPackageId, mail.TokensPackageHash);
                        AddWanted(wanted, site.Id, mail.SecretsPackageId, mail.SecretsPackageHash);
                    }
                    break;
            }
        }

        return wanted.Values.ToList();
    }

    /// <summary>
    /// Records one bundle this node should have. An empty or "unverified" hash means the
    /// bundle is not checked against a hash. liveDatabase marks a database half that is
    /// left alone once it is on disk; a bundle already recorded is upgraded to live when
    /// a later site wants it that way.
    /// </summary>
    private static void AddWanted(Dictionary<string, WantedBundle> wanted, string siteId, string? id, string? hash, bool liveDatabase = false)
    {
        // A workload with no id for a bundle contributes nothing.
        if (string.IsNullOrEmpty(id))
        {
            return;
        }

        var entry = new WantedBundle(siteId, id, string.IsNullOrEmpty(hash) || hash == "unverified"
            ? null
            : hash, liveDatabase);
        // The first site to want an id keeps its SiteId and hash. Later requests can only raise
        // the live flag.
        if (wanted.TryGetValue(id, out var existing))
        {
            if (liveDatabase && existing.LiveDatabase == false)
            {
                wanted[id] = existing with { LiveDatabase = true };
            }
            return;
        }

        wanted.Add(id, entry);
    }

    /// <summary>
    /// True when <paramref name="bundleId"/>'s directory is either already verified on
    /// disk, or is a live database (data.ddb present) that is not re-verified at all.
    /// </summary>
    private async Task<bool> AlreadyOnDiskAsync(string bundleId, string? hash, bool liveDatabase, CancellationToken cancellationToken)
    {
        var directory = Path.Combine(_options.ResolveBundleDirectory(), bundleId);
        if (!Directory.Exists(directory))
        {
            return false;
        }

        // A live database short-circuits the hash check, even when a hash is configured.
        if (liveDatabase && HasLiveDatabase(directory))
        {
            _logger.LogDebug("Bundle {BundleId} is a live AlnoVio directory (data.ddb present); skipping hash re-verify.", bundleId);
            return true;
        }

        // With no hash to check, an existing directory is enough.
        if (hash is null)
        {
            return true;
        }

        try
        {
            var actual = await BundleArchive.HashDirectoryAsync(directory, cancellationToken).ConfigureAwait(false);
            // Compared without case, so hex digests differing only in letter case still match.
            if (string.Equals(actual, hash, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            _logger.LogWarning("Bundle {BundleId} on disk hashes to {Actual} but should be {Expected}; re-fetching it.",
                bundleId, actual, hash);
            // Dropped from the inventory. It is not in the verified set either, so a failed
            // re-fetch is tried again on the next pass.
            _inventory.Forget(bundleId);
            return false;
        }
        catch (IOException ex)
        {
            _logger.LogWarning("Could not verify bundle {BundleId} on disk: {Message}", bundleId, ex.Message);
            // A directory that cannot be read counts as absent, which leads to a fetch.
            return false;
        }
    }

    /// <summary>
    /// True when the directory holds a non-empty data.ddb database file.
    /// </summary>
    internal static bool HasLiveDatabase(string root)
    {
        if (!Directory.Exists(root))
        {
            return false;
        }

        try
        {
            // A missing file throws rather than reporting zero length. An empty data.ddb does not
            // count as a database.
            return new FileInfo(Path.Combine(root, "data.ddb")).Length > 0;
        }
        catch (FileNotFoundException)
        {
            return false;
        }
        catch (DirectoryNotFoundException)
        {
            return false;
        }
    }

    /// <summary>Downloads a bundle, verifies it against its hash, and installs it. False when anything failed.</summary>
    private async Task<bool> FetchAsync(string bundleId, string? hash, CancellationToken cancellationToken)
    {
        // Once data.ddb is on disk it is never replaced by a fetched copy: extracting
        // over it would replace a database this node may be serving.
        var root = Path.Combine(_options.ResolveBundleDirectory(), bundleId);
        // Returns true, so the caller marks the bundle present and restarts its site.
        if (HasLiveDatabase(root))
        {
            _logger.LogWarning("Refusing to re-fetch live AlnoVio bundle {BundleId}; data.ddb is already on disk.", bundleId);
            return true;
        }

        using var stream = await _source.OpenAsync(bundleId, cancellationToken).ConfigureAwait(false);
        // A null stream means the source could not supply it. Nothing is marked, and the next pass
        // tries again.
        if (stream is null)
        {
            return false;
        }

        // Spooled through a temporary file, so extraction reads from a seekable stream
        // rather than straight from the download. The temporary file is always removed.
        var staging = Path.Combine(_options.ResolveBundleDirectory(), "." + bundleId + ".download");
        try
        {
            // The bundle root may not exist before the first download.
            Directory.CreateDirectory(Path.GetDirectoryName(staging)!);
            await using (var buffer = new FileStream(staging, FileMode.Create, FileAccess.ReadWrite, FileShare.None,
                bufferSize: 65536, FileOptions.SequentialScan | FileOptions.Asynchronous))
            {
                await stream.CopyToAsync(buffer, cancellationToken).ConfigureAwait(false);
                // Length is taken before rewinding, for the log line only.
                var downloaded = buffer.Length;
                buffer.Position = 0;
                // The database may have appeared while downloading: check again right
                // before extraction and never overwrite it once it exists.
                if (HasLiveDatabase(root))
                {
                    _logger.LogWarning("Refusing to replace AlnoVio bundle {BundleId}; data.ddb appeared during download.", bundleId);
                    return true;
                }
                // The hash goes to extraction, and integrity or format failures surface as the
                // exceptions caught below.
                await BundleArchive.ExtractAsync(buffer, root, hash, cancellationToken).ConfigureAwait(false);
                _logger.LogInformation("Bundle {BundleId} downloaded and verified ({Bytes} bytes).", bundleId, downloaded);
                return true;
            }
        }
        catch (BundleIntegrityException ex)
        {
            _logger.LogError("Refusing bundle {BundleId}: {Message}", bundleId, ex.Message);
            return false;
        }
        catch (InvalidDataException ex)
        {
            _logger.LogError("Bundle {BundleId} is not a readable archive: {Message}", bundleId, ex.Message);
            return false;
        }
        finally
        {
            // Runs on every return path, including the refusal above.
            try { File.Delete(staging); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogDebug("Could not remove the staged download at {Path}.", staging);
            }
        }
    }

    public override void Dispose()
    {
        _gate.Dispose();
        base.Dispose();
    }

    /// <summary>One bundle this node is meant to hold, and what the configuration says about it.</summary>
    internal readonly record struct WantedBundle(string SiteId, string BundleId, string? Hash, bool LiveDatabase = false);
}
