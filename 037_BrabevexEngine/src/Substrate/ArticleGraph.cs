using System.Runtime.InteropServices;
using Brabevex.Engine.Tokens;

namespace Brabevex.Engine.Substrate;

/// <summary>
/// Each n-gram table counts windows of that length; each *Succ table maps the same window minus its
/// last token to the tokens seen after it, so the counts in a successor list sum to the matching
/// n-gram counts for that context.
/// </summary>
public sealed class ArticleGraph
{
    public Dictionary<TokenId, uint> Unigrams { get; } = new();
    public Dictionary<(TokenId, TokenId), uint> Bigrams { get; } = new();
    public Dictionary<(TokenId, TokenId, TokenId), uint> Trigrams { get; } = new();
    public Dictionary<(TokenId, TokenId, TokenId, TokenId), uint> FourGrams { get; } = new();
    public Dictionary<(TokenId, TokenId, TokenId, TokenId, TokenId), uint> FiveGrams { get; } = new();
    public Dictionary<TokenId, uint> SentenceInitial { get; } = new();
    public Dictionary<TokenId, List<(TokenId Next, uint Count)>> BigramSucc { get; } = new();
    public Dictionary<(TokenId, TokenId), List<(TokenId Next, uint Count)>> TrigramSucc { get; } = new();
    public Dictionary<(TokenId, TokenId, TokenId), List<(TokenId Next, uint Count)>> FourGramSucc { get; } = new();
    public Dictionary<(TokenId, TokenId, TokenId, TokenId), List<(TokenId Next, uint Count)>> FiveGramSucc { get; } = new();

    // Total token count across the article.
    public ulong TotalTokens { get; private set; }

    // Phase-4 chat memory: replace TotalTokens when an ArticleGraph is being
    // reused as a scratch aggregator (e.g. episode + personal accumulation at
    // every assistant turn). Each turn re-fills the scratch from zero, so the
    // running total never leaks across turns.
    public void SetTotalTokens(ulong total) { TotalTokens = total; }

    public void AddSentence(ReadOnlySpan<TokenId> tokens)
    {
        // An empty sentence changes nothing, not even SentenceInitial or TotalTokens.
        if (tokens.IsEmpty) return;

        // Sentence-initial counts sum to total sentence count across the
        // article; lets the alpha-spine compute P(x|BOS) at lookup time.
        IncCount(SentenceInitial, tokens[0]);

        for (int i = 0; i < tokens.Length; i++)
        {
            IncCount(Unigrams, tokens[i]);
            TotalTokens += 1;
        }
        for (int i = 0; i + 1 < tokens.Length; i++)
        {
            var ab = (tokens[i], tokens[i + 1]);
            IncCount(Bigrams, ab);
            AddSuccessor(BigramSucc, tokens[i], tokens[i + 1]);
        }
        // Sentences shorter than the window length add nothing to that order; a three-token
        // sentence yields one trigram and no four- or five-grams.
        for (int i = 0; i + 2 < tokens.Length; i++)
        {
            var abc = (tokens[i], tokens[i + 1], tokens[i + 2]);
            IncCount(Trigrams, abc);
            AddSuccessor(TrigramSucc, (tokens[i], tokens[i + 1]), tokens[i + 2]);
        }
        for (int i = 0; i + 3 < tokens.Length; i++)
        {
            var abcd = (tokens[i], tokens[i + 1], tokens[i + 2], tokens[i + 3]);
            IncCount(FourGrams, abcd);
            AddSuccessor(FourGramSucc, (tokens[i], tokens[i + 1], tokens[i + 2]), tokens[i + 3]);
        }
        for (int i = 0; i + 4 < tokens.Length; i++)
        {
            var abcde = (tokens[i], tokens[i + 1], tokens[i + 2], tokens[i + 3], tokens[i + 4]);
            IncCount(FiveGrams, abcde);
            AddSuccessor(FiveGramSucc, (tokens[i], tokens[i + 1], tokens[i + 2], tokens[i + 3]), tokens[i + 4]);
        }
    }

    /// <summary>
    /// Walk every table in <paramref name="src"/> and merge its entries into
    /// this graph, transforming each <see cref="TokenId"/> through
    /// <paramref name="map"/>. Counts add; each remapped successor list is merged
    /// into the list for its context. <see cref="TotalTokens"/>
    /// accrues additively.
    /// </summary>
    public void AddRemappedFrom(ArticleGraph src, Func<TokenId, TokenId> map)
    {
        ArgumentNullException.ThrowIfNull(src);
        ArgumentNullException.ThrowIfNull(map);

        // Counts add across calls, unlike SetTotalTokens, which replaces the total.
        SetTotalTokens(TotalTokens + src.TotalTokens);

        foreach (var (tok, count) in src.Unigrams) Add(Unigrams, map(tok), count);
        foreach (var (tok, count) in src.SentenceInitial) Add(SentenceInitial, map(tok), count);

        foreach (var (k, count) in src.Bigrams)
            Add(Bigrams, (map(k.Item1), map(k.Item2)), count);

        foreach (var (k, count) in src.Trigrams)
            Add(Trigrams, (map(k.Item1), map(k.Item2), map(k.Item3)), count);

        foreach (var (k, count) in src.FourGrams)
            Add(FourGrams, (map(k.Item1), map(k.Item2), map(k.Item3), map(k.Item4)), count);

        foreach (var (k, count) in src.FiveGrams)
            Add(FiveGrams, (map(k.Item1), map(k.Item2), map(k.Item3), map(k.Item4), map(k.Item5)), count);

        // Successor lists are merged per remapped context, summing counts for equal next tokens,
        // so they stay consistent with the n-gram counts summed above.
        foreach (var (tok, list) in src.BigramSucc)
            MergeSucc(BigramSucc, map(tok), RemapSucc(list, map));

        foreach (var (k, list) in src.TrigramSucc)
            MergeSucc(TrigramSucc, (map(k.Item1), map(k.Item2)), RemapSucc(list, map));

        foreach (var (k, list) in src.FourGramSucc)
            MergeSucc(FourGramSucc, (map(k.Item1), map(k.Item2), map(k.Item3)), RemapSucc(list, map));

        foreach (var (k, list) in src.FiveGramSucc)
            MergeSucc(FiveGramSucc, (map(k.Item1), map(k.Item2), map(k.Item3), map(k.Item4)), RemapSucc(list, map));
    }

