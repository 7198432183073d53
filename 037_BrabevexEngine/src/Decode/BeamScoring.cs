using Brabevex.Engine.Language;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Vocab;
using GrammarTriples = Brabevex.Engine.Substrate.GrammarTriples;

namespace Brabevex.Engine.Decode;

/// <summary>
/// Scoring helper functions used inside the beam decoder. Pure functions —
/// no per-query state, no caches. They take the decoder's existing structures
/// (Sources, beam fields, vocab, compounds) as input and return a signal value.
///
/// Kept out of the main decode loop so it stays readable and so each
/// scoring term can be tested in isolation.
/// </summary>
public static class BeamScoring
{
    /// <summary>
    /// Return the start index in <paramref name="leadPath"/> at which
    /// <paramref name="suffix"/> begins matching, or null if the suffix
    /// cannot be located.
    ///
    /// Search order: leftmost position first; the first matching start
    /// index is returned.
    /// </summary>
    public static int? StartWithMatch(
        IReadOnlyList<TokenId> leadPath,
        IReadOnlyList<TokenId> suffix)
    {
        ArgumentNullException.ThrowIfNull(leadPath);
        ArgumentNullException.ThrowIfNull(suffix);

        if (suffix.Count > leadPath.Count) return null;

        // The bound Count - suffix.Count keeps start + i inside leadPath; the earlier length check
        // keeps this bound from going negative. An empty suffix matches at 0.
        for (int start = 0; start <= leadPath.Count - suffix.Count; start++)
        {
            bool ok = true;
            for (int i = 0; i < suffix.Count; i++)
            {
                // Only SurfaceId is compared, so tokens that differ in their other TokenId part
                // still match.
                if (leadPath[start + i].SurfaceId != suffix[i].SurfaceId) { ok = false; break; }
            }
            if (ok) return start;
        }
        return null;
    }

    /// <summary>
    /// Find the largest K (1..5) such that beam's last K tokens match
    /// K consecutive tokens of leadPath. Returns the lead-path index of
    /// the last matching token — so (result+1) is the first lead-path
    /// element the beam hasn't consumed yet.
    ///
    /// Returns null when no match (offTrack). Larger K is tried first;
    /// for a given K the match at the latest lead-path position wins.
    /// </summary>
    public static int? LeadMatchPosition(
        IReadOnlyList<TokenId> beamSeq,
        IReadOnlyList<TokenId> leadPath)
    {
        ArgumentNullException.ThrowIfNull(beamSeq);
        ArgumentNullException.ThrowIfNull(leadPath);
        if (leadPath.Count == 0 || beamSeq.Count == 0) return null;

        // K is capped at 5, so a beam that has followed the lead path for more than 5 tokens is
        // matched on its last 5 only; a repeated 5-token run in the lead path resolves to its
        // latest occurrence.
        int maxK = Math.Min(Math.Min(beamSeq.Count, leadPath.Count), 5);
        for (int K = maxK; K >= 1; K--)
        {
            int beamStart = beamSeq.Count - K;
            int? latest = null;
            for (int leadStart = 0; leadStart <= leadPath.Count - K; leadStart++)
            {
                bool ok = true;
                for (int i = 0; i < K; i++)
                {
                    if (leadPath[leadStart + i].SurfaceId !=
                        beamSeq[beamStart + i].SurfaceId) { ok = false; break; }
                }
                // Later starts overwrite earlier ones, so for a given K the latest lead-path match
                // wins. Example: K=2, lead path A B C A B, beam ending A B gives 4 rather than 1.
                if (ok) latest = leadStart + K - 1;
            }
            // The first K with any match returns, so a longer overlap always beats a shorter one
            // even when the shorter one sits later in the lead path.
            if (latest.HasValue) return latest;
        }
        return null;
    }

