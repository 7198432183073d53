namespace Brabevex.Engine.Reason.QaFrames;

/// <summary>
/// Minimum-description-length grammar induction over terminal-id sequences: the most frequent
/// adjacent symbol pair becomes a binary rule <c>N → a b</c> and every non-overlapping
/// occurrence is rewritten to <c>N</c>, for as long as the pair occurs at least
/// <see cref="Options.MinOccurrences"/> times, the rewrite shortens the description
/// (corpus symbols plus two per rule), and fewer than <see cref="Options.MaxRules"/> rules exist.
/// </summary>
public static class MdlGrammarInducer
{
    public sealed record Options(int MinOccurrences, int MaxRules);

    public static InducedGrammar Induce(
        IReadOnlyList<IReadOnlyList<int>> corpus,
        IReadOnlyList<string> terminalLabels,
        Options options)
    {
        ArgumentNullException.ThrowIfNull(corpus);
        ArgumentNullException.ThrowIfNull(terminalLabels);
        ArgumentNullException.ThrowIfNull(options);

        var sequences = corpus.Select(s => s.ToList()).ToList();
        int originalLength = sequences.Sum(s => s.Count);
        var rules = new List<InducedGrammar.Rule>();
        int nextSymbol = terminalLabels.Count;

        while (rules.Count < options.MaxRules)
        {
            var counts = CountPairs(sequences);
            if (counts.Count == 0)
                break;
            // Highest count first; ties go to the smallest pair so the result is deterministic.
            var best = counts
                .OrderByDescending(kv => kv.Value)
                .ThenBy(kv => kv.Key.Left)
                .ThenBy(kv => kv.Key.Right)
                .First();
            int occurrences = best.Value;
            // k occurrences cost 2k symbols before and k plus a two-symbol rule after: the gain is k − 2.
            if (occurrences < options.MinOccurrences || occurrences - 2 <= 0)
                break;

            var symbol = nextSymbol++;
            rules.Add(new InducedGrammar.Rule(symbol, best.Key.Left, best.Key.Right, occurrences));
            foreach (var seq in sequences)
                Rewrite(seq, best.Key.Left, best.Key.Right, symbol);
        }

        return new InducedGrammar(
            terminalLabels,
            rules,
            sequences.Select(s => (IReadOnlyList<int>)s).ToList(),
            originalLength);
    }

    private static Dictionary<(int Left, int Right), int> CountPairs(List<List<int>> sequences)
    {
        var counts = new Dictionary<(int Left, int Right), int>();
        foreach (var seq in sequences)
        {
            // Overlapping runs ("a a a") count once per non-overlapping pair.
            var lastStart = new Dictionary<(int, int), int>();
            for (int i = 0; i + 1 < seq.Count; i++)
            {
                var pair = (seq[i], seq[i + 1]);
                if (lastStart.TryGetValue(pair, out var prev) && prev == i - 1)
                    continue;
                lastStart[pair] = i;
                counts[pair] = counts.GetValueOrDefault(pair) + 1;
            }
        }
        return counts;
    }

    private static void Rewrite(List<int> seq, int left, int right, int symbol)
    {
        for (int i = 0; i + 1 < seq.Count; i++)
        {
            if (seq[i] == left && seq[i + 1] == right)
            {
                seq[i] = symbol;
                seq.RemoveAt(i + 1);
            }
        }
    }
}

/// <summary>
/// A grammar induced by <see cref="MdlGrammarInducer"/>: terminal ids <c>0..T-1</c> name the
/// terminal labels, ids from <c>T</c> up name binary rules. Each corpus sequence is kept in its
/// rewritten form, in input order.
/// </summary>
public sealed class InducedGrammar
{
    /// <summary>One binary rule <c>Symbol → Left Right</c>, with the occurrences that justified it.</summary>
    public sealed record Rule(int Symbol, int Left, int Right, int Occurrences);

    private readonly IReadOnlyList<string> _terminalLabels;
    private readonly Dictionary<int, Rule> _bySymbol;

    internal InducedGrammar(
        IReadOnlyList<string> terminalLabels,
        IReadOnlyList<Rule> rules,
        IReadOnlyList<IReadOnlyList<int>> rewrittenCorpus,
        int originalLength)
    {
        _terminalLabels = terminalLabels;
        Rules = rules;
        RewrittenCorpus = rewrittenCorpus;
        _bySymbol = rules.ToDictionary(r => r.Symbol);
        // Description length: rewritten corpus symbols plus two right-hand symbols per rule.
        int description = rewrittenCorpus.Sum(s => s.Count) + 2 * rules.Count;
        CompressionRatio = description == 0 ? 1.0 : (double)originalLength / description;
    }

    public IReadOnlyList<Rule> Rules { get; }

    /// <summary>The input sequences after every rule rewrite, parallel to the input corpus.</summary>
    public IReadOnlyList<IReadOnlyList<int>> RewrittenCorpus { get; }

    /// <summary>Original corpus length over the grammar's description length; 1 for an empty corpus.</summary>
    public double CompressionRatio { get; }

    public bool IsTerminal(int symbol) => symbol >= 0 && symbol < _terminalLabels.Count;

    /// <summary>
    /// Terminal label for a terminal, the bracketed expansion ("[LeadAnswer&gt;Support]") for a
    /// rule, so a label depends only on what the symbol derives, not on rule order; "?" otherwise.
    /// </summary>
    public string Label(int symbol)
    {
        if (IsTerminal(symbol))
            return _terminalLabels[symbol];
        if (!_bySymbol.ContainsKey(symbol))
            return "?";
        return "[" + string.Join('>', Expand(symbol).Select(Label)) + "]";
    }

    /// <summary>The terminal sequence a symbol derives; a terminal derives itself, an unknown id nothing.</summary>
    public IReadOnlyList<int> Expand(int symbol)
    {
        var output = new List<int>();
        ExpandInto(symbol, output);
        return output;
    }

    private void ExpandInto(int symbol, List<int> output)
    {
        if (IsTerminal(symbol))
        {
            output.Add(symbol);
            return;
        }
        if (!_bySymbol.TryGetValue(symbol, out var rule))
            return;
        ExpandInto(rule.Left, output);
        ExpandInto(rule.Right, output);
    }
}
