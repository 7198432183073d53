/*
 * Seeds the bridge domain in four steps: the curated prose corpus goes through
 * CuratedPrimerSeed.Seed, then natural-language bridge edges are recorded, then curated Documents
 * and Invokes facts go into the code store, then ToolRegistrySeed adds tool entries and its own
 * Invokes facts to the same code store. The structured writes run only when the prose ingest is
 * not Rejected, so a rejected corpus leaves the bridge, code and tool stores untouched. Seed
 * always returns the prose ingest outcome.
 */
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.Bridge;
using Brabevex.Engine.Substrate.CodeGraph;
using Brabevex.Engine.Substrate.Tools;
using static Brabevex.Engine.Ingest.CuratedPrimerSeed;

namespace Brabevex.Engine.Ingest;

/// <summary>
/// Curated bridge and code facts that link bootstrap / code ingest workflows across layers.
/// Same <see cref="CuratedPrimerSeed"/> mechanism as <see cref="CSharpPrimer"/> — ingested
/// through <see cref="ArticleIngester.IngestText"/> and surfaced by the live grammar path.
/// Code facts mirror the CLI invoke edges registered by <see cref="ToolRegistrySeed"/>.
///
/// Ground truth lives in CLAUDE.md (bootstrap, code ingest, sprint status) and the
/// Brabevex.CLI subcommand classes — every prose line here should name a symbol or command a
/// developer can run or jump to in source.
/// </summary>
public static class BrabevexBridgePrimer
{
    /// <summary>
    /// One source string for every row this primer writes: it is the prose article source, each
    /// bridge edge's SourceUrl and each code fact's SourceFile.
    /// </summary>
    public const string SourceUrl = "https://curated.elvitia/brabevex-bridge-v1";

    /// <summary>
    /// Joined into one string, with each sentence ending in a period and a space so the sentence
    /// splitter sees the boundaries. The commands and symbols named here are the ones the bridge
    /// rows and code facts below record.
    /// </summary>
    public const string Corpus =
        // Bootstrap and CLI path
        "The bootstrap seed command loads curated taxonomy and agent primers into a substrate. " +
        "The brabevex bootstrap seed command seeds bootstrap primers into a Tier 2 brain. " +
        "SeedBootstrapCommand is the CLI handler for bootstrap seeding in the Brabevex host. " +
        "BootstrapPrimers.SeedAll seeds every curated bootstrap primer into a substrate. " +
        "The bootstrap seed workflow is idempotent on each primer canonical source URL. " +
        // Code ingest path
        "The code ingest command walks C sharp files and records structural facts in CodeGraph. " +
        "CodeIngestCommand is the CLI handler for brabevex code ingest. " +
        // Gap and tool self-report path
        "CapabilityGapStore records what the engine structurally cannot do yet. " +
        "Chat assembles the unified reasoning pipeline over a Tier 2 substrate. " +
        "ReasonPipeline routes prompts through direct-fact stages before thinking. " +
        "CodeQueryStage answers what calls and where defined questions from CodeGraph. " +
        "Bridge edges link natural language concepts to code symbols and CLI tools. " +
        "RoslynCodeIngester populates CodeGraph from syntax trees in External. " +
        // Curated primer roster
        "BrabevexBridgePrimer seeds curated bridge rows for bootstrap and ingest workflows. " +
        "A tool id names a CLI invocation such as brabevex bootstrap seed. " +
        "Developers seed bootstrap primers from the CLI with brabevex bootstrap seed. " +
        "The brabevex code ingest command merges Roslyn facts into the code substrate. " +
        "CSharpPrimer explains C sharp concepts through the natural language lane. " +
        "BrabevexArchitecturePrimer explains how engine layers fit together conceptually. " +
        // Code relation docs
        "CodeGraph stores Defines Calls and Implements edges with file line provenance. " +
        "Bootstrap primers include taxonomy agent identity and causal domain graphs." +
        "";

