/*
 * Finds how entities, each named by a set of substrate keys, connect through the grammar store's
 * triples. Relate queries the store with each side's keys and reports two things: direct edges,
 * where a record from one side has an object naming the other side, and shared traits, where both
 * sides point the same relation and verb at an outside object. CommonTraits runs the same
 * outward-trait filter over any number of entities and intersects the results. Key matching is
 * case-insensitive, and records, edges and traits are deduplicated, so repeated keys add nothing.
 */
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.GrammarTriples;

namespace Brabevex.Engine.Reason.Thinking;

public static class EntityRelator
{
    public sealed record Result(
        IReadOnlyList<Edge> DirectEdges,
        IReadOnlyList<SharedTrait> SharedTraits)
    {
        /// <summary>
        /// A single direct edge counts as a connection even when no trait is shared.
        /// </summary>
        public bool HasConnection => DirectEdges.Count > 0 || SharedTraits.Count > 0;
    }

    /// <summary>
    /// Surfaces are taken as stored in the matched record, so their casing follows that record.
    /// </summary>
    public sealed record Edge(
        string SubjectSurface,
        TripleRelation Relation,
        string Verb,
        string ObjectSurface,
        Source Provenance);

    /// <summary>
    /// The verb and object surface come from the first side's record, so casing follows that side.
    /// </summary>
    public sealed record SharedTrait(TripleRelation Relation, string Verb, string ObjectSurface);

    public static Result Relate(
        Store grammar,
        IReadOnlyCollection<string> keysA,
        IReadOnlyCollection<string> keysB)
    {
        ArgumentNullException.ThrowIfNull(grammar);
        ArgumentNullException.ThrowIfNull(keysA);
        ArgumentNullException.ThrowIfNull(keysB);

        // Case-insensitive sets let a key like "Fido" in keysA match an object key or surface
        // "fido".
        var setA = new HashSet<string>(keysA, StringComparer.OrdinalIgnoreCase);
        var setB = new HashSet<string>(keysB, StringComparer.OrdinalIgnoreCase);

        var recordsA = SubjectRecords(grammar, keysA);
        var recordsB = SubjectRecords(grammar, keysB);

        // Direct edges: A predicate whose object resolves to a key of B, or vice versa.
        var edges = new List<Edge>();
        // One seen-set spans both directions, so a triple reached through both sides' records is
        // reported once. The key ignores the relation, so triples that differ only by relation
        // keep the first.
        var seenEdges = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        CollectDirectEdges(recordsA, setB, edges, seenEdges);
        CollectDirectEdges(recordsB, setA, edges, seenEdges);

        var shared = SharedTraits(recordsA, recordsB, setA, setB);
        return new Result(edges, shared);
    }

    /// <summary>
    /// Traits common to every entity in <paramref name="keysPerEntity"/> — the slot-3
    /// intersection (<c>A,B,C.</c>). Each element lists the substrate keys naming one
    /// entity; an outward trait counts only when present in all of them. Returns the
    /// shared traits in the first entity's outward order (earliest-learned first),
    /// deduplicated; empty when fewer than two entities are supplied.
    /// </summary>
    public static IReadOnlyList<SharedTrait> CommonTraits(
        Store grammar,
        IReadOnlyList<IReadOnlyCollection<string>> keysPerEntity)
    {
        ArgumentNullException.ThrowIfNull(grammar);
        ArgumentNullException.ThrowIfNull(keysPerEntity);
        if (keysPerEntity.Count < 2)
        {
            return Array.Empty<SharedTrait>();
        }

        var allKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var keys in keysPerEntity)
        {
            foreach (var k in keys)
            {
                allKeys.Add(k);
            }
        }

        // Null means no entity has been processed yet; the first entity's traits seed the
        // intersection.
        Dictionary<string, (TripleRelation Relation, string Verb, string Object)>? common = null;
        foreach (var keys in keysPerEntity)
        {
            var self = new HashSet<string>(keys, StringComparer.OrdinalIgnoreCase);
            // Objects naming any listed entity are excluded, not only the current one. With Rex,
            // Fido and Spot, a trait "likes Fido" can never be common.
            var traits = OutwardTraits(SubjectRecords(grammar, keys), self, allKeys);
            if (common is null)
            {
                common = traits;
                continue;
            }

            // The intersection keeps the first entity's (earliest-learned) order.
            var narrowed = new Dictionary<string, (TripleRelation, string, string)>(StringComparer.Ordinal);
            foreach (var kv in common)
            {
                if (traits.ContainsKey(kv.Key))
                {
                    narrowed[kv.Key] = kv.Value;
                }
            }

            common = narrowed;
            // Once the intersection is empty it cannot grow again, so the remaining entities are
            // skipped.
            if (common.Count == 0)
            {
                break;
            }
        }

