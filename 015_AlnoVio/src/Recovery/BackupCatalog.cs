using AlnoVio.Storage;
using AlnoVio.Wal;

namespace AlnoVio.Recovery;

/// <summary>
/// Organizes backups over a storage environment, in canonical, sortable form. Every backup is
/// stored under <c>backup-{taken:D19}-</c>. Zero-padded ticks are what make lexicographic order
/// the chronological order. The catalog is stateless: it derives everything from listing, so it
/// survives restarts and never drifts from what is on disk.
/// </summary>
public sealed class BackupCatalog
{
    private readonly IStorageEnvironment _environment;

    /// <summary>The prefix every catalogued backup shares.</summary>
    public const string Prefix = "backup-";

    /// <summary>Initializes a catalog over <paramref name="environment"/>.</summary>
    public BackupCatalog(IStorageEnvironment environment)
    {
        _environment = environment ?? throw new ArgumentNullException(nameof(environment));
    }

    /// <summary>Returns the canonical prefix a backup taken at <paramref name="takenAtTicks"/> would get.</summary>
    public static string PrefixFor(long takenAtTicks)
    {
        // D19 pads to nineteen digits, the width of long.MaxValue, so every non-negative tick
        // count gets the same width and ordinal order matches time order. For example,
        // 638000000000000000 becomes "0638000000000000000". The trailing hyphen keeps one backup's
        // prefix from matching another's objects.
        return $"{Prefix}{takenAtTicks:D19}-";
    }

    /// <summary>Takes a full backup, stamped with the current time.</summary>
    public async ValueTask<BackupEntry> TakeAsync(
        IStorageDevice dataDevice, IStorageEnvironment walEnvironment,
        long segmentSize, Guid databaseId, int timelineId, int pageSizeInBytes,
        CancellationToken cancellationToken = default)
    {
        // One timestamp feeds both the prefix and the manifest's TakenAtTicks. PruneAsync matches
        // BaseTakenAtTicks against TakenAtTicks, so the name and the stamp must agree.
        long takenAt = DateTimeOffset.UtcNow.UtcTicks;
        string prefix = PrefixFor(takenAt);
        BackupManifest manifest = await BackupManager.BackupToAsync(
            dataDevice, walEnvironment, _environment, segmentSize,
            databaseId, timelineId, pageSizeInBytes,
            cancellationToken, prefix: prefix, takenAtTicks: takenAt).ConfigureAwait(false);
        return new BackupEntry(prefix, manifest);
    }

    /// <summary>
    /// Takes an incremental backup against <paramref name="baseBackup"/>, stamped with the current
    /// time. Needs both the live data file and the tracked LSN map.
    /// </summary>
    public async ValueTask<BackupEntry> TakeChangesAsync(
        IStorageDevice dataDevice, IStorageEnvironment walEnvironment, PageLsnMap pageLsns,
        BackupEntry baseBackup, long segmentSize, Guid databaseId, int timelineId, int pageSizeInBytes,
        CancellationToken cancellationToken = default)
    {
        long takenAt = DateTimeOffset.UtcNow.UtcTicks;
        string prefix = PrefixFor(takenAt);
        BackupManifest manifest = await BackupManager.BackupChangesAsync(
            dataDevice, walEnvironment, _environment, pageLsns, baseBackup.Manifest, segmentSize,
            databaseId, timelineId, pageSizeInBytes, cancellationToken,
            prefix: prefix, takenAtTicks: takenAt).ConfigureAwait(false);
        return new BackupEntry(prefix, manifest);
    }

    /// <summary>Every backup in the environment, oldest first.</summary>
    public async ValueTask<IReadOnlyList<BackupEntry>> ListAsync(CancellationToken cancellationToken = default)
    {
        IReadOnlyList<StorageEntry> entries = await _environment.ListAsync(Prefix, cancellationToken).ConfigureAwait(false);

        var backups = new List<BackupEntry>();
        // Ordinal sort makes "oldest first" rest only on the padded ticks, not on the listing's
        // order or on culture rules.
        foreach (StorageEntry entry in entries.OrderBy(entry => entry.Name, StringComparer.Ordinal))
        {
            // Only manifests identify a backup; the data and WAL objects share its prefix.
            if (!entry.Name.EndsWith("manifest", StringComparison.Ordinal))
            {
                continue;
            }

            // For example, "backup-0638000000000000000-manifest" yields the prefix
            // "backup-0638000000000000000-".
            string prefix = entry.Name[..^"manifest".Length];
            BackupManifest manifest = await BackupManager.ReadManifestAsync(
                _environment, cancellationToken, prefix).ConfigureAwait(false);
            backups.Add(new BackupEntry(prefix, manifest));
        }

        return backups;
    }

