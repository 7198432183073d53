/*
 * Indexes the store's Did records by lowercased verb and object head key, either as head-to-verbs
 * profiles or as verb-to-heads sets, with an optional predicate that can filter records before
 * indexing. Build scans every record and yields the profiles that Similarity and IsSparsePair
 * read. BuildByVerb scans every record the other way round, while BuildByVerbFor visits only the
 * records that the store's ByVerb index lists for the requested verbs. Similarity scores two heads
 * by the Jaccard overlap of their verb sets, and IsSparsePair flags pairs where a profile is
 * missing or both profiles are small.
 */
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.GrammarTriples;

namespace Brabevex.Engine.Compare;

public static class VerbProfiles
{
    /// <summary>
    /// Maps each object head key to the distinct lowercased verbs that Did records use with it.
    /// Records with an empty verb or an empty head are skipped, so no profile is ever empty.
    /// </summary>
    public static Dictionary<string, HashSet<string>> Build(Store store)
    {
        ArgumentNullException.ThrowIfNull(store);
        var byHead = new Dictionary<string, HashSet<string>>();
        foreach (var r in store.Records)
        {
            if (r.Relation != TripleRelation.Did) continue;
            if (string.IsNullOrEmpty(r.Verb)) continue;
            var head = ComparatorHelpers.ObjHeadKey(r);
            if (head.Length == 0) continue;
            if (!byHead.TryGetValue(head, out var set))
            {
                set = new HashSet<string>();
                byHead[head] = set;
            }
            set.Add(r.Verb.ToLowerInvariant());
        }
        return byHead;
    }

    /// <summary>
    /// Inverse of Build: each lowercased verb maps to the head keys it takes. A null admit
    /// predicate admits every Did record.
    /// </summary>
    public static Dictionary<string, HashSet<string>> BuildByVerb(Store store, Func<Record, bool>? admit = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        var byVerb = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        foreach (var r in store.Records)
        {
            if (r.Relation != TripleRelation.Did) continue;
            if (string.IsNullOrEmpty(r.Verb)) continue;
            if (admit is not null && !admit(r)) continue;
            var head = ComparatorHelpers.ObjHeadKey(r);
            if (head.Length == 0) continue;
            var verbKey = r.Verb.ToLowerInvariant();
            if (!byVerb.TryGetValue(verbKey, out var set))
            {
                set = new HashSet<string>(StringComparer.Ordinal);
                byVerb[verbKey] = set;
            }
            set.Add(head);
        }
        return byVerb;
    }

    public static Dictionary<string, HashSet<string>> BuildByVerbFor(
        Store store, IEnumerable<string> verbs, Func<Record, bool>? admit = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(verbs);
        var byVerb = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var raw in verbs)
        {
            if (string.IsNullOrEmpty(raw)) continue;
            var verbKey = raw.ToLowerInvariant();
            // Verbs that differ only in case collapse here, so each index list is scanned once.
            if (!seen.Add(verbKey)) continue;
            if (!store.ByVerb.TryGetValue(verbKey, out var indices)) continue;
            foreach (var idx32 in indices)
            {
                int idx = (int)idx32;
                // Skips indices past the end of the record list; comparing as unsigned also skips
                // any index that became negative in the int cast.
                if ((long)(uint)idx >= store.Records.Count) continue;
                var r = store.Records[idx];
                if (r.Relation != TripleRelation.Did) continue;
                if (admit is not null && !admit(r)) continue;
                var head = ComparatorHelpers.ObjHeadKey(r);
                if (head.Length == 0) continue;
                // The key comes from the record's own verb rather than the requested string, so
                // the keys match those BuildByVerb produces.
                var slot = r.Verb.ToLowerInvariant();
                if (!byVerb.TryGetValue(slot, out var set))
                {
                    set = new HashSet<string>(StringComparer.Ordinal);
                    byVerb[slot] = set;
                }
                set.Add(head);
            }
        }
        return byVerb;
    }

    public static double Similarity(
        string headA,
        string headB,
        IReadOnlyDictionary<string, HashSet<string>> verbProfiles)
    {
        ArgumentNullException.ThrowIfNull(verbProfiles);
        if (headA.Length == 0 || headB.Length == 0) return 0.0;
        // Self-pair (sense-collapse context: two senses of one surface
        // resolved to the same head key via Knows). Identity is the
        // strongest possible similarity; we pin to 1.0 rather than
        // computing Jaccard-of-self (which technically equals 1.0 too,
        // but only when both profiles are non-empty — short-circuiting
        // avoids the empty-profile edge case dropping us to 0.0).
        if (headA == headB) return 1.0;
        if (!verbProfiles.TryGetValue(headA, out var a) || a.Count == 0) return 0.0;
        if (!verbProfiles.TryGetValue(headB, out var b) || b.Count == 0) return 0.0;

        // Jaccard overlap: for a = {found, led} and b = {led, wrote, ran}, intersect is 1 and
        // union is 2 + 3 − 1 = 4, giving 0.25.
        int intersect = 0;
        foreach (var v in a)
            if (b.Contains(v)) intersect++;
        int union = a.Count + b.Count - intersect;
        return union == 0 ? 0.0 : (double)intersect / union;
    }

    /// <summary>
    /// True when either head has no verb profile, or when both heads have
    /// sparse verb profiles (≤ 2 distinct DID verbs).
    /// </summary>
    public static bool IsSparsePair(
        string headA, string headB,
        IReadOnlyDictionary<string, HashSet<string>> verbProfiles)
    {
        ArgumentNullException.ThrowIfNull(verbProfiles);
        if (!verbProfiles.TryGetValue(headA, out var a) || a.Count == 0) return true;
        if (!verbProfiles.TryGetValue(headB, out var b) || b.Count == 0) return true;
        // For example, profiles of 2 and 3 verbs are not sparse, but profiles of 1 and 2 verbs
        // are.
        return a.Count <= 2 && b.Count <= 2;
    }
}
