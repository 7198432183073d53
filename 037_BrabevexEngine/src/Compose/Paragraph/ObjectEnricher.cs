using Brabevex.Engine.Substrate;
using Brabevex.Engine.Tokens;
using GrammarTriples = Brabevex.Engine.Substrate.GrammarTriples;

namespace Brabevex.Engine.Compose.Paragraph;

/// <summary>
/// Post-extraction heuristic: when a Record's Object surface is a coarse
/// single-token noun (e.g. "discovery") and the same article gives clear
/// evidence of a more specific form, enrich the Record by extending its
/// Object surface with that form.
///
/// Data-driven over the article's own bigrams and trigrams: the
/// enrichment does not name any specific concept. It picks the strongest
/// modifier (proper noun or capitalised adjective) that precedes the head,
/// and optionally a trailing "prep noun" tail the article attests after
/// the head.
///
/// Specificity rule: the modifier's bigram count must be at least 3 and
/// at least 2× the strongest non-modifier predecessor's count. Otherwise
/// the bare head is kept (avoids injecting generic noise).
///
/// Done at extraction time (not retrieval) because the bigram graph is
/// the cheap statistical signal the extractor itself does not see.
/// </summary>
public static class ObjectEnricher
{
    /// <summary>
    /// Returns a Record with an enriched Object when a single-token Object
    /// can be extended via the article's bigram graph; otherwise returns the
    /// Record unchanged.
    ///
    /// Guards (any failing one returns the Record unchanged):
    ///   1. The Object surface is a single token and a CommonNoun in the vocab.
    ///   2. The head has at most 5 predecessor bigrams in the article (a head
    ///      reachable from many predecessors is itself generic).
    ///   3. The best modifier's count is at least 3 and at least 2× the best
    ///      non-modifier predecessor's count.
    ///
    /// Determinism: pure function over vocab and article n-grams.
    /// </summary>
    /// <param name="r">Source Record (Subject→Predicate→Object).</param>
    /// <param name="vocab">Article-aware closed vocab.</param>
    /// <param name="articles">Source ArticleStore (for the article referenced
    /// by <c>r.ArticleId</c>; its n-gram graph is the enrichment evidence).</param>
    public static GrammarTriples.Record EnrichViaArticleBigrams(GrammarTriples.Record r, Vocab.Vocab vocab, Substrate.ArticleStore articles)
    {
        // Capitalised adjectives are treated as modifiers because they usually come from proper
        // names; only an ASCII capital counts, so accented initials do not.
        bool IsModifierClass(uint vid)
        {
            var c = vocab.Class(vid);
            if (c == OpClass.ProperNoun) return true;
            if (c == OpClass.Adjective)
            {
                var nm = vocab.Display(vid);
                if (nm.Length > 0 && char.IsAsciiLetterUpper(nm[0])) return true;
            }
            return false;
        }

        ArgumentNullException.ThrowIfNull(r);
        ArgumentNullException.ThrowIfNull(vocab);
        ArgumentNullException.ThrowIfNull(articles);

        var obj = r.Obj;
        if (obj is null) return r;
        var surface = obj.Surface.Trim();
        if (surface.Length == 0) return r;

        // Safeguard 1: single-token Object only.
        if (ContainsWhitespace(surface)) return r;

        // Object's head token _id (lowercase match in the article's vocab).
        var head = surface.ToLowerInvariant();
        // Lookup uses the lowercased surface, so the vocab is expected to key its entries in
        // lowercase.
        if (!vocab.TryGetId(head, out var headId)) return r;
        // Head must be OpClass.CommonNoun.
        if (vocab.Class(headId) != OpClass.CommonNoun) return r;

        var article = articles.Get(r.ArticleId);
        if (article is null) return r;

        // Scan the bigrams ending in the head: count predecessors, keep the
        // strongest modifier-class predecessor and the strongest other one.
        int predecessorCount = 0;
        (uint Id, uint Count)? bestModifier = null;
        uint bestOtherCount = 0;
        foreach (var (key, count) in article.Graph.Bigrams)
        {
            // Only bigrams whose second token is the head count; the sense suffix is ignored
            // because only SurfaceId is compared.
            if (key.Item2.SurfaceId != headId || count < 1) continue;
            predecessorCount++;
            if (IsModifierClass(key.Item1.SurfaceId))
            {
                // Ties keep the first modifier seen, so with equal counts the result depends on
                // the dictionary's enumeration order.
                if (bestModifier is null || count > bestModifier.Value.Count)
                    bestModifier = (key.Item1.SurfaceId, count);
            }
            else if (count > bestOtherCount)
            {
                bestOtherCount = count;
            }
        }
        // Generic-head check: a head with more than 5 predecessors is generic.
        if (predecessorCount > 5) return r;
        if (bestModifier is null) return r;

        var (modId, modCount) = bestModifier.Value;
        // Specificity gate.
        if (modCount < 3) return r;
        // Example: a modifier seen 5 times loses to another predecessor seen 3 times (5 < 6), but
        // wins against one seen 2 times. The UL widening keeps the doubling from overflowing uint.
        if (modCount < bestOtherCount * 2UL) return r;

        var modDisplay = vocab.Display(modId);
        if (modDisplay.Length == 0) return r;

        // Sense 0 is used only to build keys; every comparison below checks SurfaceId alone.
        var headIdTok = TokenId.From(headId, 0);
        var modIdTok = TokenId.From(modId, 0);

        // Trailing tail: the strongest trigram (mod, head, prep), then the
        // strongest noun after that prep that the article attests as
        // (head, prep, noun).
        var tail = string.Empty;
        (uint Id, uint Count)? bestP = null;
        foreach (var (key, count) in article.Graph.Trigrams)
        {
            var (a, b, c) = key;
            if (a.SurfaceId != modIdTok.SurfaceId) continue;
            if (b.SurfaceId != headIdTok.SurfaceId) continue;
            if (vocab.Class(c.SurfaceId) != OpClass.Prep) continue;
            if (count < 1) continue;
            if (bestP is null || count > bestP.Value.Count)
                bestP = (c.SurfaceId, count);
        }
        if (bestP is not null)
        {
            var pId = TokenId.From(bestP.Value.Id, 0);
            // The preposition uses Surface rather than Display, keeping its raw form inside the
            // composed phrase.
            var dispPrep = vocab.Surface(bestP.Value.Id);
            (uint Id, uint Count)? bestPostHead = null;
            foreach (var (key, count) in article.Graph.Bigrams)
            {
                var (a, b) = key;
                if (a.SurfaceId != pId.SurfaceId) continue;
                if (count < 1) continue;
                // Post-prep token must be a Common/Proper noun.
                var bCls = vocab.Class(b.SurfaceId);
                if (bCls != OpClass.CommonNoun && bCls != OpClass.ProperNoun) continue;
                // Require the chained evidence (head, prep, postHead).
                if (!article.Graph.Trigrams.TryGetValue((headIdTok, pId, b), out var chainCount) || chainCount < 1) continue;
                // Ranking uses the (prep, noun) bigram count, not the chained trigram count.
                if (bestPostHead is null || count > bestPostHead.Value.Count)
                    bestPostHead = (b.SurfaceId, count);
            }
            if (bestPostHead is not null)
            {
                var dispHead = vocab.Display(bestPostHead.Value.Id);
                if (dispHead.Length > 0)
                {
                    tail = " " + dispPrep + " " + dispHead;
                }
            }
        }

        // Example: modifier "Nobel", head "prize", tail " in physics" gives "Nobel prize in
        // physics"; the original head casing is kept.
        var composed = modDisplay + " " + surface + tail;
        // Record and Object are replaced through with-expressions, so the input Record stays
        // unchanged.
        return r with { Obj = obj with { Surface = composed } };
    }

