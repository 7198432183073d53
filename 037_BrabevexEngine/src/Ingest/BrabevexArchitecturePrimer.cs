using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.CodeGraph;
using static Brabevex.Engine.Ingest.CuratedPrimerSeed;

namespace Brabevex.Engine.Ingest;

/// <summary>
/// Curated static prose describing Brabevex architecture at the conceptual level:
/// engine versus external split, stages, stores, and primer roles. Same mechanism as
/// <see cref="CSharpPrimer"/> — ingested through
/// <see cref="ArticleIngester.IngestText"/> and surfaced as Article records by the live
/// grammar extraction path.
///
/// Ground truth for this domain lives in CLAUDE.md: engine classes have no network
/// dependencies, External adds network/disk, bootstrap primers seed taxonomy/agent/causal
/// corpora, code/brain workflow commands are Brabevex.CLI subcommands, and curated
/// bridge/tool seeds wire those workflows end-to-end.
///
/// Coverage is architecture-first: layer boundaries, pipeline stages, substrate stores,
/// primer roles, and high-level data flow. Symbol-level code answers remain the job of
/// <c>RoslynCodeIngester</c> (separate store).
/// </summary>
public static class BrabevexArchitecturePrimer
{
    /// <summary>
    /// Source identity for the architecture corpus; the bridge primer's code facts use their own
    /// value, not this one.
    /// </summary>
    public const string SourceUrl = "https://curated.elvitia/brabevex-architecture-v1";

    /// <summary>
    /// Each line names one component as subject of an "is" or verb sentence, so the grammar path
    /// records a fact per component. Names are written as single words (for example
    /// "GrammarTriples") so they intern as one token, and "C sharp" is spelled out because a '#'
    /// may not survive word splitting.
    /// </summary>
    public const string Corpus =
        // Layer boundaries
        "The Brabevex Engine is the core reasoning assembly with no network dependencies. " +
        "Brabevex Engine External is the assembly that adds network and disk operations. " +
        "The Brabevex CLI is the command-line host that runs prompts against a substrate. " +
        "The Brabevex Web host exposes the engine over HTTP endpoints to remote clients. " +
        "ILanguage is the interface for language-specific behavior in the engine. " +
        // Ingest and grammar path
        "GrammarTriples is the fact store for extracted subject-relation-object records. " +
        "ArticleIngester ingests research markdown into articles and grammar triples. " +
        // Natural language pipeline
        "ReasonPipeline is the ordered stage pipeline that turns prompts into answers. " +
        "Chat is the factory that wires hosts to the same respond pipeline. " +
        // Curated primers
        "A primer is curated prose ingested to bootstrap knowledge in the substrate. " +
        "A context bundle is a sealed record that groups stores for one pipeline pass. " +
        "CapabilityGapStore records what reasoning the engine cannot do yet. " +
        "CausalPrimer is a curated primer that seeds cause-and-effect facts. " +
        "BootstrapPrimers seeds taxonomy, agent, and causal primers at demo boot. " +
        // Code and substrate
        "CodeGraph is the store for structural facts about C sharp symbols and wiring. " +
        // Composition philosophy
        "The engine composes answers from substrate facts instead of replaying source text. " +
        "The engine declines honestly when the substrate cannot support an answer. " +
        "NgramOracle stores corpus collocation counts used during composition and decoding. " +
        "SeenSources is a ledger of research URLs already folded into the language layer. " +
        "FactStrengthStore tracks how strongly each canonical fact has been reinforced." +
        "";

    /// <summary>
    /// Unlike the taxonomy primers this one is not in the taxonomy bootstrap list, so a caller must
    /// seed it directly.
    /// </summary>
    public static IngestOutcome Seed(ArticleIngester.ResearchContext ctx, ulong fetchedAt) =>
        CuratedPrimerSeed.Seed(ctx, Corpus, SourceUrl, "Brabevex architecture", fetchedAt);
}