    private static void MergeSucc<TKey>(
        Dictionary<TKey, List<(TokenId Next, uint Count)>> succ,
        TKey context,
        List<(TokenId Next, uint Count)> add)
        where TKey : notnull
    {
        if (!succ.TryGetValue(context, out var list) || list is null)
            succ[context] = list = new List<(TokenId, uint)>(add.Count);
        foreach (var (next, count) in add)
        {
            int i = list.FindIndex(e => e.Next.Equals(next));
            if (i >= 0) list[i] = (next, list[i].Count + count);
            else list.Add((next, count));
        }
    }

    private static void Add<TKey>(Dictionary<TKey, uint> table, TKey key, uint count)
        where TKey : notnull
    {
        // A missing key is added with a default of zero, so the first merge stores count as is;
        // the uint sum wraps silently on overflow.
        ref var slot = ref CollectionsMarshal.GetValueRefOrAddDefault(table, key, out _);
        slot += count;
    }

    private static List<(TokenId Next, uint Count)> RemapSucc(
        List<(TokenId Next, uint Count)> list, Func<TokenId, TokenId> map)
    {
        // Entries whose Next values map to the same token stay as separate entries rather than
        // being summed.
        var result = new List<(TokenId, uint)>(list.Count);
        foreach (var (next, count) in list)
            result.Add((map(next), count));
        return result;
    }

    // Successor list accessors for the Substrate generator. All return
    // read-only lists. Each order returns the successor list recorded for
    // exactly that context, or an empty list when none is present.

    public IReadOnlyList<(TokenId Next, uint Count)> Succ1(TokenId a)
        => BigramSucc.TryGetValue(a, out var l) ? l : NoSucc;
    public IReadOnlyList<(TokenId Next, uint Count)> Succ2(TokenId a, TokenId b)
        => TrigramSucc.TryGetValue((a, b), out var l) ? l : NoSucc;
    public IReadOnlyList<(TokenId Next, uint Count)> Succ3(TokenId a, TokenId b, TokenId c)
        => FourGramSucc.TryGetValue((a, b, c), out var l) ? l : NoSucc;
    public IReadOnlyList<(TokenId Next, uint Count)> Succ4(TokenId a, TokenId b, TokenId c, TokenId d)
        => FiveGramSucc.TryGetValue((a, b, c, d), out var l) ? l : NoSucc;

    // Single-position successor lookup returning a copy of the list. Returns
    // empty if the token has no outgoing edges.
    public List<(TokenId Next, uint Count)> BigramSuccessors(TokenId last)
        => BigramSucc.TryGetValue(last, out var list) ? new List<(TokenId, uint)>(list) : new();

    // Probe from the longest n-gram down and return the highest order with at
    // least one recorded successor.
    public byte LongestContextOrder(ReadOnlySpan<TokenId> tail)
    {
        int n = tail.Length;
        // The returned order counts the predicted token, so a four-token context gives 5 and a
        // single token gives 2. Order 1 is never returned; 0 means no context matched, including
        // an empty tail. For tail [a,b,c,d,e] the first probe uses (b,c,d,e).
        if (n >= 4 && FiveGramSucc.ContainsKey((tail[n - 4], tail[n - 3], tail[n - 2], tail[n - 1]))) return 5;
        if (n >= 3 && FourGramSucc.ContainsKey((tail[n - 3], tail[n - 2], tail[n - 1]))) return 4;
        if (n >= 2 && TrigramSucc.ContainsKey((tail[n - 2], tail[n - 1]))) return 3;
        if (n >= 1 && BigramSucc.ContainsKey(tail[n - 1])) return 2;
        return 0;
    }

    private static void IncCount<TKey>(Dictionary<TKey, uint> table, TKey key)
        where TKey : notnull
    {
        ref var slot = ref CollectionsMarshal.GetValueRefOrAddDefault(table, key, out _);
        slot += 1;
    }

    private static void AddSuccessor<TKey>(
        Dictionary<TKey, List<(TokenId Next, uint Count)>> succ,
        TKey context,
        TokenId next)
        where TKey : notnull
    {
        // The returned ref points into the dictionary's storage, and no other insert happens in
        // between, so assigning the new list here stores it under context.
        ref var list = ref CollectionsMarshal.GetValueRefOrAddDefault(succ, context, out var existed);
        if (!existed || list is null)
            list = new List<(TokenId, uint)>(2);

        // Most contexts only have one or two successors, so a linear scan is faster
        // than a nested dictionary on the hot path.
        for (int i = 0; i < list.Count; i++)
        {
            // Equals compares token ids by value, so a repeated next token raises its count and
            // never adds a second entry.
            if (list[i].Next.Equals(next))
            {
                // List entries are value tuples, so the count is raised by writing back a new
                // tuple rather than changing it in place.
                list[i] = (next, list[i].Count + 1);
                return;
            }
        }

        list.Add((next, 1));
    }

    // Returned wherever Succ* finds no context. A static empty list avoids a
    // per-call allocation.
    private static readonly IReadOnlyList<(TokenId Next, uint Count)> NoSucc
        = Array.Empty<(TokenId, uint)>();
}
