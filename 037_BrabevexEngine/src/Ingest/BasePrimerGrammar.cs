using Brabevex.Engine.Grammar.Induction;
using Brabevex.Engine.Grammar.Generation;
using Brabevex.Engine.Language.English;
using Brabevex.Engine.Lexicon;
using Brabevex.Engine.Substrate;

namespace Brabevex.Engine.Ingest;

/// <summary>
/// The inducer's foundational grammar: the substrate's OWN form grammar, induced over the BASE
/// VOCABULARY. A fresh in-memory store gets the bundled lexicon and the bootstrap primers, and a
/// small form corpus adds determiner + verb observations the primers alone do not demonstrate.
/// Built once, lazily, then retained as the constant point of reference.
/// </summary>
public static class BasePrimerGrammar
{
    // The inducer's corpus for the foundational form grammar: plain declarative sentences with
    // determiners, adjectives, and prepositional phrases, so the induced grammar carries the form
    // diversity the primers lack.
    private const string FormDiversityCorpus =
        "The scientist worked in the laboratory. The author lived in the city for many years. "
      + "The bird flew over the ocean at dawn. The soldier fought in the long war. "
      + "The traveler moved to the distant country. The student studied at the old university. "
      + "The artist painted in the quiet studio. The leader ruled over the vast empire. "
      + "The river flowed through the green valley. The ship sailed across the wide sea. "
      + "The athlete competed in the world tournament. The child grew up in the small village. "
      + "The company operated in the global market. The teacher taught at the local school. "
      + "The general died in the final battle. The family emigrated to a new nation. "
      + "The engineer graduated from the technical college. The event occurred in the early morning. "
      + "The empire declined over several centuries. The population grew throughout the decade.";

    /// <summary>
    /// The first read runs Build once; later reads return the same grammar instance, so callers
    /// share it and should treat it as fixed.
    /// </summary>
    public static InducedConstituentGrammar Value => Grammar.Value;

    /// <summary>
    /// Lazy's default mode is thread-safe, so concurrent first reads still build only one grammar.
    /// </summary>
    private static readonly Lazy<InducedConstituentGrammar> Grammar = new(Build);

    private static InducedConstituentGrammar Build()
    {
        // A private in-memory store keeps the base grammar independent of any live store's learned
        // state.
        var language = new English();
        var store = new InMemoryTier2Store();
        // The lexicon goes in before the primers so their ingest resolves words against the
        // bundled vocabulary.
        Lexicon.Lexicon.Bundled.ApplyToVocab(store.Vocab, language);
        // Routing the sink to the store's merge means each accepted primer batch feeds its induced
        // grammar into the same store.
        var ctx = new ArticleIngester.ResearchContext(
            store.Vocab, store.Compounds, store.Entities, store.Articles, store.Grammar,
            new TripleAttrStore(), new NgramOracle(), language, SeenSources: null,
            FactStrengths: null, Quantities: null,
            OnConstituentGrammar: store.MergeConstituentGrammar);
        // The outcome is discarded; only the grammar merged along the way matters, and the null
        // check below catches a run that produced none.
        _ = BootstrapPrimers.SeedAll(ctx, fetchedAt: 1);
        // The form corpus is merged after the primers, adding determiner and prepositional
        // patterns to what they induced.
        store.MergeConstituentGrammar(SubstrateSentenceComposer.InduceFrom(
            language.SplitSentences(FormDiversityCorpus), language));
        // Throws instead of returning null so a broken bootstrap fails at first use, not later
        // inside generation.
        return store.ConstituentGrammar ?? throw new InvalidOperationException(
            "the bootstrap primers induced no base form grammar");
    }
}
