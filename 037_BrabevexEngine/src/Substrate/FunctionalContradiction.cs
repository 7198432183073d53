using Brabevex.Engine.Language;

namespace Brabevex.Engine.Substrate;

/// <summary>
/// Resolves assertions that share a subject, a relation and a predicate sense but disagree:
/// the strongest asserter wins, and every weaker one is retracted from both the strength store
/// and the grammar store.
/// </summary>
public static class FunctionalContradiction
{
    /// <summary>
    /// The PREDICATE-SENSE of a grammar fact — its verb, or, with no verb, the first
    /// modifier of its joined modifier list.
    /// </summary>
    public static string PredicateCue(Brabevex.Engine.Substrate.GrammarTriples.Record r)
    {
        ArgumentNullException.ThrowIfNull(r);
        // A record with an empty verb falls back to its first modifier, so a verbless fact such as
        // "X is red" still gets a sense cue.
        return r.Verb.Length > 0 ? r.Verb : FirstModifier(r.ModifiersJoined);
    }

    /// <summary>
    /// The cue from a <see cref="Triple"/> — its verb where it has one, else its first
    /// modifier, else empty.
    /// </summary>
    public static string PredicateCue(Triple t)
    {
        ArgumentNullException.ThrowIfNull(t);
        return t.Verb.Length > 0
            ? t.Verb
            : (t.Modifiers.Count > 0 ? t.Modifiers[0] : string.Empty);
    }

    private static string FirstModifier(string modifiersJoined)
    {
        // Null or empty joined modifiers give an empty cue rather than throwing.
        if (string.IsNullOrEmpty(modifiersJoined)) return string.Empty;
        // With no bar the whole string is one modifier; "red|big" yields "red".
        var bar = modifiersJoined.IndexOf('|');
        return bar < 0 ? modifiersJoined : modifiersJoined[..bar];
    }

    /// <summary>
    /// **The decision, as a pure function** — given every competing asserter with its
    /// strength, split them into (winner, retracted). The STRONGEST asserter wins; every
    /// other one is retracted. Ties → first in enumeration order wins. With no competitors
    /// the winner is null.
    /// </summary>
    public static (string Winner, IReadOnlyList<string> Retracted) Resolve(
        IReadOnlyList<(string EdgeKey, double Strength)> competitors)
    {
        ArgumentNullException.ThrowIfNull(competitors);
        // Zero or one competitor retracts nothing, so a lone asserter is never removed.
        if (competitors.Count <= 1)
            return (competitors.Count == 1 ? competitors[0].EdgeKey : null!, Array.Empty<string>());

        // Only a strictly greater strength displaces the current winner, which is why the first of
        // several equal strengths wins.
        var winner = competitors[0];
        for (int i = 1; i < competitors.Count; i++)
            if (competitors[i].Strength > winner.Strength) winner = competitors[i];

        var retracted = new List<string>(competitors.Count - 1);
        // Losers are picked by key, not by position, so a key repeated in the list is kept every
        // time it equals the winner's.
        foreach (var c in competitors)
            if (!string.Equals(c.EdgeKey, winner.EdgeKey, StringComparison.Ordinal)) retracted.Add(c.EdgeKey);
        return (winner.EdgeKey, retracted);
    }

    /// <summary>
    /// **The actuator** — resolves the same-cue competitors under <paramref
    /// name="subjRelPrefix"/>, then RETRACTS the losers — both their strengths
    /// (`FactStrengthStore.Remove`) and their grammar triples — and returns the removed
    /// edge keys.
    /// </summary>
    public static IReadOnlyList<string> ResolveAndRetract(
        FactStrengthStore strengths,
        Brabevex.Engine.Substrate.GrammarTriples.Store grammar,
        string subjRelPrefix,
        string cue,
        Brabevex.Engine.Language.ILanguage language,
        ulong nowUnix)
    {
        // Competitors are gathered and decided before any removal, so retracting one loser cannot
        // change who else competes.
        var winnerAndRetracted = Resolve(SameCueCompetitors(
            strengths, grammar, subjRelPrefix, cue, language, nowUnix));
        var retracted = winnerAndRetracted.Retracted;
        foreach (var key in retracted)
        {
            // Strength and grammar triples are removed together; removing only one would leave a
            // fact with no strength, or a strength with no fact.
            strengths.Remove(key);
            RetractTriplesForEdge(grammar, key, cue, language);
        }
        return retracted;
    }

