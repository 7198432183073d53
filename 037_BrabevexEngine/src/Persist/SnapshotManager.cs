using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.GrammarTriples;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Persist;

/// <summary>
/// Manages the TELOSv2 substrate snapshots in a state directory.
/// Snapshots are tiered: hourly and nightly cadences produce separate files,
/// each pruned independently. LoadLatest picks the most recent snapshot
/// across both tiers (by index in the filename).
/// </summary>
public static class SnapshotManager
{
    /// <summary>
    /// Each tier keeps this many files after a save; legacy untagged files belong to no tier and
    /// are never pruned.
    /// </summary>
    public const int RetainPerTier = 3;
    private const string Prefix = "state-v2-";
    private const string Suffix = ".bin";

    /// <summary>Save a snapshot with the given tier, then prune that tier's older files down to <see cref="RetainPerTier" />.</summary>
    public static string SaveTier(string stateDir, SnapshotTier tier,
        Vocab.Vocab vocab,
        EntityStore entities,
        ArticleStore articles,
        CompoundStore? compounds = null,
        Store? grammar = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(stateDir);
        ArgumentNullException.ThrowIfNull(vocab);
        ArgumentNullException.ThrowIfNull(entities);
        ArgumentNullException.ThrowIfNull(articles);

        Directory.CreateDirectory(stateDir);
        // The index is shared across tiers and legacy files, so an hourly and a nightly save never
        // reuse a number and the filename index alone orders all snapshots.
        uint next = NextSnapshotIndex(stateDir);
        // D4 pads to at least four digits, e.g. index 7 gives "state-v2-0007-hourly.bin"; larger
        // indexes just grow wider, and parsing reads the number, not the width.
        string name = $"{Prefix}{next:D4}-{SnapshotTierExtensions.Tag(tier)}{Suffix}";
        string path = Path.Combine(stateDir, name);

        // File.Create truncates any existing file at this path, and the stream is disposed before
        // pruning runs.
        using (FileStream fs = File.Create(path))
        {
            BinarySnapshot.Write(fs, vocab, entities, articles, compounds: compounds, grammar: grammar);
        }

        // Pruning runs only after the new file is written, so the new snapshot counts among the
        // kept ones.
        try { PruneTier(stateDir, tier, RetainPerTier); }
        catch (IOException) { /* pruning is best-effort */ }

        return path;
    }

    /// <summary>Backwards-compat shim: defaults to Hourly tier.</summary>
    public static string Save(string stateDir,
        Vocab.Vocab vocab,
        EntityStore entities,
        ArticleStore articles,
        CompoundStore? compounds = null,
        Store? grammar = null)
        => SaveTier(stateDir, SnapshotTier.Hourly, vocab, entities, articles, compounds, grammar);

    public static Snapshot? LoadLatest(string stateDir)
    {
        ArgumentException.ThrowIfNullOrEmpty(stateDir);
        // Picks the highest index across hourly, nightly and legacy files alike; returns null when
        // the directory is missing or holds no conforming name.
        string? latest = LatestSnapshot(stateDir);
        if (latest is null) return null;

        using FileStream fs = File.OpenRead(latest);
        return BinarySnapshot.Read(fs);
    }

    /// <summary>Compute the next snapshot file path the manager would write for the given tier, without writing.</summary>
    public static string NextSnapshotPath(string stateDir, SnapshotTier tier)
    {
        ArgumentException.ThrowIfNullOrEmpty(stateDir);
        // Reads the directory afresh on each call, so the path only matches what a later save
        // writes if no other snapshot appears in between.
        uint next = NextSnapshotIndex(stateDir);
        return Path.Combine(stateDir, $"{Prefix}{next:D4}-{SnapshotTierExtensions.Tag(tier)}{Suffix}");
    }

    /// <summary>Prune all snapshots of <paramref name="tier" /> to the newest <paramref name="keep" /> files. Others untouched.</summary>
    public static void PruneTier(string stateDir, SnapshotTier tier, int keep)
    {
        ArgumentException.ThrowIfNullOrEmpty(stateDir);
        if (!Directory.Exists(stateDir)) return;

        List<(uint idx, string path)> all = new();
        foreach (string file in Directory.EnumerateFiles(stateDir))
        {
            string name = Path.GetFileName(file);
            (uint idx, SnapshotTier? t)? parsed = ParseSnapshotName(name);
            if (parsed is null) continue;
            (uint idx, SnapshotTier? tierOrNull) p = parsed.Value;
            // Legacy files parse with a null tier and are skipped here, so no tier's pruning
            // removes them.
            if (p.tierOrNull is not { } t || t != tier) continue;
            all.Add((p.idx, file));
        }

        // Newest first, so Skip(keep) yields the oldest files; keep of zero or less deletes every
        // file of the tier.
        all.Sort((a, b) => b.idx.CompareTo(a.idx));
        foreach ((uint _, string path) in all.Skip(keep))
        {
            try { File.Delete(path); } catch (IOException) { /* best-effort */ }
        }
    }

    private static uint NextSnapshotIndex(string stateDir)
    {
        // Starts at -1 so an empty or missing directory yields index 0.
        long highest = -1;
        if (Directory.Exists(stateDir))
        {
            foreach (string file in Directory.EnumerateFiles(stateDir))
            {
                string name = Path.GetFileName(file);
                (uint idx, SnapshotTier? tier)? parsed = ParseSnapshotName(name);
                if (parsed is null) continue;
                (long idx, _) = parsed.Value;
                highest = Math.Max(highest, idx);
            }
        }
        return (uint)(highest + 1);
    }

    private static string? LatestSnapshot(string stateDir)
    {
        if (!Directory.Exists(stateDir)) return null;

        (uint idx, string path)? best = null;
        foreach (string file in Directory.EnumerateFiles(stateDir))
        {
            string name = Path.GetFileName(file);
            (uint idx, SnapshotTier? tier)? parsed = ParseSnapshotName(name);
            if (parsed is null) continue;
            (uint idx, SnapshotTier? tier) p = parsed.Value;
            if (best is null || p.idx > best.Value.idx)
                best = (p.idx, file);
        }

        return best?.path;
    }

    /// <summary>Parse a snapshot filename into (index, optional tier). Returns null on non-conforming names.
    /// New format: "state-v2-NNNN-hourly.bin" / "state-v2-NNNN-nightly.bin".
    /// Legacy format: "state-v2-NNNN.bin" accepted with tier=null.</summary>
    private static (uint idx, SnapshotTier? tier)? ParseSnapshotName(string name)
    {
        if (!name.StartsWith(Prefix, StringComparison.Ordinal)) return null;
        if (!name.EndsWith(Suffix, StringComparison.Ordinal)) return null;

        string inner = name[Prefix.Length..^Suffix.Length];
        // A name with no dash is the legacy form; any dash means the tagged form, and an unknown
        // tag rejects the whole name.
        int dash = inner.IndexOf('-');
        if (dash >= 0)
        {
            string idxStr = inner[..dash];
            string tag = inner[(dash + 1)..];
            // uint.TryParse rejects negative numbers and values above uint.MaxValue, so such names
            // are ignored.
            if (!uint.TryParse(idxStr, out uint idx)) return null;
            return tag switch
            {
                "hourly" => (idx, SnapshotTier.Hourly),
                "nightly" => (idx, SnapshotTier.Nightly),
                _ => null,
            };
        }
        if (!uint.TryParse(inner, out uint legacy)) return null;
        return (legacy, null);
    }
}
