/*
 * Answers typed questions over a triple Store: whether one kind reaches another through isa edges,
 * explicit negations, ancestor and descendant sets, raw subject records, and filtered location and
 * action lookups. IsaTargets is the shared one-hop expansion used by both IsKindOf and Ancestors.
 * It looks up every singular/plural variant of a key, so "bird" and "birds" reach the same edges.
 * Location and action queries first take candidate record indices from one of the store's subject,
 * verb or object indexes. They then filter by relation, keys, RecordQuality and, for actions,
 * supersession, and stop at 64 results.
 */
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.GrammarTriples;
using Brabevex.Engine.Language;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Reason;

/// <summary>
/// Typed inference over <see cref="Store"/> (L7). Traverses <c>isa</c> chains and attribute edges.
/// </summary>
public static class GrammarReasoner
{
    /// <summary>Default depth budget for <c>isa</c> chain traversal.</summary>
    public const int DefaultMaxDepth = 8;

    /// <summary>
    /// Final gate in QueryLocations and QueryActionInner; a record must pass it even when every key
    /// filter matches.
    /// </summary>
    public static bool RecordIsHighQuality(Record record, Vocab.Vocab vocab, ILanguage language) =>
        RecordQuality.RecordIsHighQuality(record, vocab, language);

    /// <summary>
    /// Mirrors Native <c>GrammarReasoner.IsKindOf</c> — BFS over <c>isa</c> edges from <paramref name="subjKey"/>
    /// following objects until <paramref name="goalKey"/> appears.
    /// </summary>
    public static IReadOnlyList<ChainStep>? IsKindOf(Store store, Vocab.Vocab vocab, string subjKey, string goalKey, int? maxDepth = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(vocab);
        ArgumentNullException.ThrowIfNull(subjKey);
        ArgumentNullException.ThrowIfNull(goalKey);

        // The budget counts isa hops, so maxDepth 0 never expands the subject and only the
        // equal-keys case below can succeed.
        int budget = maxDepth ?? DefaultMaxDepth;

        // Equal keys give an empty chain, meaning found in zero steps, while null means not found.
        // The test ignores case but not plural form, so "bird" against "birds" still goes through
        // the search.
        if (string.Equals(subjKey, goalKey, StringComparison.OrdinalIgnoreCase))
            return Array.Empty<ChainStep>();

        string goal = goalKey.ToLowerInvariant();
        string subj = subjKey.ToLowerInvariant();

        // Maps each discovered key to its predecessor and the index of the edge record, and
        // doubles as the visited set. The subject's own self-link entry is never read, because
        // reconstruction stops once it reaches the subject.
        var prev = new Dictionary<string, (string Key, uint RecIdx)>(StringComparer.Ordinal);
        var frontier = new Queue<(string Key, int Depth)>();
        frontier.Enqueue((subj, 0));
        prev[subj] = (subj, 0);

        while (frontier.Count > 0)
        {
            var (cur, depth) = frontier.Dequeue();
            // Keys at the budget depth are dequeued but not expanded, so a returned chain has at
            // most budget edges. With budget 8, targets found while expanding depth-7 keys sit at
            // depth 8 and can still match the goal.
            if (depth >= budget)
                continue;

            foreach (var (targetSurface, recIdx) in IsaTargets(store, vocab, cur))
            {
                string tnorm = targetSurface.ToLowerInvariant();
                // The visited test uses the exact lowercased key, so "cat" and "cats" can both be
                // visited as separate keys.
                if (prev.ContainsKey(tnorm))
                    continue;

                prev[tnorm] = (cur, recIdx);

                // The goal is tested when a key is discovered, not when it is dequeued, so the
                // first hit in breadth-first order returns a shortest chain.
                if (KindKeysMatch(tnorm, goal))
                {
                    var rev = new List<ChainStep>();
                    string at = tnorm;
                    // Walks predecessor links back to a key that matches the subject, with plural
                    // variants counted. For dog isa mammal and mammal isa animal, with goal
                    // animal, it collects mammal→animal and then dog→mammal, and Reverse puts them
                    // in forward order. The budget+2 count is a hard stop on the walk.
                    while (!KindKeysMatch(at, subj))
                    {
                        var (pk, ri) = prev[at];
                        var rec = store.Records[(int)ri];
                        rev.Add(new ChainStep(pk, at, rec));
                        at = pk;
                        if (rev.Count > budget + 2)
                            break;
                    }
                    rev.Reverse();
                    return rev;
                }

                frontier.Enqueue((tnorm, depth + 1));
            }
        }

        // The search ran out of frontier within the budget without reaching the goal.
        return null;
    }