    /// <summary>
    /// True if any sentence of the beam's rendered text (including the
    /// trailing partial sentence when no terminator has been emitted yet)
    /// has a <c>Hash64</c> in <paramref name="suppress"/>. Used by the
    /// decoder's sentence-level repetition rule to prevent emitting a
    /// forbidden repeated sentence in the output.
    ///
    /// Renders <paramref name="beam"/>.<see cref="Beam.Seq"/>, splits the
    /// text at the language's sentence terminator characters (each
    /// terminator stays with its sentence), hashes each trimmed sentence
    /// via <see cref="SentenceHash.Compute"/> and checks membership in
    /// <paramref name="suppress"/>.
    /// </summary>
    public static bool BeamHasRepeat(
        Beam beam,
        Vocab.Vocab vocab,
        CompoundStore compounds,
        ILanguage language,
        IReadOnlySet<ulong> suppress)
    {
        ArgumentNullException.ThrowIfNull(beam);
        ArgumentNullException.ThrowIfNull(suppress);

        // Cheap fast-exit: no entries to check against → nothing to match.
        if (suppress.Count == 0) return false;

        var rendered = TokenRender.Render(beam.Seq, vocab, compounds, language);
        var sb = new System.Text.StringBuilder();
        foreach (char ch in rendered)
        {
            sb.Append(ch);
            // The terminator is appended before the check, so each hashed sentence keeps its
            // terminator, and the hashes in suppress must have been computed the same way.
            if (language.IsSentenceTerminatorChar(ch))
            {
                // This sentence is now complete. Check it against the
                // suppress set before moving on to subsequent sentences.
                string completed = sb.ToString().Trim();
                // A terminator run such as "?!" leaves a lone "!" as its own piece, and that piece
                // is hashed too.
                if (completed.Length > 0 &&
                    suppress.Contains(SentenceHash.Compute(completed)))
                {
                    return true;
                }
                sb.Clear();
            }
        }
        // Check the trailing partial sentence (no terminator yet) too.
        string trailing = sb.ToString().Trim();
        // The partial sentence is checked as well, so a beam whose unfinished sentence hashes to a
        // suppressed entry is flagged before a terminator appears.
        return trailing.Length > 0 && suppress.Contains(SentenceHash.Compute(trailing));
    }

    // =================== COVERAGE SCORING (4e) ===================

    /// <summary>
    /// Compute per-article BFS distance from relation-term tokens to every
    /// reachable token in each article's bigram graph.
    ///
    /// Uses REVERSE bigram edges (an edge from B to A means B follows A).
    /// BFS starts at each surface-id among <paramref name="relationTermIds"/>
    /// and walks predecessor links — tokens upstream in text get small
    /// distances, tokens downstream get larger ones.
    ///
    /// Across multiple articles, keeps the smallest distance found per
    /// surface-id.
    ///
    /// <paramref name="maxDepth"/> caps the BFS. Tokens reachable only
    /// beyond the cap stay missing from the map and are treated as
    /// distance=infinity by callers.
    /// </summary>
    public static Dictionary<uint, uint> ComputeRelationProximity(
        IReadOnlyList<(Article Art, float Weight)> sources,
        IReadOnlyList<uint> relationTermIds,
        uint maxDepth)
    {
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(relationTermIds);

        var dist = new Dictionary<uint, uint>();
        if (relationTermIds.Count == 0) return dist;

        foreach (var (art, _) in sources)
        {
            // Build reverse adjacency map: for each target token T, the
            // list of tokens that bigram-precede it.
            var reverse = new Dictionary<TokenId, List<TokenId>>();
            foreach (var ((A, B), _) in art.Graph.Bigrams)
            {
                if (!reverse.TryGetValue(B, out var preds))
                {
                    preds = new List<TokenId>();
                    reverse[B] = preds;
                }
                preds.Add(A);
            }

            // BFS from all relation tokens (they're the "seeds" with d=0).
            var q = new Queue<(TokenId t, uint d)>();
            var visited = new HashSet<uint>();
            foreach (uint sid in relationTermIds)
            {
                var rt = TokenId.From(sid, 0);
                // Seeding happens per article, but the seed distance is 0 every time, so
                // re-seeding never raises an entry that an earlier article already lowered.
                if (!dist.TryGetValue(sid, out var existing) || existing > 0)
                    dist[sid] = 0;  // relation tokens are distance 0 — the ideal
                // Seeds are built with a second part of 0, so only bigram nodes keyed exactly that
                // way are reached from a seed; preds carry their own full TokenId onward.
                visited.Add(sid);
                q.Enqueue((rt, 0));
            }

            while (q.Count > 0)
            {
                var (tid, d) = q.Dequeue();
                // Nodes at maxDepth are kept but not expanded. With maxDepth 0 only the seeds are
                // in the map; with maxDepth 2 a token two bigrams upstream gets distance 2.
                if (d >= maxDepth) continue;
                if (!reverse.TryGetValue(tid, out var preds)) continue;
                foreach (var p in preds)
                {
                    uint pSid = p.SurfaceId;
                    uint pD = d + 1;
                    // Each node is expanded once per article; dist keeps its
                    // shortest distance over all articles.
                    if (visited.Add(pSid))
                    {
                        if (!dist.TryGetValue(pSid, out var existing) || existing > pD)
                            dist[pSid] = pD;
                        q.Enqueue((p, pD));
                    }
                }
            }
        }
        return dist;
    }

