using Brabevex.Engine.Substrate.GrammarTriples;
using Brabevex.Engine.Tokens;

namespace Brabevex.Engine.Substrate;

// NgramOracle — the pure n-gram measurement layer. It retains zero text: it is counts only, keyed by
// surface ids, with no reference to the Articles it measured. It is fed from the Article corpus directly
// (FromArticles / Fold), and keeps a separate layer for Public-sourced Articles.

/// <summary>
/// The n-gram oracle — unigram, bigram, and trigram frequency counting over an
/// article corpus, with idempotent folding.
/// </summary>
public sealed class NgramOracle : INgramOracle
{
    /// <summary>Count of each one-token surface.</summary>
    public Dictionary<uint, ulong> Unigrams { get; } = new();
    /// <summary>Count of each two-token surface pair.</summary>
    public Dictionary<(uint First, uint Next), ulong> Bigrams { get; } = new();
    /// <summary>Count of each three-token surface reading.</summary>
    public Dictionary<(uint A, uint B, uint C), ulong> Trigrams { get; } = new();
    /// <summary>Total tokens folded into the oracle.</summary>
    public ulong TotalTokens { get; private set; }
    /// <summary>True when no tokens have been folded in.</summary>
    public bool IsEmpty => Unigrams.Count == 0;

    private readonly Dictionary<uint, ulong> _pubUnigrams = new();
    private readonly Dictionary<(uint First, uint Next), ulong> _pubBigrams = new();
    private readonly Dictionary<(uint A, uint B, uint C), ulong> _pubTrigrams = new();

    /// <summary>Unigram counts for Public-sourced tokens only.</summary>
    public IReadOnlyDictionary<uint, ulong> PublicUnigrams => _pubUnigrams;
    /// <summary>Bigram counts for Public-sourced tokens only.</summary>
    public IReadOnlyDictionary<(uint First, uint Next), ulong> PublicBigrams => _pubBigrams;
    /// <summary>Trigram counts for Public-sourced tokens only.</summary>
    public IReadOnlyDictionary<(uint A, uint B, uint C), ulong> PublicTrigrams => _pubTrigrams;
    ulong _pubTotalTokens;
    /// <summary>Total tokens from Public-sourced articles.</summary>
    public ulong PublicTotalTokens => _pubTotalTokens;
    /// <summary>True when any Public-sourced tokens have been folded in.</summary>
    public bool HasPublicLayer => _pubUnigrams.Count > 0;

    /// <summary>Build an oracle fed from every Article in the store (ADR 008: replay the corpus).</summary>
    public static NgramOracle FromArticles(ArticleStore articles)
    {
        ArgumentNullException.ThrowIfNull(articles);
        var o = new NgramOracle();
        foreach (var a in articles.All) o.Fold(a);
        return o;
    }

    /// <summary>Build an oracle from exactly the named Articles. Missing ids are skipped.</summary>
    public static NgramOracle FromArticlesSubset(ArticleStore articles,
        IEnumerable<uint> articleIds)
    {
        ArgumentNullException.ThrowIfNull(articles);
        ArgumentNullException.ThrowIfNull(articleIds);
        var o = new NgramOracle();
        foreach (var id in articleIds)
        {
            var a = articles.Get(id);
            if (a is not null) Accumulate(o, a);
        }
        return o;
    }

    /// <summary>Accumulate exactly one Article's local n-gram graph.</summary>
    public void Accumulate(Article article)
    {
        ArgumentNullException.ThrowIfNull(article);
        Accumulate(this, article);
    }

    private readonly HashSet<uint> _folded = new();

    /// <summary>Fold one Article's grams into the running measurement, once. Idempotent by article id.</summary>
    public void Fold(Article article)
    {
        ArgumentNullException.ThrowIfNull(article);
        Fold(article, article.Origin.Class);
    }