    /// <summary>
    /// Targets of asserted <c>isa</c> edges from <paramref name="subjKey"/> — mirrors BFS expansion
    /// (skips superseded edges and long hyp chains).
    /// </summary>
    public static List<(string Surface, uint RecIdx)> IsaTargets(Store store, Vocab.Vocab vocab, string subjKey)
    {
        var outs = new List<(string, uint)>();
        // A record can be listed under more than one variant key, so this keeps each record index
        // to one output entry.
        var recSeenIdx = new HashSet<uint>();

        // `subjKey` may be `fish`/`fishes` or `bird`/`birds` — match on any plural-surface variant.
        foreach (var sv in KindKeyVariants(subjKey))
        {
            if (!store.BySubj.TryGetValue(sv, out var idxs))
                continue;
            foreach (uint ri in idxs)
            {
                if (!recSeenIdx.Add(ri))
                    continue;
                // Out-of-range indices in the subject index are skipped rather than thrown on.
                if ((long)ri >= store.Records.Count)
                    continue;

                var rec = store.Records[(int)ri];
                if (rec.Relation != TripleRelation.IsA || rec.Obj is null)
                    continue;
                // Edges that another fact supersedes for answering are not followed.
                if (FactPrecedence.IsSupersededForAnswer(store, rec))
                    continue;

                // The target is the trimmed, lowercased surface, with a fallback to the object's
                // key when the surface is blank.
                string tnorm = rec.Obj.Surface.Trim().ToLowerInvariant();
                if (tnorm.Length == 0)
                    tnorm = rec.Obj.Key();
                // A target is dropped only when both its surface and its key look junk, so either
                // readable form keeps the edge.
                if (IsJunkIsaTarget(tnorm, vocab) && IsJunkIsaTarget(rec.Obj.Key(), vocab))
                    continue;

                // Targets longer than four words are dropped as not naming a kind.
                int wc = tnorm.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
                if (wc > 4)
                    continue;

                outs.Add((tnorm, ri));
            }
        }

        return outs;
    }

    /// <summary>
    /// All key forms worth indexing <paramref name="key"/> under: the key itself plus its
    /// singular/plural counterpart (<c>fish</c> ↔ <c>fishes</c>, <c>bird</c> ↔ <c>birds</c>).
    /// Short-circuits for multi-word keys or SVO sentence keys (which should match exactly).
    /// Mirrors Native <c>GrammarReasoner.KindKeyVariants</c>.
    /// </summary>
    internal static IEnumerable<string> KindKeyVariants(string key)
    {
        // Empty or whitespace keys yield nothing, so callers looping over variants do no lookups.
        if (string.IsNullOrWhiteSpace(key))
            yield break;
        string lower = key.ToLowerInvariant();
        // The lowercased key itself always comes first.
        yield return lower;
        // Short or multi-word keys yield only themselves.
        if (lower.Length < 3 || lower.Contains(' '))
            yield break;
        // A trailing s, unless the key ends in ss, us or is, is stripped: "birds" yields "birds"
        // then "bird". Every other key gets an s appended: "cat" yields "cat" then "cats".
        if (lower.EndsWith('s') && !lower.EndsWith("ss", StringComparison.Ordinal) && !lower.EndsWith("us", StringComparison.Ordinal) && !lower.EndsWith("is", StringComparison.Ordinal))
        {
            yield return lower[..^1];
            yield break;
        }
        yield return lower + "s";
    }

    /// <summary>
    /// Returns the first NotIsA record under any subject variant whose object matches the goal by
    /// kind key or by surface, in variant then index order. Supersession is not checked here.
    /// </summary>
    public static Record? ExplicitlyNotA(Store store, string subjKey, string goalKey)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(subjKey);
        ArgumentNullException.ThrowIfNull(goalKey);

