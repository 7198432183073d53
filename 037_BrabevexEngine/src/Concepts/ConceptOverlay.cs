using Brabevex.Engine.Substrate.GrammarTriples;

namespace Brabevex.Engine.Concepts;

/// <summary>
/// Concept-aware retrieval helpers built on <see cref="IConceptMap"/>.
///
/// <para>
/// <see cref="ExpandCandidateKeys"/> returns the concept keys under which a
/// query can be retrieved: every surface form the concept is bound to.
/// </para>
/// </summary>
public static class ConceptOverlay
{
    /// <summary>
    /// Expand <paramref name="surface"/> into the de-duplicated, ordered list
    /// of candidate keys to retrieve against. Includes
    /// <list type="bullet">
    /// <item><description>the original surface;</description></item>
    /// <item><description>the concept's preferred surface;</description></item>
    /// <item><description>every other surface form the concept knows about.</description></item>
    /// </list>
    /// </summary>
    public static List<string> ExpandCandidateKeys(IConceptMap map, string surface, string? lang = null)
    {
        ArgumentNullException.ThrowIfNull(map);
        ArgumentNullException.ThrowIfNull(surface);

        var ordered = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        // 1. The original surface is always the first candidate.
        var normalised = surface.Trim().ToLowerInvariant();
        // A whitespace-only surface yields an empty list without consulting the map.
        if (normalised.Length == 0) return ordered;
        AddUnique(ordered, seen, normalised);

        // 2. If the surface resolves to a concept, expand to all known surface forms.
        if (!map.TryResolve(surface, lang, out var cid) || cid.IsNone)
            return ordered;

        var preferred = map.PreferredKey(cid);
        if (!string.IsNullOrWhiteSpace(preferred))
            AddUnique(ordered, seen, preferred!.Trim().ToLowerInvariant());

        foreach (var form in map.SurfacesOf(cid))
        {
            if (string.IsNullOrWhiteSpace(form.Surface)) continue;
            AddUnique(ordered, seen, form.Surface.Trim().ToLowerInvariant());
        }

        return ordered;
    }

    /// <summary>
    /// Gather all <see cref="Brabevex.Engine.Substrate.TripleRelation.IsA"/> facts visible from
    /// any surface or language binding of the concept key.
    /// </summary>
    public static bool TryGatherIsA(IConceptMap map,
                                    Store store,
                                    string surface,
                                    string? lang,
                                    out ConceptId conceptId,
                                    out string preferredKey,
                                    out List<Record> facts)
    {
        ArgumentNullException.ThrowIfNull(map);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(surface);

        conceptId = ConceptId.None;
        preferredKey = string.Empty;
        facts = new List<Record>();

        if (!map.TryResolve(surface, lang, out conceptId) || conceptId.IsNone)
            return false;

        preferredKey = map.PreferredKey(conceptId) ?? string.Empty;

        var candidates = ExpandCandidateKeys(map, surface, lang);
        // Records are deduplicated by a hash of subject, verb, object, article and sentence,
        // because different candidate keys can return the same record. A hash collision between
        // distinct records drops one of them.
        var seenFacts = new HashSet<int>();
        foreach (var key in candidates)
        {
            foreach (var rec in store.QueryAllBySurface(key))
            {
                if (rec.Relation != Brabevex.Engine.Substrate.TripleRelation.IsA) continue;
                // A missing object is hashed as empty.
                var fp = HashCode.Combine(rec.Subj.Key(), rec.Verb, rec.Obj?.Key() ?? string.Empty,
                                          rec.ArticleId, rec.SentenceIdx);
                if (!seenFacts.Add(fp)) continue;
                facts.Add(rec);
            }
        }

        // Returns false when the concept resolves but no IsA fact is found; conceptId and
        // preferredKey are still set.
        return facts.Count > 0;
    }

    private static void AddUnique(List<string> keys, HashSet<string> seen, string key)
    {
        if (key.Length == 0) return;
        if (seen.Add(key))
            keys.Add(key);
    }
}
