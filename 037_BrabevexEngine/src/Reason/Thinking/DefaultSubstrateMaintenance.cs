/*
 * Connects the maintenance interface to the entity store, article store, n-gram oracle and
 * vocabulary passed in. Each operation delegates to one of them and reports counts.
 */
using Brabevex.Engine.Ingest;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Reason.Thinking;

public sealed class DefaultSubstrateMaintenance : ISubstrateMaintenance {
    private readonly EntityStore _entities;
    private readonly ArticleStore _articles;
    private readonly NgramOracle _oracle;
    private readonly Vocab.Vocab _vocab;

    public DefaultSubstrateMaintenance(
        EntityStore entities,
        ArticleStore articles,
        NgramOracle oracle,
        Vocab.Vocab vocab) {
        ArgumentNullException.ThrowIfNull(entities);
        ArgumentNullException.ThrowIfNull(articles);
        ArgumentNullException.ThrowIfNull(oracle);
        ArgumentNullException.ThrowIfNull(vocab);
        _entities = entities;
        _articles = articles;
        _oracle = oracle;
        _vocab = vocab;
    }

    /// <summary>
    /// Only reads the current entity count; nothing is rebuilt here.
    /// </summary>
    public int RebuildEntityStore() => _entities.Count;

    public (uint Unigram, uint Bigram, uint Trigram) RebuildNgramOracle() {
        // Articles are folded in first, so the reported table sizes include them.
        _oracle.FoldNew(_articles);
        return ((uint)_oracle.Unigrams.Count, (uint)_oracle.Bigrams.Count, (uint)_oracle.Trigrams.Count);
    }

    public (int Candidates, int Stored, int Splits) DistillSenses() {
        var report = SenseDistiller.Distill(_vocab, _articles, 4);
        // The distiller's MultiSense count is reported as Splits.
        return (report.Candidates, report.Stored, report.MultiSense);
    }
}