    public static IngestOutcome Seed(
        ArticleIngester.ResearchContext ctx,
        Substrate.Bridge.Store bridge,
        Substrate.CodeGraph.Store code,
        ToolRegistry tools,
        ulong fetchedAt)
    {
        // All four checks run before anything is written, so a null store throws before the corpus
        // is ingested.
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(bridge);
        ArgumentNullException.ThrowIfNull(code);
        ArgumentNullException.ThrowIfNull(tools);

        var outcome = CuratedPrimerSeed.Seed(ctx, Corpus, SourceUrl, "Brabevex bridge", fetchedAt);
        // Stopping here means no structured rows are written for a corpus the ingest refused.
        if (outcome is IngestOutcome.Rejected) return outcome;

        SeedBridgeRows(bridge);
        SeedCodeBridgeFacts(code);
        // ToolRegistrySeed writes to the same code store as SeedCodeBridgeFacts. For bootstrap
        // seed, code ingest, gaps export and tools proposals, both record the same tool-id Invokes
        // handler pair.
        ToolRegistrySeed.Seed(tools, code);
        return outcome;
    }

    /// <summary>
    /// Several phrasings map to one symbol, such as singular and plural forms or word-order
    /// variants, so differently worded concepts resolve to the same code target. The tool id is the
    /// full CLI command string, the same form ToolRegistrySeed uses for its tool ids.
    /// </summary>
    private static void SeedBridgeRows(Substrate.Bridge.Store bridge)
    {
        Record(bridge, "bootstrap seed", "SeedBootstrapCommand", "brabevex bootstrap seed");
        Record(bridge, "bootstrap primers", "BootstrapPrimers.SeedAll", "brabevex bootstrap seed");
        Record(bridge, "seed bootstrap primers", "SeedBootstrapCommand", "brabevex bootstrap seed");
        Record(bridge, "code ingest", "CodeIngestCommand", "brabevex code ingest");
        // CapabilityGapStore has no CLI command here, so its rows carry a null tool id and link a
        // concept to a symbol only.
        Record(bridge, "capability gap", "CapabilityGapStore", null);
        Record(bridge, "capability gaps", "CapabilityGapStore", null);
        Record(bridge, "gaps export", "GapsExportCommand", "brabevex gaps export");
        Record(bridge, "tool proposals", "ToolsProposalsCommand", "brabevex tools proposals");
        Record(bridge, "tools proposals", "ToolsProposalsCommand", "brabevex tools proposals");
    }

    /// <summary>
    /// Every edge is stamped Curated and carries this primer's source string.
    /// </summary>
    private static void Record(Substrate.Bridge.Store bridge, string concept, string symbol, string? toolId) =>
        bridge.Record(new BridgeEdge
        {
            NlConcept = concept,
            CodeSymbol = symbol,
            ToolId = toolId,
            SourceKind = BridgeSourceKind.Curated,
            SourceUrl = SourceUrl,
        });

    /// <summary>
    /// Two relation shapes are used: the short concept phrase Documents the handler class, while
    /// the full command string Invokes it.
    /// </summary>
    private static void SeedCodeBridgeFacts(Substrate.CodeGraph.Store code)
    {
        RecordCode(code, "bootstrap seed", CodeRelation.Documents, "SeedBootstrapCommand");
        RecordCode(code, "brabevex bootstrap seed", CodeRelation.Invokes, "SeedBootstrapCommand");
        RecordCode(code, "code ingest", CodeRelation.Documents, "CodeIngestCommand");
        RecordCode(code, "brabevex code ingest", CodeRelation.Invokes, "CodeIngestCommand");
        RecordCode(code, "brabevex gaps export", CodeRelation.Invokes, "GapsExportCommand");
        RecordCode(code, "brabevex tools proposals", CodeRelation.Invokes, "ToolsProposalsCommand");
    }

    /// <summary>
    /// The line span is fixed at 1 to 1 because SourceFile holds the curated source string, not a
    /// real file with line numbers.
    /// </summary>
    private static void RecordCode(Substrate.CodeGraph.Store code, string subject, CodeRelation relation, string obj) =>
        code.Record(new CodeFact
        {
            Subject = subject,
            Relation = relation,
            Object = obj,
            SourceFile = SourceUrl,
            StartLine = 1,
            EndLine = 1,
            SourceKind = CodeSourceKind.Curated,
        });
}