    /// <summary>
    /// True when the string contains any whitespace character.
    /// </summary>
    private static bool ContainsWhitespace(string s)
    {
        foreach (var c in s) if (char.IsWhiteSpace(c)) return true;
        return false;
    }

    /// <summary>
    /// When an Object surface holds no ProperNoun-class token, try the
    /// same-sentence-proper-super-string rule.
    ///
    /// The rule scans every Record sharing this Record's (ArticleId,
    /// SentenceIdx) whose Subject is in <paramref name="subjectKeys"/>,
    /// looking for its Object whose last token-display equals this
    /// Record's Object's, with more tokens AND containing at least
    /// one ProperNoun-class token. If found, the Object's surface is
    /// replaced with the longest such same-sentence form.
    ///
    /// Use case: a parser pass occasionally splits a compound proper
    /// noun into a separate Record. E.g.
    ///   S: Galaxies P: discovered Object: "the CEERS survey" (a)
    ///   S: Galaxies P: discovered Object: "survey" (b)
    /// This rule extends (b) to the longer form by reading the same
    /// sentence's Subject=Galaxies Records.
    ///
    /// Generic and universal: works on any pair of Records where one
    /// is the same-sentence super-string of another.
    /// </summary>
    public static GrammarTriples.Record EnrichWithSameSentenceProper(
        GrammarTriples.Record r,
        IReadOnlyList<string> subjectKeys,
        Vocab.Vocab vocab,
        GrammarTriples.Store store)
    {
        ArgumentNullException.ThrowIfNull(r);
        ArgumentNullException.ThrowIfNull(subjectKeys);
        ArgumentNullException.ThrowIfNull(vocab);
        ArgumentNullException.ThrowIfNull(store);

        var obj = r.Obj;
        if (obj is null) return r;
        var oSurface = obj.Surface;
        if (oSurface.Trim().Length == 0) return r;

        // last token-display of current Object.
        var oParts = oSurface.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (oParts.Length == 0) return r;
        // Last-token comparison is case-insensitive; punctuation still attached to the token must
        // match exactly.
        var oLast = oParts[oParts.Length - 1].ToLowerInvariant();

        // Skip if the Object already contains a proper noun — upstream
        // extraction already gave us the rich form.
        if (HasProperNoun(oParts, vocab)) return r;

        uint objArticle = r.ArticleId;
        uint objSentIdx = r.SentenceIdx;
        string objLower = oSurface.ToLowerInvariant();

        string? bestMatch = null;
        int bestLength = oParts.Length;

        foreach (var sKey in subjectKeys)
        {
            // Querying with a null second argument fetches all Records for the subject key; they
            // are then narrowed to the same article and sentence.
            var siblings = store.Query(sKey, null);
            foreach (var sib in siblings)
            {
                if (sib.ArticleId != objArticle || sib.SentenceIdx != objSentIdx) continue;
                var sObj = sib.Obj;
                if (sObj is null) continue;
                var sSurf = sObj.Surface;
                if (sSurf.Length == 0) continue;

                var sParts = sSurf.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (sParts.Length == 0) continue;
                var sLast = sParts[sParts.Length - 1].ToLowerInvariant();
                if (sLast != oLast) continue;                                  // shared-suffix gate.
                // The same surface differing only in case is skipped, since it adds no tokens.
                if (string.Equals(sSurf, objLower, StringComparison.OrdinalIgnoreCase)) continue;

                // Strictly longer than the current best, so among equal-length candidates the
                // first one found wins.
                if (sParts.Length <= bestLength) continue;                     // strictly longer required.
                if (!HasProperNoun(sParts, vocab)) continue;                   // proper-noun gate.

                bestMatch = sSurf;
                bestLength = sParts.Length;
            }
        }

        if (bestMatch is null) return r;
        // The sibling's surface is taken as written, including any leading article such as "the".
        return r with { Obj = obj with { Surface = bestMatch } };
    }

    private static bool HasProperNoun(string[] parts, Vocab.Vocab vocab)
    {
        foreach (var p in parts)
        {
            var lower = p.ToLowerInvariant();
            if (vocab.TryGetId(lower, out var vid) && vocab.Class(vid) == OpClass.ProperNoun)
                return true;
        }
        return false;
    }

}
