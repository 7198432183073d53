/*
 * Splits the uses of one surface token across articles into senses. ExtractContext turns each
 * article's bigram counts into a bag of the content tokens next to the surface. CollectContexts
 * gathers these bags in ascending article-id order. DiscoverSenses subsamples the bags, clusters
 * them with HacCluster, drops small clusters and assigns every article to its nearest kept
 * centroid, and StoreSenses writes the top-weighted tokens of each centroid into the vocab. All
 * members are static and share no mutable state.
 */
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Ingest;

public static class SenseDiscovery
{
    public const int DefaultK = 2;
    /// <summary>
    /// With fewer contexts than this, DiscoverSenses returns a single sense without clustering.
    /// </summary>
    public const int MinContextsForSplit = 4;
    public const int MaxIterations = 20;
    /// <summary>
    /// The closest pair merges when its cosine is at or above this; below it, HacCluster keeps
    /// merging only while more than HacMaxClusters clusters remain.
    /// </summary>
    public const float HacMergeThreshold = 0.1f;
    public const int HacMaxClusters = 5;
    public const int HacMinClusterSize = 2;
    /// <summary>
    /// A cluster survives only if it holds at least max(HacMinClusterSize, ceil(MinSenseShare *
    /// contexts)) subsampled contexts: 80 contexts need 20, and 6 contexts need max(2, 2) = 2.
    /// </summary>
    public const float MinSenseShare = 0.25f;
    /// <summary>
    /// Caps HAC input, because each merge rescans every active pair.
    /// </summary>
    public const int HacMaxContexts = 80;

    public static Dictionary<TokenId, float> EmptyContext() => [];

    /// <summary>
    /// Returns null only when the surface is in no bigram at all. If its only neighbours are
    /// non-content tokens, the result is an empty dictionary. Matching compares SurfaceId, so every
    /// TokenId sharing the surface counts.
    /// </summary>
    public static Dictionary<TokenId, float>? ExtractContext(TokenId surface, Article article, Vocab.Vocab vocab)
    {
        ArgumentNullException.ThrowIfNull(article);
        ArgumentNullException.ThrowIfNull(vocab);

        var surfaceId = surface.SurfaceId;
        var vec = new Dictionary<TokenId, float>();
        uint totalCooccurrences = 0;

        foreach (var (pair, count) in article.Graph.Bigrams)
        {
            var (a, b) = pair;
            var c = (float)count;

            // These are two separate checks, not an else. A bigram with the surface on both sides
            // adds its count twice.
            if (a.SurfaceId == surfaceId)
            {
                if (IsContentToken(b.SurfaceId, vocab))
                {
                    vec.TryGetValue(b, out var cur);
                    vec[b] = cur + c;
                }
                // Counted even when the neighbour is filtered out, so the surface's mere presence
                // decides between null and a vector.
                totalCooccurrences += count;
            }

            if (b.SurfaceId == surfaceId)
            {
                if (IsContentToken(a.SurfaceId, vocab))
                {
                    vec.TryGetValue(a, out var cur);
                    vec[a] = cur + c;
                }
                totalCooccurrences += count;
            }
        }

        return totalCooccurrences == 0 ? null : vec;
    }

    /// <summary>
    /// Ids past the vocab count and empty surfaces count as content. Function-class tokens do not,
    /// and neither does a surface that starts with a digit or punctuation.
    /// </summary>
    public static bool IsContentToken(uint surfaceId, Vocab.Vocab vocab)
    {
        ArgumentNullException.ThrowIfNull(vocab);

        if (surfaceId >= vocab.Count) return true;

        if (vocab.Class(surfaceId).IsFunction()) return false;

        var s = vocab.Surface(surfaceId);
        if (s.Length == 0) return true;

        return char.IsLetter(s[0]);
    }