    /// <summary>Fold with an explicit source class — attribution metadata.</summary>
    public void Fold(Article article, SourceClass sourceClass)
    {
        ArgumentNullException.ThrowIfNull(article);
        // Returning early on a repeated id keeps folding idempotent: without it, FoldNew over the
        // same store would double every count. The id is marked before counting, so an article
        // whose accumulation throws is never retried.
        if (!_folded.Add(article.Id)) return;
        Accumulate(this, article);
        // The public layer only ever grows alongside the main layer, so each public count stays at
        // or below its main count unless LoadPublicCounts or MarkFolded restores them
        // independently.
        if (sourceClass == SourceClass.Public) AccumulatePublic(article);
    }

    /// <summary>Fold every not-yet-folded Article in the corpus.</summary>
    public void FoldNew(ArticleStore articles)
    {
        ArgumentNullException.ThrowIfNull(articles);
        foreach (var a in articles.All) Fold(a);
    }

    /// <summary>Record previously-folded identities during cheap restore.</summary>
    public void MarkFolded(IEnumerable<uint> articleIds)
    {
        ArgumentNullException.ThrowIfNull(articleIds);
        // Marking ids without counting them assumes their counts arrive through LoadCounts; an id
        // marked here is skipped by every later Fold.
        foreach (var id in articleIds) _folded.Add(id);
    }

    /// <summary>Reset all counters to zero.</summary>
    public void Clear()
    {
        Unigrams.Clear(); Bigrams.Clear(); Trigrams.Clear(); TotalTokens = 0;
        _folded.Clear(); _pubUnigrams.Clear(); _pubBigrams.Clear(); _pubTrigrams.Clear(); _pubTotalTokens = 0;
    }

    /// <summary>A separate oracle over only the Public-class-sourced Articles (<see cref="Documents.SourceClass.Public"/>).</summary>
    public NgramOracle PublicProjection()
    {
        var o = new NgramOracle();
        // LoadCounts copies into the new oracle's own dictionaries, so later folds into this
        // oracle leave the projection unchanged.
        o.LoadCounts(_pubUnigrams, _pubBigrams, _pubTrigrams, _pubTotalTokens);
        return o;
    }

    /// <summary>Load Public counts from decoded idena.ngram — cheap snapshot path, not O(corpus).</summary>
    public void LoadPublicCounts(IEnumerable<KeyValuePair<uint, ulong>> unigrams,
        IEnumerable<KeyValuePair<(uint First, uint Next), ulong>> bigrams,
        IEnumerable<KeyValuePair<(uint A, uint B, uint C), ulong>> trigrams, ulong totalTokens)
    {
        ArgumentNullException.ThrowIfNull(unigrams);
        ArgumentNullException.ThrowIfNull(bigrams);
        ArgumentNullException.ThrowIfNull(trigrams);
        // Only the public layer is replaced; main counts and the folded-id set stay as they were.
        _pubUnigrams.Clear(); _pubBigrams.Clear(); _pubTrigrams.Clear();
        foreach (var (s, c) in unigrams) _pubUnigrams[s] = c;
        foreach (var ((a, b), c) in bigrams) _pubBigrams[(a, b)] = c;
        foreach (var ((a, b, cc), c) in trigrams) _pubTrigrams[(a, b, cc)] = c;
        _pubTotalTokens = totalTokens;
    }

    private void AccumulatePublic(Article article)
    {
        ulong addTotal = article.Graph.TotalTokens;
        // Saturates rather than wrapping, so a huge total pins at ulong.MaxValue instead of
        // restarting near zero.
        _pubTotalTokens = _pubTotalTokens <= ulong.MaxValue - addTotal
            ? _pubTotalTokens + addTotal : ulong.MaxValue;
        foreach (var (tok, n) in article.Graph.Unigrams)
        {
            uint sid = tok.SurfaceId;
            _pubUnigrams.TryGetValue(sid, out var c);
            _pubUnigrams[sid] = c + n;
        }
        foreach (var ((x, y), n) in article.Graph.Bigrams)
        {
            var key = (x.SurfaceId, y.SurfaceId);
            _pubBigrams.TryGetValue(key, out var c);
            _pubBigrams[key] = c + n;
        }
        foreach (var ((x, y, z), n) in article.Graph.Trigrams)
        {
            var key = (x.SurfaceId, y.SurfaceId, z.SurfaceId);
            _pubTrigrams.TryGetValue(key, out var c);
            _pubTrigrams[key] = c + n;
        }
    }

