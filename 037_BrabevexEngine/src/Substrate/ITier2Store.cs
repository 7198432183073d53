using Brabevex.Engine.Grammar.Induction;
using Brabevex.Engine.Language;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Substrate;

/// <summary>
/// The mutable, in-process layer where new knowledge accumulates.
/// </summary>
public interface ITier2Store
{
    Vocab.Vocab Vocab { get; }
    ArticleStore Articles { get; }
    EntityStore Entities { get; }
    /// <summary>Learned compound constituents; see <see cref="CompoundStore"/>.</summary>
    CompoundStore Compounds { get; }
    Brabevex.Engine.Substrate.GrammarTriples.Store Grammar { get; }
    /// <summary>The learner's standing sense preferences.</summary>
    SensePreferenceStore SensePreferences { get; }
    NgramOracle Ngrams { get; }
    /// <summary>
    /// In-memory record of the sources already folded in.
    /// </summary>
    SeenSources SeenSources { get; }
    /// <summary>Per-fact reinforcement (decay stability and history), keyed by FactEdgeKey.</summary>
    FactStrengthStore FactStrengths { get; }
    Brabevex.Engine.Substrate.CodeGraph.Store Code { get; }
    Brabevex.Engine.Substrate.Bridge.Store Bridge { get; }
    Brabevex.Engine.Substrate.Tools.ToolRegistry Tools { get; }
    /// <summary>
    /// The typed binding specs behind the plan executor's invocation surface, keyed by
    /// routine name.
    /// </summary>
    Brabevex.Engine.Substrate.Tools.ToolSpecStore ToolSpecs { get; }
    /// <summary>Learned quantity and unit-conversion facts, kept apart from the entity graph.
    /// See <see cref="QuantityStore"/>.</summary>
    QuantityStore Quantities { get; }

    void AddArticle(Article article);
    long ApproximateSizeBytes();

    /// <summary>
    /// The folded constituent-structure grammar. May be <c>null</c>; consumers must fall back
    /// cleanly. The default holds none.
    /// </summary>
    InducedConstituentGrammar? ConstituentGrammar => null;

    /// <summary>
    /// Folds newly-induced rules into <see cref="ConstituentGrammar"/>. The default does nothing.
    /// </summary>
    void MergeConstituentGrammar(InducedConstituentGrammar grammar)
    {}

    /// <summary>
    /// The ingest epoch the loaded durable state is at. Defaults to 2.
    /// </summary>
    int LoadedIngestEpoch => 2;
}
