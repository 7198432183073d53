/*
 * Builds lookup keys for names and picks between rival senses, using the compound, entity, article
 * and n-gram stores. CandidateKeys gathers the lowercased surface, "e<id>" entity keys and
 * canonical display strings from three paths: an exact compound match, a vocabulary match and a
 * compound found by affix. It then adds concept-overlay expansions, and SubjectCandidateKeys
 * extends this for a proper-noun last word. ResolveCompoundByAffix and AmbiguousCandidates rank
 * compounds that begin or end with a single word by article sentence counts, and
 * ResolveCompoundByAffix falls back to unigram counts. CompetingSenseSubjects feeds
 * ExcludeCompetingSenses, which drops records from rival compounds, and PreferReferentialAgents
 * narrows tied winners with NamesReferent. The class holds no state, and its methods scan
 * compounds.All and articles.All linearly.
 */
using Brabevex.Engine.Tokens;

namespace Brabevex.Engine.Compare;

/// <summary>
/// Shared query-key construction and parse-competition heuristics.
/// </summary>
public static class ReasonerKeys
{
    /// <summary>Candidate graph keys for a surface string (no side effects).</summary>
    public static List<string> CandidateKeys(
        string surface,
        Vocab.Vocab vocab,
        Substrate.CompoundStore compounds,
        Substrate.EntityStore entities,
        Substrate.ArticleStore articles,
        Substrate.NgramOracle ngramOracle)
    {
        ArgumentNullException.ThrowIfNull(surface);
        ArgumentNullException.ThrowIfNull(vocab);
        ArgumentNullException.ThrowIfNull(compounds);
        ArgumentNullException.ThrowIfNull(entities);
        ArgumentNullException.ThrowIfNull(articles);
        ArgumentNullException.ThrowIfNull(ngramOracle);

        List<string> keys = [];
        // Keys are compared as invariant-lowercase strings, and the lowered surface is always the
        // first element of the returned list.
        string lower = surface.ToLowerInvariant();
        keys.Add(lower);

        // Exact whole-surface match against compound display text, ignoring case. Compound token
        // ids are always built with 0 as the second argument to TokenId.From, which is also the
        // form used for entity and article lookups below.
        Brabevex.Engine.Tokens.TokenId? compoundTid = LookupCompoundBySurface(lower, compounds, vocab);
        if (compoundTid is { } ctid)
        {
            Substrate.EntityId? eid = entities.Resolve(ctid);
            if (eid is { } compoundEid)
            {
                // Entity keys have the form "e" followed by the numeric id, so entity 42 gives
                // "e42". PrettyKey parses this form back into a label.
                keys.Add($"e{compoundEid.Value}");
                AddCanonicalSurfaceKey(keys, compoundEid, entities, compounds, vocab);
            }
        }

        // This path runs even when the compound path already matched, so one surface can
        // contribute keys from both.
        if (vocab.TryGetId(lower, out uint surfaceId))
        {
            Brabevex.Engine.Tokens.TokenId tid = Brabevex.Engine.Tokens.TokenId.From(surfaceId, 0);
            Substrate.EntityId? eid = entities.Resolve(tid);
            if (eid is { } resolvedEid)
            {
                keys.Add($"e{resolvedEid.Value}");
                AddCanonicalSurfaceKey(keys, resolvedEid, entities, compounds, vocab);
            }
        }

        // Affix resolution applies only to single words. A multi-word surface such as "new york"
        // skips it, because ResolveCompoundByAffix wraps the word in a single space.
        if (!lower.Contains(' ', StringComparison.Ordinal))
        {
            compoundTid = ResolveCompoundByAffix(lower, compounds, articles, ngramOracle);
            if (compoundTid is { } ctid2)
            {
                Substrate.EntityId? eid = entities.Resolve(ctid2);
                if (eid is { } compoundEid)
                {
                    keys.Add($"e{compoundEid.Value}");
                }
                // The compound's display text is added even when no entity resolves for that
                // compound.
                Substrate.CompoundEntry? ce = compounds.Get(ctid2.SurfaceId);
                if (ce is not null)
                {
                    string display = ce.Display.ToLowerInvariant();
                    if (!keys.Contains(display))
                    {
                        keys.Add(display);
                    }
                }
            }
        }

        // Concept expansion receives the original, non-lowered surface. Its results are appended
        // only if they are not already present, so earlier keys keep their positions.
        foreach (string ck in Concepts.ConceptOverlay.ExpandCandidateKeys(Concepts.ConceptMap.Pilot, surface, null))
        {
            if (!keys.Contains(ck))
            {
                keys.Add(ck);
            }
        }

        return keys;
    }