    /// <summary>
    /// The backup that covers <paramref name="ticks"/>, or <c>null</c> if there is none. Of those
    /// that qualify, the one with the greatest <see cref="BackupManifest.ConsistentAtTicks"/> wins;
    /// on a tie the one listed first is kept.
    /// </summary>
    public async ValueTask<BackupEntry?> FindForAsync(long ticks, CancellationToken cancellationToken = default)
    {
        IReadOnlyList<BackupEntry> backups = await ListAsync(cancellationToken).ConfigureAwait(false);

        BackupEntry? best = null;
        foreach (BackupEntry backup in backups)
        {
            if (!backup.Manifest.Covers(ticks))
            {
                continue;
            }

            // A strict comparison keeps the earlier-listed, older backup on a tie.
            if (best == null || backup.Manifest.ConsistentAtTicks > best.Value.Manifest.ConsistentAtTicks)
            {
                best = backup;
            }
        }

        return best;
    }

    /// <summary>
    /// Deletes all but the most recent <paramref name="keep"/> backups, plus any older backup that
    /// a kept increment names as its base.
    /// </summary>
    /// <returns>How many backups were pruned.</returns>
    public async ValueTask<int> PruneAsync(int keep, CancellationToken cancellationToken = default)
    {
        // With keep 0, every backup is a deletion candidate.
        ArgumentOutOfRangeException.ThrowIfNegative(keep);

        IReadOnlyList<BackupEntry> backups = await ListAsync(cancellationToken).ConfigureAwait(false);
        // When keep is at least the count, nothing is deleted and nothing is read beyond the
        // listing.
        if (backups.Count <= keep)
        {
            return 0;
        }

        // The newest `keep` backups always survive. Any backup one of those increments names as
        // its base survives too.
        List<BackupEntry> survivors = backups.Skip(backups.Count - keep).ToList();
        // Keyed by the base's TakenAtTicks. Only bases named by the newest keep entries are
        // spared.
        HashSet<long> needed = survivors
            .Where(backup => backup.Manifest.IsIncremental)
            .Select(backup => backup.Manifest.BaseTakenAtTicks)
            .ToHashSet();

        // Only backups older than the kept window are candidates. Kept backups are never deleted
        // here.
        List<BackupEntry> doomed = backups
            .Take(backups.Count - keep)
            .Where(backup => !needed.Contains(backup.Manifest.TakenAtTicks))
            .ToList();

        foreach (BackupEntry backup in doomed)
        {
            // Remove the manifest first, then sweep the rest of the backup by its prefix.
            await _environment.DeleteAsync(backup.Prefix + "manifest", cancellationToken).ConfigureAwait(false);

            // This listing runs after the manifest is gone, so it finds only the remaining data
            // and WAL objects under this prefix. A backup left half-swept no longer appears in
            // ListAsync.
            IReadOnlyList<StorageEntry> entries = await _environment.ListAsync(backup.Prefix, cancellationToken).ConfigureAwait(false);
            foreach (StorageEntry entry in entries)
            {
                await _environment.DeleteAsync(entry.Name, cancellationToken).ConfigureAwait(false);
            }
        }

        // Counts backups removed, not storage objects.
        return doomed.Count;
    }

    /// <summary>
    /// Restores <paramref name="backup"/> from its tier, applying the WAL forward to
    /// <paramref name="target"/>. See <see cref="BackupManager.RestoreFromAsync"/>.
    /// </summary>
    public async ValueTask<RestoreResult> RestoreAsync(
        BackupEntry backup, RecoveryTarget target, IStorageDevice destination, IStorageEnvironment walScratch,
        long segmentSize, CancellationToken cancellationToken = default, WalArchive? archive = null)
    {
        // Only the entry's prefix locates the backup. Its manifest is read again from storage.
        return await BackupManager.RestoreFromAsync(
            _environment, target, destination, walScratch, segmentSize, cancellationToken,
            backup.Prefix, archive).ConfigureAwait(false);
    }
}