    /// <summary>Rebuild from scratch — the rebuildable cache (StoreLoad Feasibility §3.1).</summary>
    public void RebuildFrom(ArticleStore articles)
    {
        ArgumentNullException.ThrowIfNull(articles);
        Clear();
        foreach (var a in articles.All) Fold(a);
    }

    /// <summary>Load oracle content restored wholesale from disk — the bulk fast path (StoreLoad Feasibility §4.2 c).</summary>
    public void LoadCounts(IEnumerable<KeyValuePair<uint, ulong>> unigrams,
        IEnumerable<KeyValuePair<(uint First, uint Next), ulong>> bigrams,
        IEnumerable<KeyValuePair<(uint A, uint B, uint C), ulong>> trigrams, ulong totalTokens)
    {
        ArgumentNullException.ThrowIfNull(unigrams);
        ArgumentNullException.ThrowIfNull(bigrams);
        ArgumentNullException.ThrowIfNull(trigrams);
        // Clear also empties the folded-id set and the public layer, so call MarkFolded and
        // LoadPublicCounts after this, not before.
        Clear();
        foreach (var (s, c) in unigrams) Unigrams[s] = c;
        foreach (var ((a, b), c) in bigrams) Bigrams[(a, b)] = c;
        foreach (var ((a, b, cc), c) in trigrams) Trigrams[(a, b, cc)] = c;
        TotalTokens = totalTokens;
    }

    /// <summary>Merge a shard oracle by saved surface remap.</summary>
    public void MergeFrom(NgramOracle other, IReadOnlyDictionary<uint, uint> remap)
    {
        ArgumentNullException.ThrowIfNull(other);
        ArgumentNullException.ThrowIfNull(remap);
        // Surface ids missing from the remap keep their own value, so a shard sharing the global
        // id space can pass an empty map.
        uint R(uint s) => remap.TryGetValue(s, out var r) ? r : s;
        foreach (var (s, c) in other.Unigrams)
        {
            // Two shard ids remapped to one global id sum into a single entry here.
            uint g = R(s); Unigrams.TryGetValue(g, out var cur); Unigrams[g] = cur + c;
        }
        foreach (var ((a, b), c) in other.Bigrams)
        {
            var k = (R(a), R(b)); Bigrams.TryGetValue(k, out var cur); Bigrams[k] = cur + c;
        }
        foreach (var ((a, b, d), c) in other.Trigrams)
        {
            var k = (R(a), R(b), R(d)); Trigrams.TryGetValue(k, out var cur); Trigrams[k] = cur + c;
        }
        // Unlike Accumulate, totals here add without saturation and wrap on overflow.
        TotalTokens += other.TotalTokens;
        // The other oracle's private fields are readable here because access is per class, not per
        // instance; the folded-id set is not merged.
        foreach (var (s, c) in other._pubUnigrams)
        {
            uint g = R(s); _pubUnigrams.TryGetValue(g, out var cur); _pubUnigrams[g] = cur + c;
        }
        foreach (var ((a, b), c) in other._pubBigrams)
        {
            var k = (R(a), R(b)); _pubBigrams.TryGetValue(k, out var cur); _pubBigrams[k] = cur + c;
        }
        foreach (var ((a, b, d), c) in other._pubTrigrams)
        {
            var k = (R(a), R(b), R(d)); _pubTrigrams.TryGetValue(k, out var cur); _pubTrigrams[k] = cur + c;
        }
        _pubTotalTokens += other._pubTotalTokens;
    }