    /// <summary>
    /// Appends the lowercased canonical surface of an entity, preferring compound display text over
    /// the vocabulary surface for the same id. It does nothing when the entity is unknown.
    /// </summary>
    private static void AddCanonicalSurfaceKey(List<string> keys, Substrate.EntityId eid, Substrate.EntityStore entities,
        Substrate.CompoundStore compounds, Vocab.Vocab vocab)
    {
        Substrate.Entity? ent = entities.Get(eid);
        if (ent is null)
        {
            return;
        }
        uint surfaceId = ent.Canonical.SurfaceId;
        Substrate.CompoundEntry? ce = compounds.Get(surfaceId);
        string text = (ce is not null ? ce.Display : vocab.Surface(surfaceId)).ToLowerInvariant();
        if (!keys.Contains(text))
        {
            keys.Add(text);
        }
    }

    /// <summary>Human-readable answer label for binding keys.</summary>
    public static string PrettyKey(string key, Vocab.Vocab vocab, Substrate.CompoundStore compounds, Substrate.EntityStore entities)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(vocab);
        ArgumentNullException.ThrowIfNull(compounds);
        ArgumentNullException.ThrowIfNull(entities);

        // Non-entity keys pass through unchanged. A plain word that starts with 'e', such as
        // "eagle", fails the uint parse below and is also returned as is.
        if (!key.StartsWith('e'))
        {
            return key;
        }
        if (!uint.TryParse(key.AsSpan(1), out uint eidVal))
        {
            return key;
        }

        Substrate.Entity? ent = entities.Get(new Substrate.EntityId(eidVal));
        if (ent is null)
        {
            return key;
        }

