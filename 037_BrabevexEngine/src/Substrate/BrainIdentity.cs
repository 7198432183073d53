/*
 * Builds a one-line identity record for a loaded brain. Describe checks its arguments and copies
 * counts and the loaded ingest epoch out of an ITier2Store. It also computes an order-independent
 * 64-bit FNV-1a fingerprint over the tier-1 version, the vocab and article counts, and every
 * grammar triple. ToLine renders the record for logs and flags it as stale when it carries triples
 * from an older ingest epoch.
 */
using System.Globalization;
using System.Text;
using Brabevex.Engine.Substrate.GrammarTriples;
namespace Brabevex.Engine.Substrate;
public sealed record BrainIdentity(
    string HostLabel,
    BrainSource Source,
    BrainSourceResolution Resolution,
    string Location,
    string Tier1Version,
    bool Ephemeral,
    int SnapshotFormatVersion,
    int VocabCount,
    int ArticleCount,
    int GrammarTripleCount,
    string Fingerprint,
    int IngestEpoch)
{
    private const ulong FnvOffset = 14695981039346656037UL;
    private const ulong FnvPrime = 1099511628211UL;
    /// <summary>
    /// False whenever there are no grammar triples, so an empty store never reports stale;
    /// otherwise stale once the loaded epoch falls below the store's current epoch.
    /// </summary>
    public bool IsStale => GrammarTripleCount > 0 && IngestEpoch < EncryptedTier2Store.CurrentIngestEpoch;
    public static BrainIdentity Describe(
        string hostLabel, BrainSource source, BrainSourceResolution resolution, string location,
        string tier1Version, bool ephemeral, ITier2Store tier2)
    {
        // Source and resolution are not checked here; tier2 must be non-null because every count
        // and the fingerprint are read from it.
        ArgumentNullException.ThrowIfNull(hostLabel);
        ArgumentNullException.ThrowIfNull(location);
        ArgumentNullException.ThrowIfNull(tier1Version);
        ArgumentNullException.ThrowIfNull(tier2);
        return new BrainIdentity(
            hostLabel, source, resolution, location, tier1Version, ephemeral,
            SnapshotFormatVersion: 30, tier2.Vocab.Count, tier2.Articles.Count, tier2.Grammar.Records.Count,
            Fingerprint: ComputeFingerprint(tier2, tier1Version),
            IngestEpoch: tier2.LoadedIngestEpoch);
    }
    public string ToLine()
    {
        var inv = CultureInfo.InvariantCulture;
        return string.Format(
            inv,
            "brain[{0}] source={1}({2}) loc=\"{3}\" tier1={4} ephemeral={5} fmt=v{6} epoch={7}{8}"
            + " vocab={9} articles={10} triples={11} fp={12}",
            HostLabel,
            Source,
            Resolution,
            Location,
            Tier1Version,
            Ephemeral ? "yes" : "no",
            SnapshotFormatVersion,
            IngestEpoch,
            IsStale ? $" STALE(<{EncryptedTier2Store.CurrentIngestEpoch};rebuild-from-cache)" : string.Empty,
            VocabCount,
            ArticleCount,
            GrammarTripleCount,
            Fingerprint);
    }
    /// <summary>
    /// The fingerprint changes when the version string, either count, or any triple's subject key,
    /// relation byte, verb or object key changes. With no records it covers only the version and
    /// the two counts.
    /// </summary>
    private static string ComputeFingerprint(ITier2Store tier2, string tier1Version)
    {
        ulong hash = FnvOffset;
        Mix(ref hash, tier1Version);
        Mix(ref hash, tier2.Vocab.Count.ToString(CultureInfo.InvariantCulture));
        Mix(ref hash, tier2.Articles.Count.ToString(CultureInfo.InvariantCulture));
        var recs = tier2.Grammar.Records;
        // A triple without an object ends with an empty field after its last separator.
        var lines = new string[recs.Count];
        for (int i = 0; i < recs.Count; i++)
        {
            Record r = recs[i];
            lines[i] = r.Subj.Key() + "|"
                       + ((byte)r.Relation).ToString(CultureInfo.InvariantCulture) + "|"
                       + r.Verb + "|"
                       + (r.Obj is null ? string.Empty : r.Obj.Key());
        }
        // Sorting with ordinal order makes the hash independent of the order the store returns
        // records in.
        Array.Sort(lines, StringComparer.Ordinal);
        foreach (string line in lines)
        {
            Mix(ref hash, line);
            // Folding a newline byte after each line keeps adjacent lines from merging, so
            // "ab","c" and "a","bc" hash differently.
            hash ^= (byte)'\n';
            hash *= FnvPrime;
        }
        // Always 16 lowercase hex digits, zero-padded.
        return hash.ToString("x16", CultureInfo.InvariantCulture);
    }
    private static void Mix(ref ulong hash, string s)
    {
        // Hashes the UTF-8 bytes rather than UTF-16 chars.
        foreach (byte b in Encoding.UTF8.GetBytes(s))
        {
            hash ^= b;
            hash *= FnvPrime;
        }
    }
}