    /// <summary>
    /// Extract the relation-term surface-ids for the resolved subject.
    ///
    /// For a query like "What is the collision of the particles containing
    /// the quasar?" the resolved subject may be "collision", and the
    /// remaining subject words "of", "the", "particles", "containing",
    /// "the", "quasar" form a relation chain above the subject.
    ///
    /// Strip the resolved subject's surface from the start of the full
    /// subject, then for every remaining word whose class is not Function
    /// collect the surface-ids of the language's relation synonyms for it.
    /// Returns distinct SurfaceIds in source order.
    ///
    /// Empty list means nothing remained beyond the resolved subject —
    /// coverage scoring no-ops.
    /// </summary>
    public static List<uint> ExtractRelationTermIds(
        string fullSubjectSurface,
        string resolvedSubjectSurface,
        Vocab.Vocab vocab,
        ILanguage language)
    {
        ArgumentNullException.ThrowIfNull(fullSubjectSurface);
        ArgumentNullException.ThrowIfNull(resolvedSubjectSurface);
        ArgumentNullException.ThrowIfNull(vocab);
        ArgumentNullException.ThrowIfNull(language);

        // Remaining = everything in fullSubjectSurface after stripping the
        // resolved subject's surface text from its beginning.
        string remaining = fullSubjectSurface.StartsWith(resolvedSubjectSurface, StringComparison.Ordinal)
            ? fullSubjectSurface.Substring(resolvedSubjectSurface.Length)
            : fullSubjectSurface;
        remaining = remaining.Trim();
        var outList = new List<uint>();
        if (remaining.Length == 0) return outList;

        // Simple whitespace tokenization.
        var words = remaining.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        foreach (var w in words)
        {
            string lower = w.ToLowerInvariant();
            if (language.Classify(lower).IsFunction()) continue;
            foreach (var syn in language.RelationSynonyms(lower))
                if (vocab.TryGetId(syn, out uint sid) && !outList.Contains(sid))
                    outList.Add(sid);
        }
        return outList;
    }

    /// <summary>
    /// Collect surface-ids of the object words of triples whose subject
    /// matches <paramref name="subjectSurface"/> (by key or by surface).
    /// These are the value tokens the decoder is biased toward.
    ///
    /// Each triple's object surface is split on spaces; words whose class
    /// is not Function and that exist in the vocab are returned, distinct,
    /// in the order found.
    /// </summary>
    public static List<uint> ExtractTripleValueIds(
        GrammarTriples.Store triples,
        string subjectSurface,
        Vocab.Vocab vocab,
        ILanguage language)
    {
        ArgumentNullException.ThrowIfNull(triples);
        ArgumentNullException.ThrowIfNull(subjectSurface);
        ArgumentNullException.ThrowIfNull(vocab);
        ArgumentNullException.ThrowIfNull(language);

        var outList = new List<uint>();
        var seen = new HashSet<uint>();
        // Lower-casing here and on each object word relies on the vocab being keyed by lower-case
        // surface for TryGetId to find it.
        string subject = subjectSurface.Trim().ToLowerInvariant();
        if (subject.Length == 0) return outList;

        var records = triples.Query(subject, null);
        // Key and surface queries can return the same record twice; the seen set keeps each id
        // only once, so duplicates cost time but not output.
        records.AddRange(triples.QueryBySurface(subject, null));
        foreach (var record in records)
        {
            string? obj = record.Obj?.Surface;
            if (string.IsNullOrEmpty(obj)) continue;
            foreach (var w in obj.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                string lower = w.ToLowerInvariant();
                if (!language.Classify(lower).IsFunction() &&
                    vocab.TryGetId(lower, out uint sid) && seen.Add(sid))
                {
                    outList.Add(sid);
                }
            }
        }
        return outList;
    }

