using Brabevex.Engine.Grammar.Induction;
using Brabevex.Engine.Language;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Substrate;

/// <summary>
/// In-process Tier-2: every store is a plain in-memory instance.
/// </summary>
public sealed class InMemoryTier2Store : ITier2Store
{
    public Vocab.Vocab Vocab { get; } = new();
    public ArticleStore Articles { get; } = new();
    public EntityStore Entities { get; } = new();
    public CompoundStore Compounds { get; } = new();
    public Brabevex.Engine.Substrate.GrammarTriples.Store Grammar { get; } = new();
    public SensePreferenceStore SensePreferences { get; } = new();
    public NgramOracle Ngrams { get; } = new();
    /// <summary>Built up through <see cref="MergeConstituentGrammar"/>; null until a grammar has
    /// been merged.</summary>
    public InducedConstituentGrammar? ConstituentGrammar { get; private set; }
    public SeenSources SeenSources { get; } = new();
    public FactStrengthStore FactStrengths { get; } = new();
    public Brabevex.Engine.Substrate.CodeGraph.Store Code { get; } = new();
    public Brabevex.Engine.Substrate.Bridge.Store Bridge { get; } = new();
    public Brabevex.Engine.Substrate.Tools.ToolRegistry Tools { get; } = new();
    public Brabevex.Engine.Substrate.Tools.ToolSpecStore ToolSpecs { get; } = new();
    public QuantityStore Quantities { get; } = new();

    public void AddArticle(Article article)
    {
        ArgumentNullException.ThrowIfNull(article);
        Articles.Add(article);
    }

    /// <summary>Approximate byte size of all in-memory structures, for capacity monitoring.</summary>
    public long ApproximateSizeBytes()
    {
        long total = 0;
        // Each figure is a fixed guess per entry, so the total is a rough estimate, not a measured
        // size.
        total += this.Vocab.Count * 64L;
        // Only the vocab and articles are counted; the other stores add nothing to the total.
        foreach (var a in Articles.All)
        {
            total += a.Triples.Count * 120L;
            total += a.Graph.Unigrams.Count * 32L;
            total += a.Graph.Bigrams.Count * 32L;
            total += a.Graph.Trigrams.Count * 32L;
        }
        return total;
    }

    /// <summary>
    /// Folds <paramref name="grammar"/> into what <see cref="ConstituentGrammar"/> already
    /// holds, or adopts it when nothing is there yet. An empty grammar is ignored.
    /// </summary>
    public void MergeConstituentGrammar(InducedConstituentGrammar grammar)
    {
        ArgumentNullException.ThrowIfNull(grammar);
        // An empty grammar is ignored, so an empty merge never replaces null with a rule-less
        // grammar.
        if (grammar.Rules.Count == 0) return;
        ConstituentGrammar = ConstituentGrammar is null
            ? grammar
            : GrammarPersistence.Merge(ConstituentGrammar, grammar);
    }
}
