using System.Runtime.InteropServices;
using Brabevex.Engine.Tokens;

namespace Brabevex.Engine.Substrate;

/// <summary>
/// F-1 L2 (supersedes L2 v0): PPMI co-occurrence over surface token ids, beside the positional graph.
/// Consumes the existing <c>ArticleGraph</c> bigram, trigram, 4-gram and 5-gram rows already
/// materialized per article — no re-walk, no parallel index.
///
/// <para><b>Pairing policy.</b> Each n-gram row contributes one symmetric pair of its first and last
/// token (adjacent for bigrams, skipping the inner tokens for longer grams), weighted by the row count.
/// Self-pairs are ignored and an article is folded at most once.</para>
///
/// <para><b>Scope.</b> <see cref="Ppmi"/> is the headline primitive. <see cref="Similarity"/> is the
/// cosine of two PPMI rows; <see cref="Inclusion"/> is the share of the narrow term's PPMI mass whose
/// contexts also occur with the broad term.</para>
///
/// <para><b>Naming history.</b> The rename NgramCooccurrence → WindowedCooccurrence
/// follows the architectural framing — the primitive is not strictly n-gram
/// (the longer grams add non-contiguous pairs).</para>
/// </summary>
public sealed class WindowedCooccurrence : IWindowedCooccurrence
{
    /// <summary>PPMI window per Pass 2.</summary>
    public const int Window = 4;

    // target surfaceId → context surfaceId → record count
    private readonly Dictionary<uint, Dictionary<uint, ulong>> _rows = new();
    private readonly Dictionary<uint, ulong> _marginal = new();
    private readonly HashSet<uint> _folded = new();
    private ulong _total;

    public int Count => _rows.Count;

    public ulong Total => _total;

    public bool Has(uint surfaceId) => _rows.ContainsKey(surfaceId);

    public void Accumulate(Article article)
    {
        ArgumentNullException.ThrowIfNull(article);
        // An article id already folded is skipped, so calling BuildFrom again adds nothing twice;
        // Clear resets this set too.
        if (!_folded.Add(article.Id))
        {
            return;
        }

        var graph = article.Graph;
        foreach (var (pair, count) in graph.Bigrams)
        {
            Add(pair.Item1.SurfaceId, pair.Item2.SurfaceId, count);
        }

        foreach (var (triple, count) in graph.Trigrams)
        {
            Add(triple.Item1.SurfaceId, triple.Item3.SurfaceId, count);
        }

        // 4-grams (slots 0/3) and 5-grams (slots 0/4) widen the window without
        // re-walking the articles. Same surface-form keying as bigram/trigram.
        foreach (var (gram, count) in graph.FourGrams)
        {
            Add(gram.Item1.SurfaceId, gram.Item4.SurfaceId, count);
        }

        foreach (var (gram, count) in graph.FiveGrams)
        {
            Add(gram.Item1.SurfaceId, gram.Item5.SurfaceId, count);
        }
    }

    public void BuildFrom(ArticleStore articles)
    {
        ArgumentNullException.ThrowIfNull(articles);
        foreach (var article in articles.All)
        {
            Accumulate(article);
        }
    }

    private void Add(uint a, uint b, ulong count)
    {
        // Self-pairs add nothing to rows, marginals or the total.
        if (a == b)
        {
            return;
        }

        // Both directions are stored, so a row lists every token seen at either end of a pair with
        // it.
        AddDirected(a, b, count);
        AddDirected(b, a, count);

        Bump(_marginal, a, count);
        Bump(_marginal, b, count);

        // Each pair counts once per direction, so the total equals the sum of all marginals; a
        // bigram counted 3 times adds 6.
        _total += 2UL * count;
    }

    private void AddDirected(uint target, uint context, ulong count)
    {
        ref var row = ref CollectionsMarshal.GetValueRefOrAddDefault(_rows, target, out var rowExists);
        // GetValueRefOrAddDefault puts a null row in for a new key; it is replaced through the ref
        // so the dictionary holds the new row.
        if (!rowExists || row is null)
        {
            row = new Dictionary<uint, ulong>();
        }

        Bump(row, context, count);
    }

    private static void Bump(Dictionary<uint, ulong> table, uint key, ulong count)
    {
        ref var entry = ref CollectionsMarshal.GetValueRefOrAddDefault(table, key, out _);
        entry += count;
    }

    public double Ppmi(uint a, uint b)
    {
        if (_total == 0)
        {
            return 0.0;
        }

        if (!_rows.TryGetValue(a, out var row) || !row.TryGetValue(b, out var pairCount))
        {
            return 0.0;
        }

        var marginalA = _marginal[a];
        // Any token with a row also has a marginal, since Add writes both, so this lookup cannot
        // miss after the pair check.
        var marginalB = _marginal[b];
        if (marginalA == 0 || marginalB == 0)
        {
            return 0.0;
        }

        // PMI is log(pair × total / (marginalA × marginalB)); pair 2, total 100, marginals 10 and
        // 5 give log 4 ≈ 1.386. Negative values are clipped to 0.
        var pmi = Math.Log((double)pairCount * (double)_total / ((double)marginalA * (double)marginalB));
        return pmi > 0.0 ? pmi : 0.0;
    }

    public double Similarity(uint a, uint b)
    {
        if (!_rows.TryGetValue(a, out var rowA) || !_rows.TryGetValue(b, out var rowB))
        {
            return 0.0;
        }

        // Looping over the smaller row is enough for the dot product, as only keys present in both
        // rows add to it.
        var (shorter, longer) = rowA.Count <= rowB.Count ? (rowA, rowB) : (rowB, rowA);
        double dot = 0.0;
        foreach (var key in shorter.Keys)
        {
            if (longer.ContainsKey(key))
            {
                dot += Ppmi(a, key) * Ppmi(b, key);
            }
        }

        // With no shared positive context the norms are not computed.
        if (dot == 0.0)
        {
            return 0.0;
        }

        double normA = 0.0, normB = 0.0;
        foreach (var key in rowA.Keys)
        {
            var pmi = Ppmi(a, key);
            normA += pmi * pmi;
        }

        foreach (var key in rowB.Keys)
        {
            var pmi = Ppmi(b, key);
            normB += pmi * pmi;
        }

        return normA != 0.0 && normB != 0.0 ? dot / (Math.Sqrt(normA) * Math.Sqrt(normB)) : 0.0;
    }

    public double Inclusion(uint narrow, uint broad)
    {
        if (!_rows.TryGetValue(narrow, out var narrowRow) || !_rows.TryGetValue(broad, out var broadRow))
        {
            return 0.0;
        }

        double covered = 0.0;
        double total = 0.0;
        foreach (var key in narrowRow.Keys)
        {
            var pmi = Ppmi(narrow, key);
            total += pmi;
            // Only contexts with positive PPMI add weight; a narrow row with all zero PPMI gives
            // 0, not a share.
            if (broadRow.ContainsKey(key))
            {
                covered += pmi;
            }
        }

        return total != 0.0 ? covered / total : 0.0;
    }

    public void Clear()
    {
        _rows.Clear();
        _marginal.Clear();
        _folded.Clear();
        _total = 0;
    }
}