        string goal = goalKey.ToLowerInvariant();
        foreach (var sv in KindKeyVariants(subjKey))
        {
            if (!store.BySubj.TryGetValue(sv, out var idxs))
                continue;

            foreach (uint ri in idxs)
            {
                if ((long)ri >= store.Records.Count)
                    continue;

                var rec = store.Records[(int)ri];
                if (rec.Relation == TripleRelation.NotIsA)
                {
                    if (rec.Obj is not null && (KindKeysMatch(rec.Obj.Key(), goal)
                        || string.Equals(rec.Obj.Surface, goalKey, StringComparison.OrdinalIgnoreCase)))
                    {
                        return rec;
                    }
                }
            }
        }

        return null;
    }

    /// <summary>All ancestors via isa with their hop distance (bounded depth-first walk; not sorted by distance).</summary>
    public static List<(string Key, int Distance)> Ancestors(Store store, Vocab.Vocab vocab, string subjKey, int? maxDepth = null)
    {
        // Depth-first walk with a stack; the start key is included at distance 0.
        int budget = maxDepth ?? DefaultMaxDepth;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        string start = subjKey.ToLowerInvariant();
        seen.Add(start);
        // A key's distance is the hop count along the path that first reached it. Because each key
        // is marked seen when discovered, later and shorter paths do not update it.
        var outList = new List<(string, int)> { (start, 0) };
        var stack = new Stack<(string, int)>();
        stack.Push((start, 0));

        while (stack.Count > 0)
        {
            var (cur, d) = stack.Pop();
            // Keys at the budget depth are listed but not expanded.
            if (d >= budget)
                continue;

            foreach (var (targetSurface, _) in IsaTargets(store, vocab, cur))
            {
                string tnorm = targetSurface.ToLowerInvariant();
                if (!seen.Add(tnorm))
                    continue;
                outList.Add((tnorm, d + 1));
                stack.Push((tnorm, d + 1));
            }
        }

        return outList;
    }

    /// <summary>Keys that directly or transitively hold an isa edge to goal (bounded walk + visited set).</summary>
    public static List<(string Key, int Distance)> Descendants(Store store, string goalKey, int? maxDepth = null)
    {
        // Walks isa edges backwards through the ByObj index, looking up the exact lowercased key
        // with no plural variants. Unlike IsaTargets, it applies no supersession or junk-target
        // filter.
        int budget = maxDepth ?? DefaultMaxDepth;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        string goalNorm = goalKey.ToLowerInvariant();
        seen.Add(goalNorm);
        var outList = new List<(string, int)> { (goalNorm, 0) };
        var stack = new Stack<(string, int)>();
        stack.Push((goalNorm, 0));

        while (stack.Count > 0)
        {
            var (cur, d) = stack.Pop();
            if (d >= budget)
                continue;

            if (!store.ByObj.TryGetValue(cur, out var idxs))
                continue;

            foreach (uint ri in idxs)
            {
                if ((long)ri >= store.Records.Count)
                    continue;
                var rec = store.Records[(int)ri];
                if (rec.Relation != TripleRelation.IsA)
                    continue;
                // Subjects are recorded by lowercased key, and the seen set keeps each one once,
                // at the distance where it was first found.
                string skey = rec.Subj.Key().ToLowerInvariant();
                if (!seen.Add(skey))
                    continue;
                outList.Add((skey, d + 1));
                stack.Push((skey, d + 1));
            }
        }

        return outList;
    }

    /// <summary>
    /// Returns every in-range record of any relation listed under subjKey exactly as passed, with
    /// no lowercasing or plural variants.
    /// </summary>
    public static List<Record> Attributes(Store store, string subjKey)
    {
        var outs = new List<Record>();
        if (!store.BySubj.TryGetValue(subjKey, out var indices))
            return outs;

        foreach (uint i in indices)
        {
            if ((long)i < store.Records.Count)
                outs.Add(store.Records[(int)i]);
        }

        return outs;
    }

    /// <summary>
    /// Mirrors Native <c>GrammarReasoner.QueryLocations</c> — <c>atLoc</c> edges filtered by optional
    /// subject/object and preposition (<paramref name="spatialOnly"/> uses <see cref="ILanguage.IsSpatialPrep"/>).
    /// </summary>
    public static List<Record> QueryLocations(
        Store store,
        Vocab.Vocab vocab,
        ILanguage language,
        string? subjKey,
        string? objKey,
        string? prep,
        bool spatialOnly)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(vocab);
        ArgumentNullException.ThrowIfNull(language);

        var candidates = new List<Record>();
        // Only one source supplies candidates. The subject wins when both keys are given, and the
        // object key then acts only as a filter below.
        if (subjKey is not null)
        {
            candidates.AddRange(store.QueryAllBySurface(subjKey));
        }
        else if (objKey is not null)
        {
            // Object candidates combine the exact-object index and the object head-word index.
            string onorm = objKey.ToLowerInvariant();
            var idxsBuild = new List<uint>();
            if (store.ByObj.TryGetValue(onorm, out var eq))
                idxsBuild.AddRange(eq);
            if (store.ByObjHead.TryGetValue(onorm, out var head))
                idxsBuild.AddRange(head);
            foreach (uint ri in idxsBuild)
                if ((long)ri < store.Records.Count)
                    candidates.Add(store.Records[(int)ri]);
        }
        else
        {
            // With neither key there is nothing to index on, so no records come back.
            return new List<Record>();
        }

        if (candidates.Count == 0)
            return new List<Record>();

        var outList = new List<Record>();
        foreach (var rc in candidates)
        {
            if (rc.Relation != TripleRelation.AtLoc)
                continue;

            if (subjKey is not null)
            {
                string skeyNorm = subjKey.ToLowerInvariant();
                // The subject passes on case-insensitive surface or key equality, or when the
                // record's multi-word surface starts or ends with the asked key.
                if (!(rc.Subj.Surface.Equals(subjKey, StringComparison.OrdinalIgnoreCase)
                      || rc.Subj.Key().Equals(subjKey, StringComparison.OrdinalIgnoreCase)
                      || HeadWordMatch(rc.Subj.Surface.ToLowerInvariant(), skeyNorm)))
                {
                    continue;
                }
            }

            if (objKey is not null && (rc.Obj is null || !LocationObjectMatches(rc.Obj, objKey)))
                continue;

            // Records with an empty verb pass both the preposition filter and the spatial filter.
            if (prep is not null && rc.Verb.Length > 0 && !string.Equals(rc.Verb, prep, StringComparison.OrdinalIgnoreCase))
                continue;

            if (spatialOnly && rc.Verb.Length > 0 && !language.IsSpatialPrep(rc.Verb.ToLowerInvariant()))
                continue;

            if (!RecordIsHighQuality(rc, vocab, language))
                continue;

            outList.Add(rc);
            // Output is capped at 64 records in candidate order.
            if (outList.Count >= 64)
                break;
        }

        return outList;
    }

    /// <summary>
    /// Returns all non-superseded action records matching the optional subject/verb/object filters
    /// (INV-4). Mirrors Native <c>GrammarReasoner.QueryAction</c>.
    /// </summary>
    public static List<Record> QueryAction(Store store, Vocab.Vocab vocab, ILanguage language, string? subjKey, string? verbLemma, string? objKey)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(vocab);
        ArgumentNullException.ThrowIfNull(language);

        // Strict pass; on empty, retry with head-word / numbered-entity objKey (ObjOn-but-not-ByObj commitments).
        var results = QueryActionInner(store, vocab, language, subjKey, verbLemma, objKey, fuzzyObj: false);
        // The head-word retry runs only when the strict pass found nothing and an object key was
        // given.
        if (results.Count > 0 || objKey is null)
            return results;
        return QueryActionInner(store, vocab, language, subjKey, verbLemma, objKey, fuzzyObj: true);
    }

    /// <summary>
    /// Whether a commitment verb (e.g. <c>shut</c> from “shut off the oil pump”) satisfies “was … done”
    /// (<paramref name="verbLemma"/>, e.g. <c>shutoff</c>) — exact lemma, shared vocab id, or a synonym pair.
    /// </summary>
    private static bool VerbMatchesLemma(string recVerb, string verbLemma, ILanguage language, Vocab.Vocab vocab)
    {
        if (string.Equals(recVerb, verbLemma, StringComparison.OrdinalIgnoreCase))
            return true;

        // Tells the lemmatiser which strings are known words, using presence in vocab.
        bool Cnj(string s) => vocab.TryGetId(s, out _);
        string recLemma = language.LemmatizeVerb(recVerb, Cnj) ?? recVerb;
        string askLemma = language.LemmatizeVerb(verbLemma, Cnj) ?? verbLemma;
        // Accepts a match between the two lemmas, or between either lemma and the other side's raw
        // form.
        if (string.Equals(recLemma, askLemma, StringComparison.OrdinalIgnoreCase)
            || string.Equals(recLemma, verbLemma, StringComparison.OrdinalIgnoreCase)
            || string.Equals(recVerb, askLemma, StringComparison.OrdinalIgnoreCase))
            return true;

        return VerbSynonymMatch(language, askLemma, recLemma, recVerb, verbLemma);
    }

    private static bool VerbSynonymMatch(ILanguage language, string askLemma, string recLemma, string recVerb, string verbLemma)
    {
        static bool FamilyContains(ILanguage lang, string key, string a, string b)
        {
            // A family of one or zero words counts as no synonyms.
            var family = lang.RelationSynonyms(key);
            if (family.Count <= 1)
                return false;
            foreach (var w in family)
            {
                if (string.Equals(w, a, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(w, b, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        // Checks the synonym families of both sides, under raw and lemmatised forms, for either
        // form of the other side.
        if (FamilyContains(language, askLemma, recLemma, recVerb))
            return true;
        if (FamilyContains(language, verbLemma, recLemma, recVerb))
            return true;
        if (FamilyContains(language, recLemma, askLemma, verbLemma))
            return true;
        if (FamilyContains(language, recVerb, askLemma, verbLemma))
            return true;
        return false;
    }

    private static List<Record> QueryActionInner(Store store, Vocab.Vocab vocab, ILanguage language, string? subjKey, string? verbLemma, string? objKey, bool fuzzyObj)
    {
        // Only one index supplies candidates, taken in priority order: subject, then verb, then
        // object. The strict pass uses ByObj and the fuzzy pass uses ByObjHead. A subject missing
        // from BySubj falls through to the next index, and the subject filter below still applies.
        IReadOnlyList<uint>? candidateIdx = null;
        if (subjKey is not null && store.BySubj.TryGetValue(subjKey.ToLowerInvariant(), out var subInd))
            candidateIdx = subInd;
        else if (verbLemma is not null && store.ByVerb.TryGetValue(verbLemma.ToLowerInvariant(), out var verbInd))
            candidateIdx = verbInd;
        else if (objKey is not null && !fuzzyObj && store.ByObj.TryGetValue(objKey.ToLowerInvariant(), out var objInd))
            candidateIdx = objInd;
        else if (objKey is not null && fuzzyObj && store.ByObjHead.TryGetValue(objKey.ToLowerInvariant(), out var objHeadInd))
            candidateIdx = objHeadInd;

        if (candidateIdx is null)
            return new List<Record>();

        var outList = new List<Record>();
        foreach (uint ri in candidateIdx)
        {
            if ((long)ri >= store.Records.Count)
                continue;

            var rec = store.Records[(int)ri];
            // Only Did and Attr records count as actions.
            if (rec.Relation is not (TripleRelation.Did or TripleRelation.Attr))
                continue;

            // Subject equality is against the record's key, ignoring case, with no plural
            // variants.
            if (subjKey is not null && !string.Equals(rec.Subj.Key(), subjKey, StringComparison.OrdinalIgnoreCase))
                continue;

            if (verbLemma is not null && !VerbMatchesLemma(rec.Verb, verbLemma!, language, vocab))
                continue;

            if (objKey is not null)
            {
                // A record without an object compares as an empty key, which only an empty objKey
                // equals.
                string rkeyLower = (rec.Obj?.Key() ?? string.Empty).ToLowerInvariant();
                string oLower = objKey.ToLowerInvariant();
                bool objOk = fuzzyObj
                    ? FuzzyObjectMatch(rkeyLower, oLower)
                    : rkeyLower == oLower;
                if (!objOk)
                    continue;
            }

            if (!RecordIsHighQuality(rec, vocab, language))
                continue;
            // Supersession is checked after quality, so only current, high-quality facts are
            // returned.
            if (FactPrecedence.IsSupersededForAnswer(store, rec))
                continue;

            outList.Add(rec);
            // Output is capped at 64 records in index order.
            if (outList.Count >= 64)
                break;
        }

        return outList;
    }

    /// <summary>
    /// Strict match plus one-sided head-word allowance for named / entity paths — kept local to
    /// <c>WasOrEtc</c> so ordinary verb queries (<c>did dogs bark</c> vs. a <c>bark at</c> record) are unchanged.
    /// </summary>
    private static bool FuzzyObjectMatch(string okeyLower, string oLower)
    {
        // Keys made of 'e' and digits, such as "e12", must match exactly and never by head word.
        if (okeyLower.Length > 1 && okeyLower[0] == 'e' && okeyLower.Skip(1).All(char.IsAsciiDigit))
            return okeyLower == oLower;
        if (okeyLower == oLower)
            return true;
        return HeadWordMatch(okeyLower, oLower);
    }

    private static bool HeadWordMatch(string okeyLower, string oLower)
    {
        // Raw entity ids must not match as head words: `e1` must not match `e2` via PHI.
        if (okeyLower.Length > 1 && okeyLower[0] == 'e'
            && okeyLower.Skip(1).All(char.IsAsciiDigit))
            return false;

        // Single-word keys never match by head word. "oil pump" matches "oil" or "pump", but not
        // "oil pump" itself, which the callers' equality checks handle.
        string[] parts = okeyLower.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2)
            return false;
        return parts[0] == oLower || parts[^1] == oLower;
    }

    /// <summary>Atomic atLoc object test — mirrors Native <c>objectMatchesPlaceAtomic</c> (exact key, exact surface, or both head words).</summary>
    public static bool LocationObjectMatches(EntityRef obj, string placeKey)
    {
        ArgumentNullException.ThrowIfNull(placeKey);
        string norm = placeKey.ToLowerInvariant();
        // An empty place key never matches.
        if (norm.Length == 0)
            return false;

        string okey = obj.Key();
        if (string.Equals(okey, placeKey, StringComparison.OrdinalIgnoreCase)
            || string.Equals(obj.Surface, placeKey, StringComparison.OrdinalIgnoreCase))
            return true;

        string okeyLower = okey.ToLowerInvariant();
        string surfLower = obj.Surface.ToLowerInvariant();
        // Falls back to a head-word match on either the object's key or its surface.
        return HeadWordMatch(okeyLower, norm) || HeadWordMatch(surfLower, norm);
    }

    /// <summary>
    /// Straight key equality, or the singular/plural counterpart match: <c>eX</c>/<c>eYs</c>/<c>eY</c>/<c>eXs</c>
    /// all collapse to the same kind. Lets <c>IsKindOf</c> and <c>ExplicitlyNotA</c> agree with <see cref="IsaTargets"/> even when an
    /// edge predates canonicalisation (or was encoded in a form the canonicaliser didn't normalise).
    /// </summary>
    private static bool KindKeysMatch(string a, string b)
    {
        if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase))
            return true;
        // Any variant of one key equal to any variant of the other counts: "bird" yields "bird"
        // and "birds", so it matches "birds".
        foreach (var av in KindKeyVariants(a))
            foreach (var bv in KindKeyVariants(b))
                if (string.Equals(av, bv, StringComparison.Ordinal))
                    return true;
        return false;
    }

    private static bool IsJunkIsaTarget(string key, Vocab.Vocab vocab)
    {
        // Entity-id keys are never junk, so isa edges to raw entities stay traversable.
        if (key.Length > 1 && key[0] == 'e' && key.Skip(1).All(char.IsAsciiDigit))
            return false; // raw entity isa — still traversable
        string ln = key.ToLowerInvariant();
        // Empty or single-character targets are junk.
        if (ln.Length <= 1)
            return true;
        if (ln.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length > 4)
            return true;
        // Only the text before '#' is looked up, so "x#2" is checked as "x". A target whose base
        // is a function-class vocab word is junk.
        int hash = ln.IndexOf('#');
        string lemBase = hash >= 0 ? ln[..hash] : ln;
        if (vocab.TryGetId(lemBase, out uint wid)
            && vocab.Class(wid).IsFunction())
            return true;
        return false;
    }

    /// <summary>
    /// One isa hop from From to To, carried with the store record that asserts it.
    /// </summary>
    public sealed record ChainStep(string From, string To, Record Record);
}