        var shared = new List<SharedTrait>();
        // Non-null here because at least two entities passed the count check and the first always
        // sets common.
        foreach (var (relation, verb, obj) in common!.Values)
        {
            shared.Add(new SharedTrait(relation, verb, obj));
        }

        return shared;
    }

    /// <summary>
    /// Records from each key's query are kept in first-found order. A record found under two keys
    /// is kept once, judged by the record's own equality.
    /// </summary>
    private static List<Record> SubjectRecords(Store grammar, IReadOnlyCollection<string> keys)
    {
        var records = new HashSet<Record>();
        var ordered = new List<Record>();
        foreach (var key in keys)
        {
            foreach (var record in grammar.Query(key))
            {
                if (records.Add(record))
                {
                    ordered.Add(record);
                }
            }
        }

        return ordered;
    }

    private static void CollectDirectEdges(
        List<Record> subjectRecords,
        HashSet<string> otherKeys,
        List<Edge> edges,
        HashSet<string> seenEdges)
    {
        foreach (var record in subjectRecords)
        {
            if (record.Obj is not { } obj || !Matches(obj, otherKeys))
            {
                continue;
            }

            // The separator keeps "a b"+"c" distinct from "a"+"b c". Lowercasing collapses
            // case-only variants of the same triple.
            var dedupe = record.Subj.Surface + "\u0001" + record.Verb + "\u0001" + obj.Surface;
            if (seenEdges.Add(dedupe.ToLowerInvariant()))
            {
                edges.Add(new Edge(record.Subj.Surface, record.Relation, record.Verb, obj.Surface, record.Provenance));
            }
        }
    }

    private static IReadOnlyList<SharedTrait> SharedTraits(
        List<Record> recordsA,
        List<Record> recordsB,
        HashSet<string> setA,
        HashSet<string> setB)
    {
        // Each side is filtered against both key sets, so objects naming either entity become
        // direct edges, never shared traits.
        var outwardA = OutwardTraits(recordsA, setA, setB);
        var outwardB = OutwardTraits(recordsB, setB, setA);

        var shared = new List<SharedTrait>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (key, trait) in outwardA)
        {
            if (!outwardB.ContainsKey(key))
            {
                continue;
            }

            if (!seen.Add(key))
            {
                continue;
            }

            shared.Add(new SharedTrait(trait.Relation, trait.Verb, trait.Object));
        }

        return shared;
    }

    private static Dictionary<string, (TripleRelation Relation, string Verb, string Object)> OutwardTraits(
        List<Record> records,
        HashSet<string> selfKeys,
        HashSet<string> partnerKeys)
    {
        var traits = new Dictionary<string, (TripleRelation, string, string)>(StringComparer.Ordinal);
        foreach (var record in records)
        {
            if (record.Obj is not { } obj)
            {
                continue;
            }

            var objKey = ObjKey(obj);
            // Both the object's key and its surface are checked, because either may be how the
            // entity's keys name it.
            if (selfKeys.Contains(objKey) || partnerKeys.Contains(objKey))
            {
                continue;
            }

            if (selfKeys.Contains(obj.Surface) || partnerKeys.Contains(obj.Surface))
            {
                continue;
            }

            // For a relation with byte value 2, verb "Likes" and object key "bone", the key is 2,
            // likes and bone joined by the separator. Verb case is ignored here.
            var traitKey = (byte)record.Relation + "\u0001" + record.Verb.ToLowerInvariant() + "\u0001" + objKey;
            // TryAdd keeps the first record's verb and surface when later records repeat the same
            // trait.
            traits.TryAdd(traitKey, (record.Relation, record.Verb, obj.Surface));
        }

        return traits;
    }

    /// <summary>
    /// The set's case-insensitive comparer applies to both the key and the surface check.
    /// </summary>
    private static bool Matches(EntityRef obj, HashSet<string> keys) =>
        keys.Contains(obj.Key()) || keys.Contains(obj.Surface);

    private static string ObjKey(EntityRef obj) => obj.Key();
}