    /// <summary>
    /// Find the dominant single-token sentence-subject pronoun across the
    /// beam sources, weighted by query-time similarity.
    ///
    /// Walks each article's SentenceInitial counts for entries whose
    /// TokenId matches one of <paramref name="language"/>'s third-person
    /// pronouns. Accumulates weight × count across articles, returns the
    /// pronoun token with the highest total weight, or null if none found.
    ///
    /// The returned pronoun is meant to be used as the beam's first seed
    /// token, so expansion starts from a sentence-start subject position
    /// ("it is [Y]", "they are [Y]") rather than clause-middle positions.
    /// </summary>
    public static TokenId? DominantPronoun(
        IReadOnlyList<(Article Art, float Weight)> sources,
        Vocab.Vocab vocab,
        ILanguage language)
    {
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(vocab);
        ArgumentNullException.ThrowIfNull(language);

        var pronouns = language.ThirdPersonPronouns;
        if (pronouns.Count == 0) return null;

        // Resolve pronoun surfaces in the current vocab to TokenIds once.
        var pronTokens = new List<TokenId>();
        foreach (var p in pronouns)
        {
            if (vocab.TryGetId(p, out uint sid))
                pronTokens.Add(TokenId.From(sid, 0));
        }
        if (pronTokens.Count == 0) return null;

        var score = new Dictionary<TokenId, double>();
        foreach (var (art, weight) in sources)
        {
            foreach (var (tok, count) in art.Graph.SentenceInitial)
            {
                if (!pronTokens.Contains(tok)) continue;
                score.TryGetValue(tok, out double s);
                // A zero or negative weight can leave a pronoun in the map with a total that is
                // not positive, and it can still be returned as best.
                score[tok] = s + (float)count * weight;
            }
        }
        if (score.Count == 0) return null;

        // Ties keep whichever entry enumerates first, because only a strictly greater total
        // replaces best; Dictionary enumeration order decides that tie.
        var best = score.First();
        foreach (var kv in score)
            if (kv.Value > best.Value) best = kv;
        return best.Key;
    }

    /// <summary>
    /// Returns true when the candidate next-token is a "noise" entry that
    /// should be pushed down when the beam's lead-path is anchored.
    ///
    /// Policy: single letters that are not standalone words in the
    /// language, and bare digit strings. Unknown tokens and sentence
    /// terminators are never noise.
    /// </summary>
    public static bool IsNoiseCandidate(TokenId t, Vocab.Vocab vocab, ILanguage language)
    {
        // Ids with this bit set are never noise and are not looked up in the vocab.
        if ((t.SurfaceId & 0x800000u) != 0) return false;
        string surface = vocab.Surface(t.SurfaceId);
        // Never suppress sentence terminators — those are the safe-stop signal.
        if (language.IsSentenceTerminal(surface)) return false;
        // Letter tokens: only the language's standalone letter words carry meaning
        if (surface.Length == 1)
        {
            char letter = char.ToLowerInvariant(surface[0]);
            // Any single-character surface lands here, digits and punctuation included, so a lone
            // digit is noise unless the language lists it as a standalone letter word.
            return !language.StandaloneLetterWords.Contains(letter);
        }
        // Bare number: all digits, length > 0
        foreach (char c in surface)
            if (!char.IsAsciiDigit(c)) return false;
        // Reached only for surfaces of length 0 or at least 2, so the empty surface is never
        // noise, and "42" is noise while "4a" is not.
        return surface.Length > 0;
    }

