using Brabevex.Engine.Tokens;

namespace Brabevex.Engine.Decode;

/// <summary>
/// Multi-source n-gram aggregator + descending-cascade selector.
///
/// <para>Supports queries against multiple n-gram tables simultaneously
/// (for example the subject article's own graph and high-relevance
/// neighbor articles). Aggregation happens at the token-id level.</para>
///
/// <para>The cascade tries the longest-context lookup pooled across all
/// sources first and falls back to shorter contexts only on miss
/// (5-gram → 4-gram → trigram → bigram).</para>
///
/// <para>Aggregation strategy: sum of <c>count * relevance</c> per
/// candidate across sources. Sum (not max) lets a candidate that
/// appears in multiple high-relevance sources sort above one that
/// dominates a single noisy source.</para>
/// </summary>
public static class NgramCascade
{
    /// <summary>
    /// Cascade entry. Tries the longest-context lookup pooled across
    /// <paramref name="sources"/> first; falls back to shorter
    /// contexts on miss. Returns the merged candidate list (token +
    /// aggregated weight), or empty when no source has any matching
    /// context.
    ///
    /// <para>Each <paramref name="sources"/> entry is a tuple of
    /// (Article, relevance). The relevance weight multiplies every
    /// count from that source — high-relevance sources dominate the
    /// vote in proportion.</para>
    /// </summary>
    public static List<(TokenId Token, float WeightedCount)> CascadeCandidates(
        IReadOnlyList<TokenId> beamSeq,
        IReadOnlyList<(Substrate.Article Article, float Relevance)> sources)
    {
        ArgumentNullException.ThrowIfNull(beamSeq);
        ArgumentNullException.ThrowIfNull(sources);

        // Tail length decides the deepest tier tried; with 2 tokens the 5-gram and 4-gram tiers
        // are skipped and the trigram lookup runs first.
        int n = beamSeq.Count;

        // 5-gram lookup: 4-token context.
        // Only consult when beamSeq has ≥ 4 prior tokens.
        if (n >= 4)
        {
            // The first non-empty tier wins outright; shorter-context results are never merged in,
            // so one 5-gram hit hides every bigram candidate.
            var quad = AggregateFivegram(beamSeq, sources);
            if (quad.Count > 0) return quad;
        }

        // 4-gram lookup: 3-token context.
        if (n >= 3)
        {
            // Named quad like the 5-gram result but holds 4-gram successors; each block scopes its
            // own variable.
            var quad = AggregateFourgram(beamSeq, sources);
            if (quad.Count > 0) return quad;
        }

        // Trigram lookup: 2-token context.
        if (n >= 2)
        {
            var tri = AggregateTrigram(beamSeq, sources);
            if (tri.Count > 0) return tri;
        }

        // Bigram lookup: 1-token context.
        if (n >= 1)
        {
            // Only the final token is passed; the bigram table is keyed by a single token, not a
            // tuple.
            var bi = AggregateBigram(beamSeq[^1], sources);
            if (bi.Count > 0) return bi;
        }

        // Empty when beamSeq is empty or no source holds the context at any tier; callers must
        // handle a zero-length list.
        return new List<(TokenId, float)>();
    }

    /// <summary>
    /// Aggregate bigram successors across all sources. Each source's
    /// bigram count multiplies by that source's relevance.
    /// </summary>
    public static List<(TokenId Token, float WeightedCount)> AggregateBigram(
        TokenId last,
        IReadOnlyList<(Substrate.Article Article, float Relevance)> sources)
    {
        // Pooled weight per token: a token seen 3 times in a 1.0 source and 2 times in a 0.5
        // source sums to 3*1.0 + 2*0.5 = 4.0.
        var totals = new Dictionary<TokenId, float>();
        foreach (var (article, relevance) in sources)
        {
            // A source lacking the context adds nothing and is skipped rather than failing the
            // whole lookup.
            if (!article.Graph.BigramSucc.TryGetValue(last, out var succs))
                continue;
            foreach (var (tok, count) in succs)
            {
                // TryGetValue leaves current at 0 on a first sighting, so the first source's
                // weight starts from zero.
                totals.TryGetValue(tok, out float current);
                // A relevance of zero contributes nothing but still inserts the token with weight
                // 0, so it can appear in the result.
                totals[tok] = current + count * relevance;
            }
        }
        // Output order follows dictionary enumeration, not weight; callers that need ranking must
        // sort.
        return ToList(totals);
    }

    /// <summary>Aggregate trigram successors across all sources.</summary>
    public static List<(TokenId Token, float WeightedCount)> AggregateTrigram(
        IReadOnlyList<TokenId> tail,
        IReadOnlyList<(Substrate.Article Article, float Relevance)> sources)
    {
        // Guarded here too because these methods are public and can be called without the
        // cascade's length checks.
        if (tail.Count < 2) return new List<(TokenId, float)>();
        var first = tail[^2];
        var second = tail[^1];
        var totals = new Dictionary<TokenId, float>();
        foreach (var (article, relevance) in sources)
        {
            // Key is the last two tokens in order, oldest first.
            if (!article.Graph.TrigramSucc.TryGetValue((first, second), out var succs))
                continue;
            foreach (var (tok, count) in succs)
            {
                totals.TryGetValue(tok, out float current);
                totals[tok] = current + count * relevance;
            }
        }
        return ToList(totals);
    }

    /// <summary>Aggregate fourgram successors across all sources.</summary>
    public static List<(TokenId Token, float WeightedCount)> AggregateFourgram(
        IReadOnlyList<TokenId> tail,
        IReadOnlyList<(Substrate.Article Article, float Relevance)> sources)
    {
        // Needs three tokens of context; shorter tails yield an empty list rather than throwing.
        if (tail.Count < 3) return new List<(TokenId, float)>();
        var first = tail[^3];
        var second = tail[^2];
        var third = tail[^1];
        var totals = new Dictionary<TokenId, float>();
        foreach (var (article, relevance) in sources)
        {
            if (!article.Graph.FourGramSucc.TryGetValue((first, second, third), out var succs))
                continue;
            foreach (var (tok, count) in succs)
            {
                totals.TryGetValue(tok, out float current);
                totals[tok] = current + count * relevance;
            }
        }
        return ToList(totals);
    }

    /// <summary>Aggregate fivegram successors across all sources.</summary>
    public static List<(TokenId Token, float WeightedCount)> AggregateFivegram(
        IReadOnlyList<TokenId> tail,
        IReadOnlyList<(Substrate.Article Article, float Relevance)> sources)
    {
        // Needs four tokens of context; shorter tails yield an empty list rather than throwing.
        if (tail.Count < 4) return new List<(TokenId, float)>();
        var first = tail[^4];
        var second = tail[^3];
        var third = tail[^2];
        var fourth = tail[^1];
        var totals = new Dictionary<TokenId, float>();
        foreach (var (article, relevance) in sources)
        {
            if (!article.Graph.FiveGramSucc.TryGetValue(
                    (first, second, third, fourth), out var succs))
                continue;
            foreach (var (tok, count) in succs)
            {
                totals.TryGetValue(tok, out float current);
                totals[tok] = current + count * relevance;
            }
        }
        return ToList(totals);
    }

    private static List<(TokenId, float)> ToList(Dictionary<TokenId, float> map)
    {
        // Presized to the map count to avoid list regrowth.
        var out2 = new List<(TokenId, float)>(map.Count);
        foreach (var kv in map) out2.Add((kv.Key, kv.Value));
        return out2;
    }
}
