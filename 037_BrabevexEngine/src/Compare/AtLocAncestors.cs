/*
 * Derives extra location records for one subject. It seeds a breadth-first walk with the subject's
 * containment records whose objects look like capitalised place names, and follows the store
 * upward to the places containing those places. Each ancestor it finds is re-attributed to the
 * subject with the verb "in". Direct records using another spatial verb are also returned,
 * rewritten to "in".
 */
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.GrammarTriples;

namespace Brabevex.Engine.Compare;

public static class AtLocAncestors
{
    /// <summary>
    /// Seeds enter at depth 1, and only entries below this depth are expanded, so ancestors are
    /// added at depths 2 and 3. For a subject in Paris, Paris in France adds France at depth 2,
    /// France in Europe adds Europe at depth 3, and Europe is never expanded.
    /// </summary>
    private const byte MaxDepth = 3;

    public static bool IsSpatialPreposition(string verb)
        => verb.ToLowerInvariant() is "in" or "at" or "on" or "within" or "inside" or "near";

    public static bool IsContainmentRecord(Record r)
    {
        if (r.Relation != TripleRelation.AtLoc) return false;
        if (IsSpatialPreposition(r.Verb)) return true;
        if (!string.Equals(r.Verb, "of", StringComparison.OrdinalIgnoreCase)) return false;
        if (r.Obj is null) return false;
        return r.Obj.Surface.Length > 0 && char.IsUpper(r.Obj.Surface[0]);
    }

    public static bool AtlocObjIsPropernounPlace(EntityRef obj)
    {
        ArgumentNullException.ThrowIfNull(obj);
        string surface = obj.Surface.Trim();
        if (surface.Length == 0) return false;
        // Only the last space-separated word is tested, so "the old Harbour" passes on "Harbour"
        // and "New york" fails on "york".
        int spaceIdx = surface.LastIndexOf(' ');
        string head = spaceIdx < 0 ? surface : surface.Substring(spaceIdx + 1);
        if (head.Length == 0) return false;
        if (!char.IsUpper(head[0])) return false;
        foreach (char ch in head) if (!char.IsDigit(ch)) return true;
        return false;
    }

    public static List<Record> Build(Store store, IReadOnlyList<Record> subjRecords)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(subjRecords);

        var result = new List<Record>();
        if (subjRecords.Count == 0) return result;
        EntityRef subjRef = subjRecords[0].Subj;

        var visited = new HashSet<string>();
        var queue = new Queue<(string Key, byte Depth)>();
        foreach (Record r in subjRecords)
        {
            if (!IsContainmentRecord(r)) continue;
            if (r.Obj is null) continue;
            if (!AtlocObjIsPropernounPlace(r.Obj)) continue;
            string objKey = r.Obj.Key();
            // Seeds are marked visited before the walk, so a parent pointing back to a direct
            // location is never added again as an ancestor.
            if (!visited.Add(objKey)) continue;
            queue.Enqueue((objKey, 1));
        }

        while (queue.Count > 0)
        {
            (string Key, byte Depth) cur = queue.Dequeue();
            if (cur.Depth >= MaxDepth) continue;
            foreach (Record parent in store.Query(cur.Key, null))
            {
                if (!IsContainmentRecord(parent)) continue;
                if (parent.Obj is null) continue;
                if (!AtlocObjIsPropernounPlace(parent.Obj)) continue;
                int spIdx = parent.Obj.Surface.LastIndexOf(' ');
                string parentHead = (spIdx < 0 ? parent.Obj.Surface : parent.Obj.Surface.Substring(spIdx + 1)).ToLowerInvariant();
                // These catch-all heads are neither added nor queued, so nothing above them is
                // searched.
                if (parentHead is "world" or "earth" or "universe" or "globe") continue;
                string ancestorKey = parent.Obj.Key();
                if (!visited.Add(ancestorKey)) continue;
                Record synth = parent with { Subj = subjRef, Verb = "in" };
                result.Add(synth);
                queue.Enqueue((ancestorKey, (byte)(cur.Depth + 1)));
            }
        }

        foreach (Record src in subjRecords)
        {
            if (!IsContainmentRecord(src)) continue;
            if (src.Obj is null) continue;
            if (!AtlocObjIsPropernounPlace(src.Obj)) continue;
            // Direct "in" records are skipped because the input already holds them, which leaves
            // every containment record in the result with the verb "in".
            if (string.Equals(src.Verb, "in", StringComparison.OrdinalIgnoreCase)) continue;
            Record canonical = src with { Verb = "in" };
            result.Add(canonical);
        }

        return result;
    }
}