    /// <summary>
    /// True when <paramref name="next"/>'s surface-id already appears in the
    /// last <paramref name="window"/> tokens of the beam. Used to
    /// penalize relation-term re-entry so that relation bonuses don't
    /// produce "above above above above above..." outputs.
    /// </summary>
    public static bool RelationRecentlyUsed(Beam beam, TokenId next, int window)
    {
        ArgumentNullException.ThrowIfNull(beam);
        int total = beam.Seq.Count;
        // A window of 0 or less makes lo equal to total, so the loop is empty and the result is
        // false.
        int lo = Math.Max(0, total - window);
        uint sid = next.SurfaceId;
        for (int i = lo; i < total; i++)
            if (beam.Seq[i].SurfaceId == sid) return true;
        return false;
    }

    // =================== END COVERAGE SCORING ===================

    /// <summary>
    /// Compute a local repetition penalty for <paramref name="next"/>
    /// given the beam's recent history.
    ///
    /// Looks at the last <c>RecentWindow</c> tokens (8); for each one
    /// whose <see cref="TokenId.SurfaceId"/> equals <paramref name="next"/>'s
    /// SurfaceId, adds +5 to the penalty. Returns the total penalty as
    /// a non-negative float — the caller should subtract this from the
    /// candidate's total score.
    ///
    /// Heavy treatment (5 points per recent occurrence, capped implicitly
    /// by the 8-token window) so the beam demonstrably avoids loops when
    /// any non-identical alternative scores within reach.
    /// </summary>
    public static float RepetitionPenalty(Beam beam, TokenId next)
    {
        ArgumentNullException.ThrowIfNull(beam);
        const int RecentWindow = 8;
        const float PenaltyPerRepeat = 5f;

        int total = beam.Seq.Count;
        int lo = Math.Max(0, total - RecentWindow);
        uint targetSurface = next.SurfaceId;
        uint repeatCount = 0;
        for (int i = lo; i < total; i++)
            if (beam.Seq[i].SurfaceId == targetSurface) repeatCount++;
        // The result ranges from 0 to 40: at most 8 window tokens times 5. Example: two matches
        // among the last 8 give 10.
        return PenaltyPerRepeat * repeatCount;
    }

    /// <summary>
    /// True if emitting <paramref name="next"/> would reproduce a token
    /// subsequence (length 3) that already appears in the beam at some
    /// earlier position. Specifically: beam's last 2 tokens are (X, Y);
    /// candidate extends to (X, Y, Z). If (X, Y, Z) has already been seen
    /// earlier in the beam, that is a 3-cycle repetition — the beam is
    /// about to loop. Hard-reject so the search prefers any
    /// non-cycle alternative.
    ///
    /// Compares TokenId.SurfaceId at each position so morphological
    /// discrimination is preserved. On a beam shorter than 3 tokens, or
    /// with fewer than 2 tokens of history, no cycle is possible — returns
    /// false.
    /// </summary>
    public static bool CreatesCycle(Beam beam, TokenId next)
    {
        ArgumentNullException.ThrowIfNull(beam);
        int total = beam.Seq.Count;
        // With two tokens there is no earlier triple yet; scanHi becomes 0 below, so the loop
        // still returns false.
        if (total < 2) return false;
        uint x = beam.Seq[total - 2].SurfaceId;
        uint y = beam.Seq[total - 1].SurfaceId;
        uint z = next.SurfaceId;

        // Scan for an earlier (x, y, z) triple. We allow matches where the
        // earlier triple's final token (z') is at any index < total-1 (so
        // (x, y, z') were complete before). Use the explicit upper bound
        // max(0, total-2) so empty ranges are well-defined.
        uint seen = 0;
        int scanHi = Math.Max(0, total - 2);
        // Since i + 2 is less than total, a match uses only tokens already emitted; the candidate
        // triple itself, the last two tokens plus next, is never compared against itself.
        for (int i = 0; i < scanHi; i++)
        {
            if (beam.Seq[i].SurfaceId != x) continue;
            if (beam.Seq[i + 1].SurfaceId != y) continue;
            if (beam.Seq[i + 2].SurfaceId != z) continue;
            seen++;
            // Hard reject after any earlier occurrence. One match is
            // enough to flag a cycle.
            if (seen >= 1) return true;
        }
        return false;
    }
}
