/*
 * Answers three narrow shapes of location question straight from stored AtLoc rows: "where {aux}
 * X", "who … {prep} X", and polar "{aux} X {prep} Y". Try parses the prompt with
 * ParseLocationQuery, then TryLocationQuery expands the parsed surfaces into candidate keys,
 * queries the grammar-triple store and renders one sentence with a citation superscript per stored
 * row. A polar question first looks for a direct one-edge row for any subject/object key pair.
 * Failing that, a bounded breadth-first search links two or three AtLoc rows, binds the hops into
 * working memory and records the chain on the tracer as a deductive inference. A miss on any of
 * these paths returns null so the pipeline falls through to its next stage, and all shared stores
 * arrive through the Context record.
 */
using System.Globalization;
using System.Text;
using Brabevex.Engine.Compare;
using Brabevex.Engine.Compose.Paragraph;
using Brabevex.Engine.Language;
using Brabevex.Engine.Reason.WorkingMemory;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.GrammarTriples;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Tracing;

namespace Brabevex.Engine.Reason.Pipeline;

/// <summary>
/// Stage 2a — location-query shortcut.
/// </summary>
/// <remarks>
/// Narrow string heads ("Where was X?", "Who is in X?", polar
/// "{Aux} {subject} {Prep} {object}?") read stored <c>AtLoc</c> rows
/// only. Polar object lookup first tries a direct stored row, then a
/// chain of stored <c>AtLoc</c> rows (chain-of-thought substrate).
/// </remarks>
public static class LocationStage
{
    /// <summary>Max <c>AtLoc</c> edges for polar chain-of-thought.</summary>
    public const int MaxAtLocChainEdges = 3;

    /// <summary>BFS node budget for <see cref="FindShortestAtLocChain(Context, string, IReadOnlyList{string})"/>.</summary>
    public const int MaxAtLocBfsNodes = 128;

    /// <summary>
    /// Location-query stage: parse and, on an exact substrate match,
    /// answer. Returns null on miss.
    /// </summary>
    /// <param name="ctx">Pipeline stage context.</param>
    /// <param name="prompt">User prompt (verbatim).</param>
    /// <param name="tracer">Tracer.</param>
    /// <returns>Rendered answer, or null.</returns>
    public static string? Try(Context ctx, string prompt, Tracer tracer)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(prompt);
        ArgumentNullException.ThrowIfNull(tracer);
        // Parsing happens before any store access. A null parse means the prompt is not one of the
        // three shapes, and the stage then costs only some string splitting.
        LocationQuery? locQ = LocationStage.ParseLocationQuery(prompt, ctx.Language);
        if (locQ is null)
        {
            return null;
        }

        tracer.Record(
            TraceKind.Decompose,
            $"stage 2a: location query parsed: {locQ.GetType().Name}");
        // A parsed query can still miss in the store. Null is passed back unchanged so the caller
        // moves on, and the hit trace is recorded only when an answer exists.
        string? locStage = LocationStage.TryLocationQuery(ctx, locQ, tracer);
        if (locStage is not null)
        {
            tracer.Record(TraceKind.Decompose, "stage 2a hit");
        }

