using Brabevex.Engine.Tokens;

namespace Brabevex.Engine.Substrate;

/// <summary>
/// The per-query UNION of the n-gram graphs of the articles about one subject — the agent's "knowledge
/// of it" for that query. The 200M v2 model is a stupid-backoff n-gram process: conditioned on the
/// recent words (the "shard key") it emits the most probable continuation, from EVERYTHING it has read
/// about the matched entity (invariants #1, #4, #7) — no retrieval at inference, no model at inference.
/// Counts are pooled across the source articles — ALL pure corpus statistics.
/// <para>v3 weights each per-article contribution by the subjects MENTION COUNT in that article (it
/// was a flat sum over the article's own graph), scaled by the article's <c>Quality</c>: an article
/// that never says the subject (a vocab-overlap false positive, a comparison article) must not pool
/// its counts into the view. The source article itself (whose <c>Subject</c> is the subject, e.g. from
/// the entity index) always contributes at least weight 1×Quality — it is THE subject's article.</para></summary>
public sealed class SubjectView
{
    /// <summary>Mention-weight scale for non-source articles: an article whose subject occurs <c>m</c>
    /// times contributes ~<c>0.5·(m/T)·Quality</c> (T = its token count).</summary>
    public const float MentionWeightScale = 0.5f;

    /// <summary>Below this mention count a NON-source article does not contribute to the view.</summary>
    public const uint MinMentionsForSource = 3;

    public required TokenId Subject { get; init; }
    /// <summary>(articleId, weight) per contributing article, in corpus order. Weight is the article's
    /// effective mention-weight for the subject (see <see cref="SubjectView"/> class docs). Articles
    /// whose weight is not positive are omitted entirely.</summary>
    public required IReadOnlyList<(uint ArticleId, float Weight)> SourceArticles { get; init; }
    public required Dictionary<TokenId, uint> Unigrams { get; init; }
    public required Dictionary<(TokenId, TokenId), uint> Bigrams { get; init; }
    public required Dictionary<(TokenId, TokenId, TokenId), uint> Trigrams { get; init; }
    public required ulong TotalTokens { get; init; }

    /// <summary>Union the graphs of every article that is about <paramref name="subject"/> as the
    /// SUBJECT (<c>Article.Subject</c>) or actually MENTIONS it. Returns <c>null</c> when nothing
    /// qualifies (an entity the loaded articles never discuss) — the caller decides what that means.
    /// v3: each article's counts are scaled by its effective mention-weight for the subject — a
    /// flat sum over the article's own graph would weight a useless false-positive article (the
    /// Napoleon→"Napoleon Dynamite" case, where the sentence does not even say "Napoleon") as much as
    /// the subject's own article, polluting the view with junk counts.</summary>
    public static SubjectView? BuildFor(TokenId subject, ArticleStore articles)
    {
        ArgumentNullException.ThrowIfNull(articles);
        var sources = new List<(uint, float)>();
        var unigrams = new Dictionary<TokenId, uint>();
        var bigrams = new Dictionary<(TokenId, TokenId), uint>();
        var trigrams = new Dictionary<(TokenId, TokenId, TokenId), uint>();
        ulong total = 0;
        // Corpus order is kept, so SourceArticles lists contributors in the order the store yields
        // them.
        foreach (var article in articles.All)
        {
            bool isSubjectArticle = article.Subject.Equals(subject);
            // Mentions are read from the article's own unigram counts, so a subject that only
            // appears as another sense of the token id is not counted.
            uint mentions = article.Graph.Unigrams.TryGetValue(subject, out uint m) ? m : 0;
            float weight;
            // The subject's own article always qualifies; any other needs at least three mentions,
            // so two passing mentions add nothing.
            if (isSubjectArticle || mentions >= MinMentionsForSource)
            {
                // Quality floors: the source article fully counts by its quality; a non-source article's
                // weight is further scaled by its quality.
                float quality = MathF.Max(article.Quality, 0.01f);
                if (isSubjectArticle)
                {
                    weight = quality;
                }
                else
                {
                    // m/T-scaled — an article where the subject dominates counts as "about" it; one where
                    // it is mentioned in passing doesn't crowd the view.
                    ulong t = Math.Max(article.Graph.TotalTokens, 1UL);
                    float mentionFraction = (float)mentions / t;
                    // Example: 12 mentions in 400 tokens at quality 0.8 gives 0.5 × 0.03 × 0.8 =
                    // 0.012, so a count of 50 rounds to 1 and a count of 20 rounds to 0 and is
                    // dropped.
                    weight = MentionWeightScale * mentionFraction * quality;
                }
                // With the quality floor this only trips on NaN-free negative inputs; a weight of
                // zero or less never enters SourceArticles.
                if (weight <= 0f) continue;
                sources.Add((article.Id, weight));
                MergeCounts(unigrams, article.Graph.Unigrams, weight);
                MergePairs(bigrams, article.Graph.Bigrams, weight);
                MergeTriples(trigrams, article.Graph.Trigrams, weight);
                // TotalTokens sums raw article sizes, unweighted, so it is not the total of the
                // pooled unigram counts.
                total += article.Graph.TotalTokens;
            }
        }
        // Null rather than an empty view lets the cache skip storing subjects nothing discusses.
        if (sources.Count == 0) return null;
        return new SubjectView { Subject = subject, SourceArticles = sources, Unigrams = unigrams,
                                 Bigrams = bigrams, Trigrams = trigrams, TotalTokens = total };
    }

    /// <summary>All observed continuations of `last` in this view, with counts. `last` is not ranked.</summary>
    public List<(TokenId Next, uint Count)> BigramSuccessors(TokenId last)
    {
        var successors = new List<(TokenId, uint)>();
        // This scans every bigram, so the cost grows with the whole view, not with the successor
        // count.
        foreach (var ((a, b), c) in Bigrams)
            if (a.Equals(last)) successors.Add((b, c));
        return successors;
    }

    private static void MergeCounts(Dictionary<TokenId, uint> dst, Dictionary<TokenId, uint> src, float weight)
    {
        foreach (var (k, c) in src)
        {
            // Rounding to nearest means a weighted count below 0.5 vanishes rather than becoming
            // 1.
            uint scaled = (uint)Math.Round(c * weight);
            if (scaled == 0) continue;
            dst.TryGetValue(k, out uint existing);
            ulong sum = (ulong)existing + scaled;
            // Sums saturate at uint.MaxValue instead of wrapping, so a huge pooled count never
            // turns small.
            dst[k] = sum > uint.MaxValue ? uint.MaxValue : (uint)sum;
        }
    }

    private static void MergePairs(Dictionary<(TokenId, TokenId), uint> dst, Dictionary<(TokenId, TokenId), uint> src, float weight)
    {
        foreach (var (k, c) in src)
        {
            uint scaled = (uint)Math.Round(c * weight);
            if (scaled == 0) continue;
            dst.TryGetValue(k, out uint existing);
            ulong sum = (ulong)existing + scaled;
            dst[k] = sum > uint.MaxValue ? uint.MaxValue : (uint)sum;
        }
    }

    private static void MergeTriples(Dictionary<(TokenId, TokenId, TokenId), uint> dst, Dictionary<(TokenId, TokenId, TokenId), uint> src, float weight)
    {
        foreach (var (k, c) in src)
        {
            uint scaled = (uint)Math.Round(c * weight);
            if (scaled == 0) continue;
            dst.TryGetValue(k, out uint existing);
            ulong sum = (ulong)existing + scaled;
            dst[k] = sum > uint.MaxValue ? uint.MaxValue : (uint)sum;
        }
    }
}