    /// <summary>
    /// The dot product walks the smaller map. Returns 0 when either vector has zero norm, such as
    /// an empty one. For example, a={x:1,y:1} and b={x:2} give dot 2, norms √2 and 2, and cosine
    /// ≈0.707.
    /// </summary>
    public static float Cosine(IReadOnlyDictionary<TokenId, float> a, IReadOnlyDictionary<TokenId, float> b)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);

        var (smaller, larger) = a.Count <= b.Count ? (a, b) : (b, a);

        var dot = 0f;
        foreach (var (k, v) in smaller)
        {
            if (larger.TryGetValue(k, out var other))
                dot += v * other;
        }

        float nA = 0;
        foreach (var v in a.Values) nA += v * v;
        nA = MathF.Sqrt(nA);

        float nB = 0;
        foreach (var v in b.Values) nB += v * v;
        nB = MathF.Sqrt(nB);

        if (nA == 0f || nB == 0f) return 0f;

        return dot / (nA * nB);
    }

    /// <summary>
    /// Seeds the centroids from evenly spaced vectors; with n=10 and k=3 they are indices 0, 3 and
    /// 6. It then alternates nearest-centroid assignment and mean recomputation. k is clamped to n,
    /// and either being zero returns empty arrays.
    /// </summary>
    public static (byte[] assignments, Dictionary<TokenId, float>[] centroids) KmeansCosine(
        IReadOnlyList<Dictionary<TokenId, float>> vectors, int k)
    {
        ArgumentNullException.ThrowIfNull(vectors);

        var n = vectors.Count;
        if (n == 0 || k == 0)
            return ([], []);

        var kClamped = Math.Min(k, n);

        var centroids = new Dictionary<TokenId, float>[kClamped];
        for (var ci = 0; ci < kClamped; ci++)
            centroids[ci] = new Dictionary<TokenId, float>(vectors[(ci * n) / kClamped]);

        var assignments = new byte[n];

        for (var iter = 0; iter < MaxIterations; iter++)
        {
            var changed = false;
            for (var i = 0; i < n; i++)
            {
                byte best = 0;
                // Only a strictly greater similarity replaces the best, so a tie goes to the
                // lowest centroid index.
                var bestSim = -1.0f;
                for (var ci = 0; ci < kClamped; ci++)
                {
                    var sim = Cosine(vectors[i], centroids[ci]);
                    if (sim > bestSim)
                    {
                        bestSim = sim;
                        best = (byte)ci;
                    }
                }
                if (assignments[i] != best)
                {
                    assignments[i] = best;
                    changed = true;
                }
            }

            // Stops once no assignment changes; otherwise it runs at most MaxIterations rounds.
            if (!changed) break;

            var newCentroids = new Dictionary<TokenId, float>[kClamped];
            for (var ci = 0; ci < kClamped; ci++)
                newCentroids[ci] = [];

            var counts = new uint[kClamped];
            for (var i = 0; i < n; i++)
            {
                var ci = assignments[i];
                AddInto(newCentroids[ci], vectors[i]);
                counts[ci]++;
            }

            for (var ci = 0; ci < kClamped; ci++)
            {
                // An empty cluster keeps a copy of its previous centroid, so the cluster index
                // stays valid.
                if (counts[ci] > 0)
                    Scale(newCentroids[ci], counts[ci]);
                else
                    newCentroids[ci] = new Dictionary<TokenId, float>(centroids[ci]);
            }

            centroids = newCentroids;
        }

        return (assignments, centroids);
    }

    /// <summary>
    /// Agglomerative clustering. Each cluster is represented by the size-weighted mean of its
    /// members, and each round merges the most cosine-similar active pair. n=0 returns empty
    /// arrays.
    /// </summary>
    public static (byte[] assignments, Dictionary<TokenId, float>[] centroids) HacCluster(
        IReadOnlyList<Dictionary<TokenId, float>> vectors,
        float mergeThreshold,
        int maxClusters)
    {
        ArgumentNullException.ThrowIfNull(vectors);

        var n = vectors.Count;
        if (n == 0)
            return ([], []);

        var parent = new int[n];
        var spans = new Dictionary<TokenId, float>[n];
        var sizes = new int[n];
        var active = new bool[n];

        for (var i = 0; i < n; i++)
        {
            parent[i] = i;
            spans[i] = new Dictionary<TokenId, float>(vectors[i]);
            sizes[i] = 1;
            active[i] = true;
        }

        var activeCount = n;
        while (activeCount > 1)
        {
            (int Qi, int Qj, float Sim)? best = null;
            for (var qi = 0; qi < spans.Length; qi++)
            {
                if (!active[qi]) continue;
                for (var qj = qi + 1; qj < spans.Length; qj++)
                {
                    if (!active[qj]) continue;
                    var sim = Cosine(spans[qi], spans[qj]);
                    // On ties, the first pair in scan order wins.
                    if (best is null || sim > best.Value.Sim)
                        best = (qi, qj, sim);
                }
            }

            if (best is null)
                break;

            var (i, j, bestSim) = best.Value;
            var shouldMerge = bestSim >= mergeThreshold;
            // Forces merges while more than maxClusters remain, even when similarity is below the
            // threshold, so the result never exceeds maxClusters when n does.
            var forcedMerge = activeCount > maxClusters;
            if (!shouldMerge && !forcedMerge)
                break;

            var na = sizes[i];
            var nb = sizes[j];
            var total = na + nb;

            // Weighted mean: with sizes 3 and 1, weights are scaled by 3/4 and 1/4.
            var merged = new Dictionary<TokenId, float>();
            foreach (var (k, v) in spans[i])
            {
                merged.TryGetValue(k, out var cur);
                merged[k] = cur + ((v * na) / total);
            }
            foreach (var (k, v) in spans[j])
            {
                merged.TryGetValue(k, out var cur);
                merged[k] = cur + ((v * nb) / total);
            }

            // The survivor is always the lower index i, because j is greater than i.
            spans[i] = merged;
            sizes[i] += sizes[j];
            active[j] = false;
            activeCount--;

            // Repoints every item whose root was j, so parent always holds a direct root and never
            // a chain.
            for (var x = 0; x < parent.Length; x++)
            {
                if (parent[x] == j) parent[x] = i;
            }
        }

        // Surviving roots are renumbered 0, 1, … in ascending index order.
        var rootToCluster = new Dictionary<int, byte>();
        var finalCentroids = new List<Dictionary<TokenId, float>>();
        for (var i = 0; i < spans.Length; i++)
        {
            if (!active[i]) continue;
            var ci = (byte)finalCentroids.Count;
            rootToCluster[i] = ci;
            finalCentroids.Add(new Dictionary<TokenId, float>(spans[i]));
        }

        var assignments = new byte[n];
        for (var i = 0; i < n; i++)
            assignments[i] = rootToCluster.TryGetValue(parent[i], out var ci) ? ci : (byte)0;

        return (assignments, [.. finalCentroids]);
    }

    public static (uint[] articleIds, Dictionary<TokenId, float>[] vectors) CollectContexts(
        TokenId surface, ArticleStore articles, Vocab.Vocab vocab)
    {
        ArgumentNullException.ThrowIfNull(articles);
        ArgumentNullException.ThrowIfNull(vocab);

        // Sorting the ids makes the output order independent of store order. Articles that Get
        // does not return are skipped.
        var sorted = articles.All.Select(a => a.Id).OrderBy(x => x).ToArray();

        var ids = new List<uint>();
        var vecs = new List<Dictionary<TokenId, float>>();

        foreach (var id in sorted)
        {
            var article = articles.Get(id);
            if (article is null) continue;
            var ctx = ExtractContext(surface, article, vocab);
            if (ctx is not null)
            {
                ids.Add(id);
                vecs.Add(ctx);
            }
        }

        return ([.. ids], [.. vecs]);
    }

    /// <summary>
    /// Returns one sense in three cases: the surface is a proper noun with enough contexts (summed
    /// vector), there are fewer than MinContextsForSplit contexts (copy of the first context), or
    /// fewer than two clusters pass the size filter (summed vector). Otherwise sense ids are 0 to
    /// kept count − 1.
    /// </summary>
    public static (ArticleSenseAssignment[] assignments, Dictionary<TokenId, float>[] centroids) DiscoverSenses(
        TokenId surface, ArticleStore articles, Vocab.Vocab vocab, int _ignoredK = DefaultK)
    {
        var (ids, vecs) = CollectContexts(surface, articles, vocab);

        var surfaceId = surface.SurfaceId;
        if (vecs.Length >= MinContextsForSplit
            && surfaceId < vocab.Count
            && vocab.Class(surfaceId) == OpClass.ProperNoun)
        {
            var merged = new Dictionary<TokenId, float>();
            foreach (var v in vecs) AddInto(merged, v);

            return (ids.Select(id => new ArticleSenseAssignment(id, 0)).ToArray(), [merged]);
        }

        if (vecs.Length < MinContextsForSplit)
        {
            var first = vecs.Length > 0 ? new Dictionary<TokenId, float>(vecs[0]) : new Dictionary<TokenId, float>();
            return (ids.Select(id => new ArticleSenseAssignment(id, 0)).ToArray(), [first]);
        }

        var (working, workingVec) = SubsampleContexts(ids, vecs);

        // HAC's own assignments are discarded. Each context is reassigned to its nearest final
        // centroid, which may differ from the cluster it merged into.
        var (_, centroids) = HacCluster(workingVec, HacMergeThreshold, HacMaxClusters);

        var assignments = new byte[workingVec.Length];
        for (var i = 0; i < workingVec.Length; i++)
        {
            byte best = 0;
            // Starting at negative infinity means even a zero-norm context, whose cosine is 0
            // everywhere, gets a cluster; ties keep the lowest index.
            var bestSim = float.NegativeInfinity;
            for (var ci = 0; ci < centroids.Length; ci++)
            {
                var sim = Cosine(workingVec[i], centroids[ci]);
                if (sim > bestSim)
                {
                    bestSim = sim;
                    best = (byte)ci;
                }
            }
            assignments[i] = best;
        }

        var counts = new int[centroids.Length];
        foreach (var a in assignments)
            counts[a]++;

        // For example, 10 working contexts give max(2, ceil(2.5)) = 3.
        var minContexts = Math.Max(HacMinClusterSize, (int)Math.Ceiling(MinSenseShare * workingVec.Length));

        var keepClusters = new List<int>();
        for (var ci = 0; ci < counts.Length; ci++)
        {
            if (counts[ci] >= minContexts)
                keepClusters.Add(ci);
        }

        if (keepClusters.Count <= 1)
        {
            // This sums all contexts, not just the subsample, and does not average them.
            var merged = new Dictionary<TokenId, float>();
            foreach (var v in vecs) AddInto(merged, v);

            return (ids.Select(id => new ArticleSenseAssignment(id, 0)).ToArray(), [merged]);
        }

        var keptCentroids = new Dictionary<TokenId, float>[keepClusters.Count];
        for (var ci = 0; ci < keepClusters.Count; ci++)
            keptCentroids[ci] = new Dictionary<TokenId, float>(centroids[keepClusters[ci]]);

        // Every article is scored, including those left out of the subsample, against the kept
        // centroids only.
        var articleAssignments = new ArticleSenseAssignment[ids.Length];
        for (var i = 0; i < ids.Length; i++)
        {
            byte best = 0;
            var bestSim = float.NegativeInfinity;
            for (var ci = 0; ci < keptCentroids.Length; ci++)
            {
                var sim = Cosine(vecs[i], keptCentroids[ci]);
                if (sim > bestSim)
                {
                    bestSim = sim;
                    best = (byte)ci;
                }
            }
            articleAssignments[i] = new ArticleSenseAssignment(ids[i], best);
        }

        return (articleAssignments, keptCentroids);
    }

    /// <summary>
    /// Each sense keeps its centroid's 32 highest weights, its index as id, and a label from the
    /// top three. Entries are keyed by SurfaceId alone, so TokenIds that share a surface become
    /// separate entries with the same key.
    /// </summary>
    public static void StoreSenses(Vocab.Vocab vocab, uint surfaceId, IReadOnlyList<Dictionary<TokenId, float>> centroids)
    {
        ArgumentNullException.ThrowIfNull(vocab);
        ArgumentNullException.ThrowIfNull(centroids);

        var senses = new List<Sense>(centroids.Count);
        for (var i = 0; i < centroids.Count; i++)
        {
            var centroid = centroids[i];
            var entries = centroid
                .Select(kv => (id: kv.Key, w: kv.Value))
                .OrderByDescending(e => e.w)
                .Take(32)
                .ToList();

            var label = SenseLabelFrom(entries, vocab);

            var sense = new Sense((byte)i, label);
            foreach (var (id, w) in entries)
                sense.CentroidKeyed.Add(new KeyedWeight(id.SurfaceId, w));

            senses.Add(sense);
        }

        vocab.SetSenses(surfaceId, senses);
    }

    private static (uint[] ids, Dictionary<TokenId, float>[] vecs) SubsampleContexts(
        uint[] ids, Dictionary<TokenId, float>[] vecs)
    {
        // At or below the cap, copies are returned so that clustering cannot alias the caller's
        // arrays.
        if (vecs.Length <= HacMaxContexts)
        {
            var wsIds = (uint[])ids.Clone();
            var wsVec = new Dictionary<TokenId, float>[vecs.Length];
            for (var i = 0; i < vecs.Length; i++)
                wsVec[i] = new Dictionary<TokenId, float>(vecs[i]);
            return (wsIds, wsVec);
        }

        var subIds = new uint[HacMaxContexts];
        var subVec = new Dictionary<TokenId, float>[HacMaxContexts];
        // Fractional stride with truncation: 200 contexts give ratio 2.5 and indices 0, 2, 5, 7,
        // 10 and so on. i*ratio stays below the length because i is less than HacMaxContexts.
        var ratio = vecs.Length / (double)HacMaxContexts;
        for (var i = 0; i < HacMaxContexts; i++)
        {
            var srcIdx = (int)(i * ratio);
            subIds[i] = ids[srcIdx];
            subVec[i] = new Dictionary<TokenId, float>(vecs[srcIdx]);
        }
        return (subIds, subVec);
    }

    /// <summary>
    /// Joins up to three surfaces with '+'. An out-of-range id shows as "?", and an empty centroid
    /// gives "sense-0" whatever the sense index.
    /// </summary>
    private static string SenseLabelFrom(IReadOnlyList<(TokenId id, float w)> entries, Vocab.Vocab vocab)
    {
        var parts = new List<string>(3);
        foreach (var (id, _) in entries.Take(3))
        {
            var surfaceId = id.SurfaceId;
            parts.Add(surfaceId < vocab.Count ? vocab.Surface(surfaceId) : "?");
        }

        return parts.Count == 0 ? "sense-0" : string.Join('+', parts);
    }

    /// <summary>
    /// Missing keys start at 0, so this is a key-wise sum.
    /// </summary>
    private static void AddInto(Dictionary<TokenId, float> destination, IReadOnlyDictionary<TokenId, float> source)
    {
        foreach (var (k, v) in source)
        {
            destination.TryGetValue(k, out var cur);
            destination[k] = cur + v;
        }
    }

    private static void Scale(Dictionary<TokenId, float> destination, float n)
    {
        // Dividing by zero is skipped and leaves the weights unchanged.
        if (n == 0f) return;
        foreach (var k in destination.Keys.ToArray())
            destination[k] /= n;
    }

    /// <summary>
    /// Pairs an article with its sense index into the returned centroid array.
    /// </summary>
    public sealed record ArticleSenseAssignment(uint ArticleId, byte SenseId);
}