        return locStage;
    }

    /// <summary>Subject surface hint parsed from a location prompt, or null.</summary>
    public static string? SubjectSurfaceFromPrompt(ILanguage language, string prompt)
    {
        // A WhoAt question has no subject, so its place (Object) serves as the hint. Every
        // returned surface is lowercase because parsing lowercases the whole prompt.
        LocationQuery? q = LocationStage.ParseLocationQuery(prompt, language);
        return q switch
        {
            LocationQuery.Polar p => p.Subject,
            LocationQuery.WhereFor w => w.Subject,
            LocationQuery.WhoAt wh => wh.Object,
            _ => null,
        };
    }

    /// <summary>
    /// Parse a location query out of a raw prompt. Null when the shape
    /// does not match. Three shapes.
    /// </summary>
    /// <param name="prompt">Raw user prompt.</param>
    /// <param name="language">Language.</param>
    /// <returns>The parsed query, or null.</returns>
    public static LocationQuery? ParseLocationQuery(string prompt, ILanguage language)
    {
        ArgumentNullException.ThrowIfNull(prompt);
        ArgumentNullException.ThrowIfNull(language);
        // Sentence terminators are removed before lowercasing and splitting on spaces, so "Where
        // was Paris?" becomes ["where", "was", "paris"]. Every surface stored in a parsed query is
        // therefore lowercase.
        string[] words = language.TrimSentenceTerminators(prompt.Trim())
            .Trim()
            .ToLowerInvariant()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Each shape needs at least a question word or auxiliary, a second function word, and one
        // content word, so shorter prompts are rejected before any shape test.
        if (words.Length < 3)
        {
            return null;
        }

        // Shapes are tried in a fixed order: where, then who, then polar. A "where" prompt whose
        // subject strips down to nothing does not return here; it falls through to the later
        // checks.
        if (words[0] == "where" && language.IsPolarYesNoAux(words[1]))
        {
            int start = 2;
            string raw = string.Join(' ', words, start, words.Length - start);
            // Trailing auxiliaries, spatial prepositions and "from" are removed before the leading
            // determiner, so "where was paris from" yields the subject "paris".
            raw = StripTrailingFunctionWords(raw, language);
            raw = language.StripLeadingDeterminer(raw).Trim();
            if (raw.Length > 0)
            {
                // The auxiliary (words[1]) is kept so the answer can use "is" or "was" to match
                // the question.
                return new LocationQuery.WhereFor(raw, words[1]);
            }
        }

        if (words[0] == "who" && words.Length >= 4)
        {
            // The scan stops before the last word, so the object after the first spatial
            // preposition always has at least one word. For "who lived in rome", with "in" marked
            // spatial by the language pack, the object is "rome".
            for (int prepIdx = 1; prepIdx < words.Length - 1; prepIdx++)
            {
                if (language.IsSpatialPrep(words[prepIdx]))
                {
                    string objectRaw = string.Join(' ', words, prepIdx + 1, words.Length - prepIdx - 1);
                    if (objectRaw.Length > 0)
                    {
                        return new LocationQuery.WhoAt(objectRaw);
                    }
                }
            }
        }

        if (language.IsPolarYesNoAux(words[0]) && words.Length >= 4)
        {
            // The boundary starts at 2 so the subject always gets at least one word, and the first
            // spatial preposition wins. With "in" marked spatial, "is alice in the kitchen" gives
            // subject "alice", prep "in", object "the kitchen" and aux "is". A spatial preposition
            // inside a multi-word subject therefore splits that subject early.
            for (int boundary = 2; boundary < words.Length - 1; boundary++)
            {
                if (language.IsSpatialPrep(words[boundary]))
                {
                    string subjRaw = string.Join(' ', words, 1, boundary - 1);
                    string prep = words[boundary];
                    string objectRaw = string.Join(' ', words, boundary + 1, words.Length - boundary - 1);
                    if (subjRaw.Length > 0 && objectRaw.Length > 0)
                    {
                        return new LocationQuery.Polar(subjRaw, prep, objectRaw, words[0]);
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Strip trailing auxiliaries, spatial prepositions and "from" from
    /// a subject phrase.
    /// </summary>
    public static string StripTrailingFunctionWords(string s, ILanguage language)
    {
        // Function words are peeled off the end one at a time, so "paris was from" becomes
        // "paris". Input made only of such words comes back as the empty string, which
        // ParseLocationQuery then rejects.
        string[] words = s.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        int n = words.Length;
        while (n > 0)
        {
            string w = words[n - 1].ToLowerInvariant();
            if (language.IsPolarYesNoAux(w)
                || language.IsSpatialPrep(w)
                || w == "from")
            {
                n--;
                continue;
            }

            break;
        }

        return string.Join(' ', words, 0, n);
    }

    /// <summary>
    /// Try to resolve a location query against the substrate. Null
    /// falls through to the next stage.
    /// </summary>
    /// <param name="ctx">Pipeline stage context.</param>
    /// <param name="query">The location query.</param>
    /// <param name="tracer">Tracer.</param>
    /// <returns>Rendered answer, or null.</returns>
    public static string? TryLocationQuery(Context ctx, LocationQuery query, Tracer? tracer = null)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(query);
        // A null tracer is replaced so the chain path can always record its inference without null
        // checks.
        tracer ??= Tracer.Null();
        switch (query)
        {
            case LocationQuery.Polar pol:
            {
                // Each side expands to several candidate keys. The nested loops below try every
                // subject × object pair in candidate order, and the first pair with a surviving
                // row answers the question.
                IReadOnlyList<string> polarObjKeys =
                    ReasonerKeys.CandidateKeys(pol.Object, ctx.Vocab, ctx.Compounds, ctx.Entities, ctx.Articles, ctx.NgramOracle);
                IReadOnlyList<string> polarSubjKeys =
                    ReasonerKeys.SubjectCandidateKeys(pol.Subject, ctx.Vocab, ctx.Compounds, ctx.Entities, ctx.Articles, ctx.NgramOracle);

                foreach (string subjKey in polarSubjKeys)
                {
                    foreach (string polarObjKey in polarObjKeys)
                    {
                        // Rows are constrained by subject key, object key and the asked
                        // preposition. Rows tied to a competing sense of the subject surface are
                        // then removed, so a filtered-out pair counts as a miss.
                        List<Record> direct = ReasonerKeys.ExcludeCompetingSenses(
                            GrammarReasoner.QueryLocations(ctx.GrammarTriples, ctx.Vocab, ctx.Language, subjKey, polarObjKey, pol.Prep, true),
                            pol.Subject,
                            ctx.Compounds,
                            ctx.Articles);
                        if (direct.Count > 0)
                        {
                            // Only the first surviving row is cited, always as [1], even when the
                            // pair matched several rows.
                            string actionCite = ActionCitation(ctx, direct[0]);
                            string polarBe = PolarBe(pol.Aux);
                            return string.Format(
                                CultureInfo.InvariantCulture,
                                "{0}{1} {2} {3} {4}<sup title=\"{5}\">[1]</sup>.",
                                ctx.Language.PolarAffirmLead,
                                ProseSurface.ForEntity(pol.Subject, ctx.Vocab),
                                polarBe,
                                pol.Prep,
                                ProseSurface.ForEntity(pol.Object, ctx.Vocab),
                                ParagraphHelpers.HtmlAttrEscape(actionCite));
                        }
                    }
                }

                // The chain search runs only after every direct pair has missed, and it tries
                // subject keys in candidate order. A one-edge chain would already have been a
                // direct hit, so only chains of two or more edges are accepted.
                foreach (string subjKey in polarSubjKeys)
                {
                    string? chained = TryPolarViaLocationHop(ctx, pol, subjKey, polarObjKeys, tracer);
                    if (chained is not null)
                    {
                        return chained;
                    }
                }

                return null;
            }

            case LocationQuery.WhereFor where:
            {
                string[] whereWords = where.Subject.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                List<Record> matched = new List<Record>();
                // matchStart starts at the full word count and is lowered to the length of the
                // longest prefix that finds rows.
                int matchStart = whereWords.Length;

                // The search backs off from the full subject to shorter prefixes: "eiffel tower
                // built" tries "eiffel tower built", then "eiffel tower", then "eiffel". A hit
                // breaks the loop, and a miss leaves matched empty, so rows never carry over from
                // one prefix to the next.
                for (int start = whereWords.Length; start >= 1; start--)
                {
                    string candidate = string.Join(' ', whereWords[..start]);
                    foreach (string key in ReasonerKeys.SubjectCandidateKeys(candidate, ctx.Vocab, ctx.Compounds, ctx.Entities, ctx.Articles, ctx.NgramOracle))
                    {
                        matched.AddRange(GrammarReasoner.QueryLocations(ctx.GrammarTriples, ctx.Vocab, ctx.Language, key, null, null, true));
                    }

                    matched = ReasonerKeys.ExcludeCompetingSenses(matched, candidate, ctx.Compounds, ctx.Articles);
                    if (matched.Count > 0)
                    {
                        matchStart = start;
                        break;
                    }
                }

                if (matched.Count == 0)
                {
                    return null;
                }

                // Words after the matched prefix act as predicate cues. In the example above,
                // matchStart 2 leaves the cue list ["built"]. Words under three letters and
                // function words are dropped.
                List<string> whereTail = whereWords[matchStart..]
                    .Select(static w => w.ToLowerInvariant())
                    .Where(w => w.Length >= 3 && !ctx.Language.IsFunctionWord(w))
                    .ToList();
                if (whereTail.Count > 0)
                {
                    // Narrowing to rows whose modifiers match a cue is applied only when it keeps
                    // at least one row. A cue that matches nothing therefore never turns a hit
                    // into a miss.
                    List<Record> narrowed = matched.Where(r => PredicateMatches(r.ModifiersJoined, whereTail)).ToList();
                    if (narrowed.Count > 0)
                    {
                        matched = narrowed;
                    }
                }

                // Math.Max keeps at least one word in the echoed subject, even if matchStart were
                // zero.
                string matchedSubject = string.Join(' ', whereWords[..Math.Max(matchStart, 1)]);
                string whereList = FormatLocationList(ctx, matchedSubject, matched, where.Aux);
                // FormatLocationList returns an empty string when no row has a usable place
                // surface. That case becomes null so the query falls through.
                return string.IsNullOrWhiteSpace(whereList) ? null : whereList;
            }

            case LocationQuery.WhoAt atLoc:
            {
                // Only the object side is constrained here. Rows from every candidate place key
                // are pooled, so the same subject can appear several times until deduplicated
                // below.
                IReadOnlyList<string> locKeys =
                    ReasonerKeys.CandidateKeys(atLoc.Object, ctx.Vocab, ctx.Compounds, ctx.Entities, ctx.Articles, ctx.NgramOracle);
                List<Record> collected = new List<Record>();

                foreach (string locKey in locKeys)
                {
                    collected.AddRange(GrammarReasoner.QueryLocations(ctx.GrammarTriples, ctx.Vocab, ctx.Language, null, locKey, null, true));
                }

                if (collected.Count == 0)
                {
                    return null;
                }

                // Deduplication is by lowercased display name, keeping the first record seen for
                // each name. The ordinal SortedDictionary then lists names alphabetically, not in
                // store order.
                SortedDictionary<string, Record> dedup = new SortedDictionary<string, Record>(StringComparer.Ordinal);
                foreach (Record rec in collected)
                {
                    string display = ReasonerKeys.PrettyKey(rec.Subj.Key(), ctx.Vocab, ctx.Compounds, ctx.Entities).ToLowerInvariant();
                    if (!dedup.ContainsKey(display))
                    {
                        dedup[display] = rec;
                    }
                }

                List<string> whoItems = new List<string>();
                int whoCount = 0;
                foreach (KeyValuePair<string, Record> kv in dedup)
                {
                    // At most eight names are listed. Their citation numbers run 1 to 8 in
                    // alphabetical order.
                    if (whoCount >= 8)
                    {
                        break;
                    }

                    Record rec = kv.Value;
                    string subjPretty = ReasonerKeys.PrettyKey(rec.Subj.Key(), ctx.Vocab, ctx.Compounds, ctx.Entities);
                    string actionCite = ActionCitation(ctx, rec);
                    whoItems.Add(string.Format(
                        CultureInfo.InvariantCulture,
                        "{0}<sup title=\"{1}\">[{2}]</sup>",
                        subjPretty,
                        ParagraphHelpers.HtmlAttrEscape(actionCite),
                        whoCount + 1));
                    whoCount++;
                }

                // The place is echoed as parsed, in lowercase, and the names are joined with a
                // serial "and".
                return string.Format(
                    CultureInfo.InvariantCulture,
                    "{0} was the location of {1}.",
                    atLoc.Object,
                    JoinEnglishList(whoItems));
            }

            default:
                return null;
        }
    }

    private static string? TryPolarViaLocationHop(
        Context ctx,
        LocationQuery.Polar polar,
        string subjKey,
        IReadOnlyList<string> goalKeys,
        Tracer tracer)
    {
        IReadOnlyList<Record>? chain = LocationStage.FindShortestAtLocChain(ctx, subjKey, goalKeys);
        // A null result or a single edge is not multi-hop evidence. The search already returns
        // null for one edge, so the count check is a second guard.
        if (chain is null || chain.Count < 2)
        {
            return null;
        }

        return RenderAtLocChainProse(ctx, polar, chain, tracer);
    }

    /// <summary>
    /// BFS over subject → AtLoc chains (the SUBSTRATE-as-chain-of-thought
    /// path for a polar question the store cannot answer with a direct
    /// one-edge row). Breadth-first from <paramref name="subjKey"/>; at
    /// each step follow every AtLoc row whose subject is the current
    /// key. First path that reaches an object key matching
    /// <paramref name="goalKey"/> wins — shortest chain by edge count.
    /// Bounded by <see cref="MaxAtLocChainEdges"/> and
    /// <see cref="MaxAtLocBfsNodes"/>. No LM, no invented rows.
    /// </summary>
    /// <param name="ctx">Pipeline stage context.</param>
    /// <param name="subjKey">Start subject key.</param>
    /// <param name="goalKey">Goal object key.</param>
    /// <returns>
    /// AtLoc premise rows subj→…→goal in order, or null when no path
    /// within bounds (or start already equals goal).
    /// </returns>
    public static IReadOnlyList<Record>? FindShortestAtLocChain(
        Context ctx,
        string subjKey,
        string goalKey)
    {
        // The single goal is wrapped in a one-element array and run through the multi-goal search
        // unchanged.
        return LocationStage.FindShortestAtLocChain(ctx, subjKey, new[] { goalKey });
    }

    /// <summary>
    /// Multi-goal BFS: first shortest chain that reaches any goal key.
    /// </summary>
    /// <param name="ctx">Pipeline stage context.</param>
    /// <param name="subjKey">Start subject key.</param>
    /// <param name="goalKeys">Object key candidates (≥ 1).</param>
    /// <returns>
    /// AtLoc premise rows subj→…→goal in order, or null when no path
    /// within bounds (or start already equals a goal).
    /// </returns>
    public static IReadOnlyList<Record>? FindShortestAtLocChain(
        Context ctx,
        string subjKey,
        IReadOnlyList<string> goalKeys)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(subjKey);
        ArgumentNullException.ThrowIfNull(goalKeys);
        // An empty start key or an empty goal list ends the search before the store is touched.
        if (string.IsNullOrEmpty(subjKey) || goalKeys.Count == 0)
        {
            return null;
        }

        // Goal keys compare case-insensitively, like the parent and depth maps, and empty keys are
        // dropped. If none remain, there is nothing to reach.
        HashSet<string> goalSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string k in goalKeys)
        {
            if (!string.IsNullOrEmpty(k))
            {
                goalSet.Add(k);
            }
        }

        if (goalSet.Count == 0)
        {
            return null;
        }

        // A start key that is already a goal would be a zero-edge chain, which is not a chain, so
        // the result is null.
        if (goalSet.Contains(subjKey))
        {
            return null;
        }

        // parent maps each discovered key to the key it was reached from and the AtLoc row that
        // reached it. depth also serves as the visited set, so each key is discovered exactly
        // once, by its shortest path.
        Dictionary<string, (string ParentKey, Record Edge)> parent =
            new Dictionary<string, (string ParentKey, Record Edge)>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, int> depth = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            [subjKey] = 0,
        };

        Queue<string> frontier = new Queue<string>();
        frontier.Enqueue(subjKey);
        int nodesVisited = 0;

        while (frontier.Count > 0)
        {
            string cur = frontier.Dequeue();
            int curDepth = depth[cur];
            // A key at depth 3 (MaxAtLocChainEdges) is dequeued but never expanded, so no chain
            // can exceed three edges.
            if (curDepth >= LocationStage.MaxAtLocChainEdges)
            {
                continue;
            }

            // The budget counts expanded keys only. The 129th expansion stops the search and
            // returns null, even if keys remain in the frontier.
            if (++nodesVisited > LocationStage.MaxAtLocBfsNodes)
            {
                break;
            }

            foreach (Record row in GrammarReasoner.QueryLocations(ctx.GrammarTriples, ctx.Vocab, ctx.Language, cur, null, null, true))
            {
                // A row without an object, or with an empty object key, cannot extend a chain.
                if (row.Obj is null)
                {
                    continue;
                }

                string objKey = row.Obj.Key();
                // Skipping keys already in depth prevents cycles, including edges that lead back
                // to the start key.
                if (string.IsNullOrEmpty(objKey) || depth.ContainsKey(objKey))
                {
                    continue;
                }

                parent[objKey] = (cur, row);
                depth[objKey] = curDepth + 1;

                // A discovered object is a goal on an exact key match, case-insensitive. Failing
                // that, it is a goal when LocationObjectMatches accepts it against any goal key.
                bool hitsGoal = goalSet.Contains(objKey);
                if (!hitsGoal)
                {
                    foreach (string gk in goalSet)
                    {
                        if (GrammarReasoner.LocationObjectMatches(row.Obj, gk))
                        {
                            hitsGoal = true;
                            break;
                        }
                    }
                }

                // The goal test runs when a key is discovered, not when it is dequeued. Because
                // breadth-first search discovers level by level, the first hit has the fewest
                // edges.
                if (hitsGoal)
                {
                    // Walking parent links from the goal back to the start collects rows
                    // goal-first, and reversing puts them in start-to-goal order. Example: rows
                    // alice→kitchen and kitchen→house with goal "house" are collected as
                    // [kitchen→house, alice→kitchen], then reversed to [alice→kitchen,
                    // kitchen→house].
                    List<Record> chain = new List<Record>(curDepth + 1);
                    string key = objKey;
                    while (!string.Equals(key, subjKey, StringComparison.OrdinalIgnoreCase))
                    {
                        (string pKey, Record pRec) = parent[key];
                        chain.Add(pRec);
                        key = pKey;
                    }

                    chain.Reverse();
                    // A one-edge hit returns null here and ends the whole search, without looking
                    // for a longer route to the same goal.
                    return chain.Count >= 2 ? chain : null;
                }

                frontier.Enqueue(objKey);
            }
        }

        return null;
    }

    /// <summary>
    /// Bind working-memory slots for polar AtLoc chain-of-thought
    /// (<c>start</c>, <c>hop.N.rel</c>, <c>hop.N.mid</c>, <c>place</c>).
    /// Previous scratch is cleared first via
    /// <see cref="WorkingMemoryScratch.Clear"/>.
    /// </summary>
    public static void BindAtLocChain(
        WorkingMemoryScratch scratch,
        Context ctx,
        string subjSurface,
        string placeSurface,
        IReadOnlyList<Record> chain)
    {
        ArgumentNullException.ThrowIfNull(scratch);
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(subjSurface);
        ArgumentNullException.ThrowIfNull(placeSurface);
        ArgumentNullException.ThrowIfNull(chain);

        // Clearing first ensures the slots describe only this chain.
        scratch.Clear();
        scratch.Bind("start", subjSurface, ScratchBindingKind.Entity, 0, "seed");
        // A three-edge chain binds start, hop.1.rel to hop.3.rel, hop.1.mid, hop.2.mid and place,
        // which is seven bindings; a two-edge chain binds five. The last hop's object is the asked
        // place, so it gets no mid slot.
        for (int i = 0; i < chain.Count; i++)
        {
            int hop = i + 1;
            Record row = chain[i];
            string subj = ReasonerKeys.PrettyKey(row.Subj.Key(), ctx.Vocab, ctx.Compounds, ctx.Entities);
            string objSurf = row.Obj is null
                ? string.Empty
                : ReasonerKeys.PrettyKey(row.Obj.Key(), ctx.Vocab, ctx.Compounds, ctx.Entities);
            string edge = string.Format(
                CultureInfo.InvariantCulture,
                "{0} atloc {1}",
                subj,
                objSurf);
            // Each hop's relation slot carries the edge text "X atloc Y" as its provenance. The
            // integer argument is the hop number, with start at 0 and place at chain.Count.
            scratch.Bind($"hop.{hop}.rel", "AtLoc", ScratchBindingKind.Relation, hop, edge);
            if (i < chain.Count - 1 && objSurf.Length > 0)
            {
                scratch.Bind($"hop.{hop}.mid", objSurf, ScratchBindingKind.Entity, hop, edge);
            }
        }

        scratch.Bind("place", placeSurface, ScratchBindingKind.Entity, chain.Count, "place");
    }

    /// <summary>
    /// Render the per-edge inference as prose: each stored edge cites
    /// its source row — "X was at Y" — and the combined chain is
    /// recorded as a deductive inference on the tracer.
    /// </summary>
    private static string RenderAtLocChainProse(
        Context ctx,
        LocationQuery.Polar polar,
        IReadOnlyList<Record> chain,
        Tracer tracer)
    {
        // A caller-supplied scratch stays bound after rendering, so its hops remain inspectable. A
        // temporary scratch with capacity 7, exactly the bindings a three-edge chain needs, is
        // cleared once the inference has been recorded.
        WorkingMemoryScratch scratch = ctx.Scratch ?? new WorkingMemoryScratch(cap: 7);
        bool ownedScratch = ctx.Scratch is null;
        BindAtLocChain(scratch, ctx, polar.Subject, polar.Object, chain);

        List<string> viaMids = new List<string>(chain.Count - 1);
        List<string> edgeLines = new List<string>(chain.Count);
        List<string> edgeCites = new List<string>(chain.Count);
        StringBuilder citationSupAcc = new StringBuilder();

        for (int i = 0; i < chain.Count; i++)
        {
            Record row = chain[i];
            string subj = ReasonerKeys.PrettyKey(row.Subj.Key(), ctx.Vocab, ctx.Compounds, ctx.Entities);
            string objSurf = row.Obj is null
                ? string.Empty
                : ReasonerKeys.PrettyKey(row.Obj.Key(), ctx.Vocab, ctx.Compounds, ctx.Entities);
            // Only intermediate objects, meaning every hop but the last, become "via" names. The
            // last object is the asked place, which the sentence already names.
            if (i < chain.Count - 1 && objSurf.Length > 0)
            {
                viaMids.Add(objSurf);
            }

            string actionCite = ActionCitation(ctx, row);
            edgeLines.Add(string.Format(CultureInfo.InvariantCulture, "{0} was at {1}", subj, objSurf));
            edgeCites.Add(actionCite);
            // One superscript per stored edge, numbered 1 to n in chain order, all appended
            // together after the sentence.
            citationSupAcc.Append(
                string.Format(
                    CultureInfo.InvariantCulture,
                    "<sup title=\"{0}\">[{1}]</sup>",
                    ParagraphHelpers.HtmlAttrEscape(actionCite),
                    i + 1));
        }

        string viaSuffix = viaMids.Count == 0
            ? string.Empty
            : " (via " + string.Join(", ", viaMids) + ")";
        string polarBe = PolarBe(polar.Aux);
        string loopSubj = ProseSurface.ForEntity(polar.Subject, ctx.Vocab);
        string loopObj = ProseSurface.ForEntity(polar.Object, ctx.Vocab);

        // The tracer receives each hop as a premise with its citation, and the restated question
        // as the conclusion.
        tracer.RecordInference(new InferenceRecord(
            Mode: ReasoningMode.Deductive,
            Premises: edgeLines,
            PremiseCitations: edgeCites,
            Conclusion: string.Format(
                CultureInfo.InvariantCulture,
                "{0} {1} {2} {3}",
                loopSubj,
                polarBe,
                polar.Prep,
                loopObj),
            RuleLabel: "transitive AtLoc chain — each stored spatial hop is a premise, so the conclusion is necessary"));

        if (ownedScratch)
        {
            scratch.Clear();
        }

        // The result has roughly the shape lead + "alice is in the house (via kitchen)" + "[1][2]"
        // + ".", with surfaces passed through ProseSurface.
        return string.Format(
            CultureInfo.InvariantCulture,
            "{0}{1} {2} {3} {4}{5}{6}.",
            ctx.Language.PolarAffirmLead,
            loopSubj,
            polarBe,
            polar.Prep,
            loopObj,
            viaSuffix,
            citationSupAcc.ToString());
    }

    private static string PolarBe(string aux)
    {
        // Present forms map to "is". Past forms, and any other auxiliary such as "did", map to
        // "was".
        return aux.ToLowerInvariant() switch
        {
            "is" or "are" or "am" => "is",
            "was" or "were" => "was",
            _ => "was",
        };
    }

    /// <summary>
    /// Render a stored location-record bucket as one sentence naming the
    /// earliest stored place, preferring proper-noun place surfaces.
    /// </summary>
    /// <param name="ctx">Pipeline stage context.</param>
    /// <param name="subject">Query subject surface or key.</param>
    /// <param name="records">Stored location records.</param>
    /// <param name="aux">"is" / "was" for the sentence head.</param>
    public static string FormatLocationList(Context ctx, string subject, IReadOnlyList<Record> records, string aux = "was")
    {
        // The choice runs in two passes: the first considers only proper-noun place surfaces, the
        // second any usable surface. Within a pass, the record with the lowest SentenceIdx wins,
        // and ties keep the earlier record in list order because the comparison is strict.
        Record? bestStored = null;
        string bestStoredSurface = string.Empty;
        foreach (Record r in records)
        {
            if (r.Obj is null)
            {
                continue;
            }

            string surface = r.Obj.Surface;
            // Empty surfaces and surfaces longer than 80 characters are never chosen.
            if (surface.Length == 0 || surface.Length > 80)
            {
                continue;
            }

            string lower = surface.ToLowerInvariant();
            if (LocationStage.IsNonPlaceLocationSurface(ctx, lower))
            {
                continue;
            }

            // A surface counts as proper when its first character is uppercase, or when its
            // lowercased form is a vocabulary token classed as ProperNoun.
            bool isProper = char.IsUpper(surface[0]);
            if (!isProper
                && ctx.Vocab.TryGetId(lower, out uint tokenId)
                && ctx.Vocab.Class(tokenId) == OpClass.ProperNoun)
            {
                isProper = true;
            }

            if (!isProper)
            {
                continue;
            }

            if (bestStored is null || r.SentenceIdx < bestStored.SentenceIdx)
            {
                bestStored = r;
                bestStoredSurface = surface;
            }
        }

        // The fallback pass runs only when no proper-noun surface survived. It applies the same
        // filters and the same lowest-SentenceIdx rule.
        if (bestStored is null)
        {
            foreach (Record r in records)
            {
                if (r.Obj is null)
                {
                    continue;
                }

                string surface = r.Obj.Surface;
                if (surface.Length == 0 || surface.Length > 80)
                {
                    continue;
                }

                string lower = surface.ToLowerInvariant();
                if (LocationStage.IsNonPlaceLocationSurface(ctx, lower))
                {
                    continue;
                }

                if (bestStored is null || r.SentenceIdx < bestStored.SentenceIdx)
                {
                    bestStored = r;
                    bestStoredSurface = surface;
                }
            }

            // An empty return tells the caller that nothing usable was found. TryLocationQuery
            // turns it into null.
            if (bestStored is null || bestStoredSurface.Length == 0)
            {
                return string.Empty;
            }
        }

        // Only the chosen record is cited, always as [1]. The sentence always uses "in", whatever
        // preposition the stored row carries.
        string primaryCite = ActionCitation(ctx, bestStored);
        string primaryLine = string.Format(
            CultureInfo.InvariantCulture,
            "{0}<sup title=\"{1}\">[1]</sup>",
            ProseSurface.ForEntity(bestStoredSurface, ctx.Vocab),
            ParagraphHelpers.HtmlAttrEscape(primaryCite));
        return string.Format(
            CultureInfo.InvariantCulture,
            "{0} {1} in {2}.",
            ProseSurface.ForEntity(subject, ctx.Vocab),
            PolarBe(aux),
            primaryLine);
    }

    /// <summary>
    /// Citation for a stored record: shortened source and sentence
    /// index, or "structural" when the record has no article.
    /// </summary>
    /// <param name="ctx">Pipeline stage context.</param>
    /// <param name="record">Stored record.</param>
    public static string ActionCitation(Context ctx, Record record)
    {
        // An ArticleId of 0 marks a record with no article, and the citation is then the literal
        // "structural".
        if (record.ArticleId == 0u)
        {
            return "structural";
        }

        // An article id that is not found still yields a citation, with "?" as the source, for
        // example "?, sent 4".
        Article? article = ctx.Articles.Get(record.ArticleId);
        string source = article is null ? "?" : ParagraphHelpers.ShortenSourceUrl(article.Source);
        return string.Format(
            CultureInfo.InvariantCulture,
            "{0}, sent {1}",
            source,
            record.SentenceIdx);
    }

    /// <summary>
    /// Lowercased surfaces on this fixed list, or surfaces the language pack recognizes as a
    /// natural-language name, are never offered as places. The match is exact, so callers must
    /// lowercase first.
    /// </summary>
    private static bool IsNonPlaceLocationSurface(Context ctx, string lower) =>
        lower is "world" or "night" or "films" or "chart" or "height" or "top" or "leg" or "base"
            or "film" or "wind" or "literature" or "conduit" or "intersection"
            or "public domain" or "maximum capacity" or "first level" or "shades lighter"
            || ctx.Language.IsNaturalLanguageName(lower);

    /// <summary>
    /// True when a record's modifier bag shares a word with the query
    /// cue, or one of its '|'-separated modifiers matches a cue as a
    /// verb form.
    /// </summary>
    private static bool PredicateMatches(string modifiersJoined, IReadOnlyList<string> predicate)
    {
        // A shared four-letter word prefix anywhere in the modifier text is tried first. After
        // that, each '|'-separated modifier is tested against each cue as a verb form.
        if (LocationStage.MentionsAnyToken(modifiersJoined, predicate))
        {
            return true;
        }

        // Modifiers are split on '|' and trimmed, so a multi-word modifier is compared whole
        // against each cue.
        foreach (string modifier in modifiersJoined.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            foreach (string cue in predicate)
            {
                if (VerbCueMatch(cue, modifier))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Case-insensitive equality, or a shared prefix of at least three
    /// characters that covers the whole of either word.
    /// </summary>
    private static bool VerbCueMatch(string cue, string modifier)
    {
        // Examples: "walk" and "walked" share 4 characters covering all of "walk", so true; "run"
        // and "running" share 3, so true; "built" and "build" share "buil" but cover neither word,
        // so false; "at" and "atlas" share only 2, so false.
        cue = cue.ToLowerInvariant();
        modifier = modifier.ToLowerInvariant();
        if (cue == modifier)
        {
            return true;
        }

        int limit = Math.Min(cue.Length, modifier.Length);
        int shared = 0;
        while (shared < limit && cue[shared] == modifier[shared])
        {
            shared++;
        }

        return shared >= 3 && (shared == cue.Length || shared == modifier.Length);
    }

    /// <summary>
    /// Does any word of <paramref name="text"/> (punctuation stripped,
    /// length ≥ 4) share a prefix of at least four characters with one
    /// of the given cue tokens?
    /// </summary>
    /// <param name="text">Stored predicate / surface text.</param>
    /// <param name="tokens">Query-side cue tokens.</param>
    private static bool MentionsAnyToken(string text, IReadOnlyList<string> tokens)
    {
        // Empty text or an empty cue list can never match.
        if (text.Length == 0 || tokens.Count == 0)
        {
            return false;
        }

        foreach (string wordRaw in text.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // Non-alphanumeric characters are removed from each space-separated word, and words
            // shorter than four characters are skipped.
            string word = new string(wordRaw.Where(char.IsLetterOrDigit).ToArray());
            if (word.Length < 4)
            {
                continue;
            }

            foreach (string cue in tokens)
            {
                // The text is lowercased but the cue is not, so cues must already be lowercase, as
                // the WhereFor tail is. A cue shorter than four characters can never reach four
                // shared characters. Example: "constructed" and "construction" share "construct"
                // (9 characters), so true.
                int overlap = Math.Min(word.Length, cue.Length);
                int shared = 0;
                for (int i = 0; i < overlap; i++)
                {
                    if (word[i] != cue[i])
                    {
                        break;
                    }

                    shared++;
                }

                if (shared >= 4)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>Join surfaces as English prose with a serial "and".</summary>
    public static string JoinEnglishList(IReadOnlyList<string> items) => items.Count switch
    {
        0 => string.Empty,
        1 => items[0],
        2 => items[0] + " and " + items[1],
        _ => string.Format(
            CultureInfo.InvariantCulture,
            "{0}, and {1}",
            string.Join(", ", items.Take(items.Count - 1)),
            items[^1]),
    };

    /// <summary>
    /// Pipeline context: shared vocabulary, stores and language pack.
    /// </summary>
    /// <param name="Vocab">Shared vocabulary.</param>
    /// <param name="Compounds">Compound store.</param>
    /// <param name="Entities">Entity store.</param>
    /// <param name="Articles">Article store (provenance).</param>
    /// <param name="GrammarTriples">Grammar triple triple-store.</param>
    /// <param name="NgramOracle">Optional n-gram oracle.</param>
    /// <param name="Language">Active language pack.</param>
    /// <param name="Scratch">Optional per-query working-memory scratch for location-hop provenance.</param>
    public sealed record Context(
        Brabevex.Engine.Vocab.Vocab Vocab,
        CompoundStore Compounds,
        EntityStore Entities,
        ArticleStore Articles,
        Brabevex.Engine.Substrate.GrammarTriples.Store GrammarTriples,
        NgramOracle? NgramOracle,
        ILanguage Language,
        WorkingMemoryScratch? Scratch = null);
}