    /// <summary>
    /// Enumerates the *same-sense* competitors under one subject|relation prefix: the
    /// asserters whose PREDICATE-SENSE cue matches <paramref name="cue"/>, each with its
    /// current strength. An edge with private provenance is lifted far above any other.
    /// </summary>
    public static IReadOnlyList<(string EdgeKey, double Strength)> SameCueCompetitors(
        FactStrengthStore strengths,
        Brabevex.Engine.Substrate.GrammarTriples.Store grammar,
        string subjRelPrefix,
        string cue,
        Brabevex.Engine.Language.ILanguage language,
        ulong nowUnix)
    {
        ArgumentNullException.ThrowIfNull(strengths);
        ArgumentNullException.ThrowIfNull(grammar);
        ArgumentNullException.ThrowIfNull(cue);
        ArgumentNullException.ThrowIfNull(language);
        var pref = strengths.EdgesWithPrefix(subjRelPrefix, nowUnix);
        // An empty prefix match means no competitors, and the grammar store is not scanned at all.
        if (pref.Count == 0) return Array.Empty<(string, double)>();

        // Enumerate grammar triples ONLY for the edges the strength store knows, and
        // key each one through `FactEdgeKey.Of`, so the cue is a join on the same key.
        var edgeKeys = new HashSet<string>(pref.Select(e => e.Item1), StringComparer.Ordinal);
        // Subjects are gathered case-insensitively, so "Paris" and "paris" cost one grammar query,
        // not two.
        var subjects = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var k in edgeKeys)
        {
            int bar = k.IndexOf('|');
            // bar > 0 skips keys that begin with a bar or have none, since those give no subject
            // to query.
            if (bar > 0) subjects.Add(k[..bar]);
        }
        var cueByEdge = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        foreach (var subj in subjects)
        {
            // A record can be found by both surface and head; the per-edge set of cues absorbs the
            // duplicate.
            foreach (var rec in grammar.QueryAllBySurface(subj).Concat(grammar.QueryByHead(subj)))
            {
                var key = Brabevex.Engine.Substrate.GrammarTriples.FactEdgeKey.Of(language, rec);
                // Records whose key the strength store does not know are dropped, so only tracked
                // edges can compete.
                if (!edgeKeys.Contains(key)) continue;
                if (!cueByEdge.TryGetValue(key, out var cues))
                    cueByEdge[key] = cues = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                cues.Add(PredicateCue(rec));
            }
        }
        var competitors = new List<(string, double)>();
        foreach (var e in pref)
        {
            // An edge is kept only if one of its triples carries this cue; an edge in another
            // sense never competes here.
            if (!cueByEdge.TryGetValue(e.Item1, out var cues) || !cues.Contains(cue)) continue;
            double strength = e.Item2;
            if (FactPrecedence.EdgeHasPrivateProvenance(grammar, e.Item1, language))
                strength += 1e9;
            competitors.Add((e.Item1, strength));
        }
        return competitors;
    }

    /// <summary>
    /// Removes, from the grammar store, the triple(s) whose PREDICATE-SENSE cue and
    /// FactEdgeKey together identify the contradicted slot, so retraction cannot take out
    /// a same-key fact in a different predicate sense.
    /// </summary>
    private static void RetractTriplesForEdge(
        Brabevex.Engine.Substrate.GrammarTriples.Store grammar,
        string edgeKey,
        string cue,
        Brabevex.Engine.Language.ILanguage language)
    {
        // Matching on both key and cue keeps a same-key fact in a different sense.
        grammar.RemoveRecords(r =>
            string.Equals(Brabevex.Engine.Substrate.GrammarTriples.FactEdgeKey.Of(language, r), edgeKey, StringComparison.Ordinal)
            && string.Equals(PredicateCue(r), cue, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Removes, from the grammar store, the triple(s) matching the <c>subj|rel|obj</c>
    /// components of the contradicted edge key; an absent object is matched as "∅".
    /// </summary>
    public static void RetractTriplesForEdge(
        Brabevex.Engine.Substrate.GrammarTriples.Store grammar,
        string edgeKey)
    {
        ArgumentNullException.ThrowIfNull(grammar);
        ArgumentNullException.ThrowIfNull(edgeKey);
        var parts = edgeKey.Split('|');
        // A key with fewer than two parts names no relation, so nothing is removed.
        if (parts.Length < 2) return;
        var subj = parts[0];
        var rel = parts[1];
        // A two-part key stands for an edge with no object, matched by the "∅" sentinel on both
        // sides.
        var obj = parts.Length > 2 ? parts[2] : "∅";
        grammar.RemoveRecords(r =>
            string.Equals(r.Subj.Surface, subj, StringComparison.OrdinalIgnoreCase)
            && r.Relation.ToString() == rel
            && string.Equals(r.Obj?.Surface ?? "∅", obj, StringComparison.OrdinalIgnoreCase));
    }
}