        // Unlike the key builders, the label keeps the compound's original casing and uses
        // vocab.Display rather than the lowercased vocab.Surface.
        uint canonId = ent.Canonical.SurfaceId;
        Substrate.CompoundEntry? ce = compounds.Get(canonId);
        if (ce is not null)
        {
            return ce.Display;
        }
        return vocab.Display(canonId);
    }

    /// <summary>Find a compound whose name is a suffix or prefix of <paramref name="word"/>.</summary>
    public static Brabevex.Engine.Tokens.TokenId? ResolveCompoundByAffix(string word, Substrate.CompoundStore compounds, Substrate.ArticleStore articles, Substrate.NgramOracle ngramOracle)
    {
        // Padding with a space forces whole-word matches. For "york", " york" matches "new york"
        // but not "newyork", and "york " does not match "yorkshire". The word is compared against
        // lowercased displays, so it must already be lowercase to match.
        string wordSuffix = " " + word;
        string wordPrefix = word + " ";

        (Brabevex.Engine.Tokens.TokenId, int)? bestArticleHit = null;
        (Brabevex.Engine.Tokens.TokenId, ulong)? bestNgram = null;

        foreach (Substrate.CompoundEntry entry in compounds.All)
        {
            string compDisplay = entry.Display.ToLowerInvariant();
            bool isSuffix = compDisplay.EndsWith(wordSuffix, StringComparison.Ordinal);
            bool isPrefix = compDisplay.StartsWith(wordPrefix, StringComparison.Ordinal);
            if (!isSuffix && !isPrefix)
            {
                continue;
            }
            // A match on the prefix only is accepted when the remainder is wrapped in parentheses,
            // or is a single space-free token ending in '.'. Because && binds tighter than ||,
            // "mercury (planet)" and "washington d.c." pass, while "mercury poisoning" is skipped.
            if (!isSuffix)
            {
                string remainder = compDisplay[wordPrefix.Length..];
                if (!(remainder.StartsWith('(') && remainder.EndsWith(')') ||
                      (!remainder.Contains(' ', StringComparison.Ordinal) && remainder.EndsWith('.'))))
                {
                    continue;
                }
            }

            Brabevex.Engine.Tokens.TokenId tid = Brabevex.Engine.Tokens.TokenId.From(entry.SurfaceId, 0);
            // Article evidence is the total sentence count over every article whose subject is
            // this compound, not the number of articles.
            int articleHits = 0;
            foreach (Substrate.Article art in articles.All)
            {
                if (art.Subject.Equals(tid))
                {
                    articleHits += art.SentenceCount;
                }
            }

            if (articleHits > 0)
            {
                // The strict greater-than keeps the earlier compound in store order when hit
                // counts tie. The same rule applies to the n-gram best below.
                if (bestArticleHit is null || articleHits > bestArticleHit.Value.Item2)
                {
                    bestArticleHit = (tid, articleHits);
                }
            }

            ulong ng = ngramOracle.Unigram(tid);
            if (ng > 0)
            {
                if (bestNgram is null || ng > bestNgram.Value.Item2)
                {
                    bestNgram = (tid, ng);
                }
            }
        }

        // Any article evidence outranks n-gram evidence. A compound with one article sentence wins
        // over another with a large unigram count but no articles, and null is returned only when
        // neither kind of evidence exists.
        if (bestArticleHit.HasValue)
        {
            return bestArticleHit.Value.Item1;
        }
        if (bestNgram.HasValue)
        {
            return bestNgram.Value.Item1;
        }
        return null;
    }

    /// <summary>True when <paramref name="word"/> is the subject of a stored article.</summary>
    public static bool WordHeadsOwnArticle(string word, Vocab.Vocab vocab, Substrate.ArticleStore articles)
    {
        ArgumentNullException.ThrowIfNull(word);
        ArgumentNullException.ThrowIfNull(vocab);
        ArgumentNullException.ThrowIfNull(articles);

        // The word is lowercased and looked up as token revision 0. One article with that subject
        // and at least one sentence is enough to return true.
        if (!vocab.TryGetId(word.ToLowerInvariant(), out uint wordId))
        {
            return false;
        }
        Brabevex.Engine.Tokens.TokenId wordTid = Brabevex.Engine.Tokens.TokenId.From(wordId, 0);
        foreach (Substrate.Article art in articles.All)
        {
            if (art.Subject.Equals(wordTid) && art.SentenceCount > 0)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Surface strings whose compounds share a word suffix with <paramref name="word"/>.</summary>
    public static List<(string Surface, int HitCount)> AmbiguousCandidates(
        string word,
        Substrate.CompoundStore compounds,
        Substrate.ArticleStore articles)
    {
        return AmbiguousCandidates(word, compounds, articles, null);
    }

    /// <summary>Surface candidates including bare vocabulary head when present as an article subject.</summary>
    public static List<(string Surface, int HitCount)> AmbiguousCandidates(
        string word,
        Substrate.CompoundStore compounds,
        Substrate.ArticleStore articles,
        Vocab.Vocab? vocab)
    {
        ArgumentNullException.ThrowIfNull(word);
        ArgumentNullException.ThrowIfNull(compounds);
        ArgumentNullException.ThrowIfNull(articles);

        string lower = word.ToLowerInvariant();
        // Empty or multi-word input yields an empty list, so only single words are ever treated as
        // ambiguous.
        if (lower.Length == 0 || lower.Contains(' ', StringComparison.Ordinal))
        {
            return [];
        }

        string suffix = " " + lower;
        string prefix = lower + " ";
        List<(string Surface, int HitCount)> candidates = [];

        foreach (Substrate.CompoundEntry entry in compounds.All)
        {
            string disp = entry.Display.ToLowerInvariant();
            // Unlike ResolveCompoundByAffix, this does not restrict what follows a prefix, so
            // "mercury poisoning" is a candidate for "mercury".
            if (!disp.EndsWith(suffix, StringComparison.Ordinal) && !disp.StartsWith(prefix, StringComparison.Ordinal))
            {
                continue;
            }

            Brabevex.Engine.Tokens.TokenId tid = Brabevex.Engine.Tokens.TokenId.From(entry.SurfaceId, 0);
            int hits = 0;
            foreach (Substrate.Article art in articles.All)
            {
                if (art.Subject.Equals(tid))
                {
                    hits += art.SentenceCount;
                }
            }

            // Compounds without article sentences are dropped, and kept entries retain the
            // display's original casing.
            if (hits > 0)
            {
                candidates.Add((entry.Display, hits));
            }
        }

        // The bare word is added, lowercased, only when at least one compound candidate already
        // exists. A word with no compound rivals therefore never forms a list by itself.
        if (vocab is not null && candidates.Count > 0)
        {
            if (vocab.TryGetId(lower, out uint wordId))
            {
                Brabevex.Engine.Tokens.TokenId wordTid = Brabevex.Engine.Tokens.TokenId.From(wordId, 0);
                int hits = 0;
                foreach (Substrate.Article art in articles.All)
                {
                    if (art.Subject.Equals(wordTid))
                    {
                        hits += art.SentenceCount;
                    }
                }

                if (hits > 0)
                {
                    candidates.Add((lower, hits));
                }
            }
        }

        // Sorts by hit count, highest first. For example, [("mercury (planet)", 12), ("mercury",
        // 30)] puts "mercury" first. List.Sort is not stable, so the order of tied entries is not
        // guaranteed.
        candidates.Sort((a, b) => b.HitCount.CompareTo(a.HitCount));
        return candidates;
    }


    /// <summary>Candidate graph keys when the prompt names a sense subject (not a role object).</summary>
    public static List<string> SubjectCandidateKeys(
        string surface,
        Vocab.Vocab vocab,
        Substrate.CompoundStore compounds,
        Substrate.EntityStore entities,
        Substrate.ArticleStore articles,
        Substrate.NgramOracle ngramOracle)
    {
        ArgumentNullException.ThrowIfNull(surface);
        ArgumentNullException.ThrowIfNull(vocab);

        // A single-word surface returns exactly the CandidateKeys result.
        List<string> keys = CandidateKeys(surface, vocab, compounds, entities, articles, ngramOracle);
        string lowerSurface = surface.ToLowerInvariant();
        if (!lowerSurface.Contains(' ', StringComparison.Ordinal))
        {
            return keys;
        }

        // Only a token equal to the surface's final word passes both the EndsWith check and the
        // word-boundary check below. For "river thames", "thames" proceeds with the prefix "river
        // ", while "river" fails EndsWith.
        foreach (string tokenText in surface.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            string lowerPart = tokenText.ToLowerInvariant();
            if (lowerPart == lowerSurface || !lowerSurface.EndsWith(lowerPart, StringComparison.Ordinal))
            {
                continue;
            }

            string prefix = lowerSurface[..^lowerPart.Length];
            if (prefix.Length > 0 && !prefix.EndsWith(' '))
            {
                continue;
            }

            if (!vocab.TryGetId(lowerPart, out uint wordId))
            {
                continue;
            }

            // Only a final word classed as ProperNoun adds keys. It adds the word itself, its
            // entity key, and the key and display of its affix-resolved compound, each only if not
            // already present.
            if (vocab.Class(wordId) != Brabevex.Engine.Tokens.OpClass.ProperNoun)
            {
                continue;
            }

            if (!keys.Contains(lowerPart))
            {
                keys.Add(lowerPart);
            }

            Brabevex.Engine.Tokens.TokenId wordTid = Brabevex.Engine.Tokens.TokenId.From(wordId, 0);
            Substrate.EntityId? wordEid = entities.Resolve(wordTid);
            if (wordEid is { } eid)
            {
                string e = $"e{eid.Value}";
                if (!keys.Contains(e))
                {
                    keys.Add(e);
                }
            }

            Brabevex.Engine.Tokens.TokenId? compoundTid = ResolveCompoundByAffix(lowerPart, compounds, articles, ngramOracle);
            if (compoundTid is { } ctid)
            {
                Substrate.EntityId? ceid = entities.Resolve(ctid);
                if (ceid is { } compoundEid)
                {
                    string ce = $"e{compoundEid.Value}";
                    if (!keys.Contains(ce))
                    {
                        keys.Add(ce);
                    }
                }
                Substrate.CompoundEntry? entry = compounds.Get(ctid.SurfaceId);
                if (entry is not null)
                {
                    string disp = entry.Display.ToLowerInvariant();
                    if (!keys.Contains(disp))
                    {
                        keys.Add(disp);
                    }
                }
            }
        }

        return keys;
    }

    /// <summary>Drop records from a competing compound subject sharing a word with <paramref name="subject"/>.</summary>
    public static List<Substrate.GrammarTriples.Record> ExcludeCompetingSenses(
        List<Substrate.GrammarTriples.Record> records,
        string subject,
        Substrate.CompoundStore compounds,
        Substrate.ArticleStore articles)
    {
        ArgumentNullException.ThrowIfNull(records);
        ArgumentNullException.ThrowIfNull(subject);
        ArgumentNullException.ThrowIfNull(articles);

        // When no competitors exist, the same list instance is returned rather than a copy.
        // Otherwise a new filtered list is built.
        HashSet<Brabevex.Engine.Tokens.TokenId> competing = CompetingSenseSubjects(subject, compounds, articles);
        if (competing.Count == 0)
        {
            return records;
        }

        return records.Where(r =>
        {
            Substrate.Article? art = articles.Get(r.ArticleId);
            // Records whose article cannot be found are kept, so only a known rival subject
            // removes a record.
            return art is null || !competing.Contains(art.Subject);
        }).ToList();
    }

    /// <summary>When multiple agents win, prefer those whose subject names a referent.</summary>
    public static List<Substrate.GrammarTriples.Record> PreferReferentialAgents(
        List<Substrate.GrammarTriples.Record> winners,
        Vocab.Vocab vocab,
        Language.ILanguage language,
        Substrate.CompoundStore? compounds = null)
    {
        ArgumentNullException.ThrowIfNull(winners);
        ArgumentNullException.ThrowIfNull(vocab);
        ArgumentNullException.ThrowIfNull(language);

        // With zero or one winner there is nothing to choose between.
        if (winners.Count < 2)
        {
            return winners;
        }

        List<Substrate.GrammarTriples.Record> filtered = winners
            .Where(r => NamesReferent(r.Subj.Surface, vocab, language, compounds))
            .ToList();

        // If no winner names a referent, all winners are kept, so a non-empty input never becomes
        // empty.
        return filtered.Count != 0 ? filtered : winners;
    }

    /// <summary>True when surface names a referent (proper noun, unknown content word, or name compound).</summary>
    public static bool NamesReferent(string surface, Vocab.Vocab vocab, Language.ILanguage language,
        Substrate.CompoundStore? compounds = null)
    {
        ArgumentNullException.ThrowIfNull(surface);
        ArgumentNullException.ThrowIfNull(vocab);
        ArgumentNullException.ThrowIfNull(language);

        string lower = surface.ToLowerInvariant();
        string[] parts = lower.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        foreach (string part in parts)
        {
            // Function words are ignored. The first remaining word that the vocabulary does not
            // know, or that is a proper noun or proper-noun-like, makes the whole surface
            // referential.
            if (language.Classify(part).IsFunction())
            {
                continue;
            }
            uint wordId;
            if (!vocab.TryGetId(part, out wordId))
            {
                return true;
            }
            if (vocab.Class(wordId) == Brabevex.Engine.Tokens.OpClass.ProperNoun || vocab.IsProperNounLike(wordId))
            {
                return true;
            }
        }

        // The fallback covers a single capitalized word only when a compound store is given. It
        // looks for compounds containing that word as a whole word, for example "Sherwood" inside
        // "Sherwood Forest".
        if (surface.Length > 0 && char.IsUpper(surface[0]) && !surface.Contains(' ', StringComparison.Ordinal)
            && compounds is not null)
        {
            string firstCap = surface.ToLowerInvariant();
            foreach (Substrate.CompoundEntry entry in compounds.All)
            {
                string disp = entry.Display.ToLowerInvariant();
                if (!disp.StartsWith(firstCap + " ", StringComparison.Ordinal)
                    && !disp.EndsWith(" " + firstCap, StringComparison.Ordinal)
                    && !disp.Contains(" " + firstCap + " ", StringComparison.Ordinal))
                {
                    continue;
                }
                string[] multiWords = entry.Display.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Only compounds of two or three words qualify.
                if (multiWords.Length is < 2 or > 3)
                {
                    continue;
                }
                bool allNames = true;
                foreach (string w in multiWords)
                {
                    // A word counts against the name only if the vocabulary knows it and its class
                    // falls in the Det through Conj range of OpClass. Unknown words are treated as
                    // names.
                    if (vocab.TryGetId(w.ToLowerInvariant(), out uint wc)
                        && vocab.Class(wc) is >= Brabevex.Engine.Tokens.OpClass.Det
                            and <= Brabevex.Engine.Tokens.OpClass.Conj)
                    {
                        allNames = false;
                        break;
                    }
                }
                if (allNames)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>Other compound subjects sharing any word with <paramref name="subj"/>.</summary>
    public static HashSet<Brabevex.Engine.Tokens.TokenId> CompetingSenseSubjects(string subj, Substrate.CompoundStore compounds, Substrate.ArticleStore articles)
    {
        ArgumentNullException.ThrowIfNull(subj);
        ArgumentNullException.ThrowIfNull(compounds);
        ArgumentNullException.ThrowIfNull(articles);

        HashSet<Brabevex.Engine.Tokens.TokenId> competing = [];
        string lowerSubj = subj.ToLowerInvariant();
        string[] words = lowerSubj.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        foreach (string word in words)
        {
            // The three-argument overload adds no bare vocabulary word, so only compounds compete
            // here. A word needs at least two ranked compounds to create rivals.
            List<(string Surface, int HitCount)> candidates = AmbiguousCandidates(word, compounds, articles);
            if (candidates.Count < 2)
            {
                continue;
            }
            // The default choice is the highest-ranked candidate, and a candidate equal to the
            // whole subject overrides it. For the subject "mercury (planet)" with candidates
            // "mercury (planet)" (12) and "mercury poisoning" (5), the exact match is chosen and
            // only "mercury poisoning" becomes a competitor.
            string chosen = candidates[0].Surface;
            foreach ((string Surface, int _) in candidates)
            {
                if (Surface.Equals(lowerSubj, StringComparison.OrdinalIgnoreCase))
                {
                    chosen = Surface;
                    break;
                }
            }
            foreach ((string Surface, int _) in candidates)
            {
                if (Surface.Equals(chosen, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // Each rival is mapped back to its compound id. Rivals that TryLookup cannot find
                // are skipped.
                uint? suffixId = compounds.TryLookup(Surface.ToLowerInvariant());
                if (suffixId is { } sid)
                {
                    competing.Add(Brabevex.Engine.Tokens.TokenId.From(sid, 0));
                }
            }
        }

        return competing;
    }

    /// <summary>
    /// Returns the first compound, in store order, whose display equals the surface ignoring case,
    /// or null when none does.
    /// </summary>
    private static Brabevex.Engine.Tokens.TokenId? LookupCompoundBySurface(string lowerSurface, Substrate.CompoundStore compounds, Vocab.Vocab vocab)
    {
        foreach (Substrate.CompoundEntry entry in compounds.All)
        {
            if (entry.Display.Equals(lowerSurface, StringComparison.OrdinalIgnoreCase))
            {
                return Brabevex.Engine.Tokens.TokenId.From(entry.SurfaceId, 0);
            }
        }
        return null;
    }
}