    private static void Accumulate(NgramOracle o, Article article)
    {
        // Add via the graph's own token total, saturating at ulong.MaxValue.
        ulong addTotal = article.Graph.TotalTokens;
        // Example: a total of ulong.MaxValue - 3 plus an article of 10 tokens stays at
        // ulong.MaxValue.
        o.TotalTokens = o.TotalTokens <= ulong.MaxValue - addTotal ? o.TotalTokens + addTotal : ulong.MaxValue;
        foreach (var (tok, n) in article.Graph.Unigrams)
        {
            uint s = tok.SurfaceId;
            o.Unigrams.TryGetValue(s, out var c); o.Unigrams[s] = c + n;
        }
        foreach (var ((x, y), n) in article.Graph.Bigrams)
        {
            var key = (x.SurfaceId, y.SurfaceId);
            o.Bigrams.TryGetValue(key, out var c); o.Bigrams[key] = c + n;
        }
        foreach (var ((x, y, z), n) in article.Graph.Trigrams)
        {
            var key = (x.SurfaceId, y.SurfaceId, z.SurfaceId);
            o.Trigrams.TryGetValue(key, out var c); o.Trigrams[key] = c + n;
        }
    }

    // --- Measurement queries (over TokenIds, no text) -------------------------------------------

    /// <summary>Count of one token's surface as unigram.</summary>
    public ulong Unigram(TokenId t) => Unigrams.TryGetValue(t.SurfaceId, out var c) ? c : 0;

    /// <summary>Count of a two-token surface as bigram.</summary>
    public ulong Bigram(TokenId a, TokenId b) => Bigrams.TryGetValue((a.SurfaceId, b.SurfaceId), out var c) ? c : 0;

    /// <summary>Count of a three-token surface as trigram.</summary>
    public ulong Trigram(TokenId a, TokenId b, TokenId c) =>
        Trigrams.TryGetValue((a.SurfaceId, b.SurfaceId, c.SurfaceId), out var n) ? n : 0;

    /// <summary>
    /// Trigram comparison: counts of `(a1,m,m')` vs `(a2,m,m')`.
    /// Yields two counts only, no branching or ordering.
    /// </summary>
    public (ulong CountA1, ulong CountA2) TrigramCompare(TokenId a1, TokenId a2, TokenId middle, TokenId right) =>
        (Trigram(a1, middle, right), Trigram(a2, middle, right));

    /// <summary>Conditional probability P(b | a) = count(a→b) / count(a).</summary>
    public double PBGivenA(TokenId a, TokenId b)
    {
        ulong na = Unigram(a);
        // Both counts come from surface ids, so tokens with the same surface share one estimate;
        // an unseen a yields 0 rather than NaN.
        return na == 0 ? 0.0 : (double)Bigram(a, b) / na;
    }

    /// <summary>Pointwise mutual information: log( count(a→b) * total / (count(a) * count(b)) ).</summary>
    public double Pmi(TokenId a, TokenId b)
    {
        ulong nab = Bigram(a, b);
        // A pair never seen scores negative infinity, which sorts below any finite score.
        if (nab == 0 || TotalTokens == 0) return double.NegativeInfinity;
        double pa = Unigram(a), pb = Unigram(b), n = TotalTokens;
        // Counts are converted to double before multiplying, so the product cannot overflow ulong.
        // Example: nab 4, total 1000, counts 20 and 10 give log(20), about 3.0.
        return Math.Log((nab * n) / (pa * pb));
    }

    /// <summary>A pair collocates when it co-occurs often enough and P(b|a) clears a threshold.</summary>
    public bool Collocates(TokenId a, TokenId b, ulong minCount, double minP) =>
        Bigram(a, b) >= minCount && PBGivenA(a, b) >= minP;
}
