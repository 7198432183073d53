namespace Brabevex.Engine.External.Research;

public static partial class Chat
{
    /// <summary>
    /// Builds the <see cref="Brabevex.Engine.Reason.Pipeline.ReasonPipeline.Context"/> over the
    /// grains of one <see cref="Brabevex.Engine.Substrate.ITier2Store"/>: its stores, an
    /// auto-researcher over <paramref name="fetcher"/>, raw sentences and blocks read back from
    /// the URL cache, and the QA-Frames mount <see cref="ResolveQaFrames"/> chooses.
    /// </summary>
    internal static Brabevex.Engine.Reason.Pipeline.ReasonPipeline.Context BuildContext(
        Brabevex.Engine.Substrate.ITier2Store tier2,
        Brabevex.Engine.Language.ILanguage language,
        Brabevex.Engine.Research.IResearchFetcher? fetcher = null,
        Brabevex.Engine.Research.IMarkdownCleaner? cleaner = null,
        Brabevex.Engine.Substrate.CapabilityGapStore? capabilityGaps = null,
        Brabevex.Engine.Reason.Tools.IToolRunner? toolRunner = null,
        string? stateDirectory = null,
        Brabevex.Engine.Reason.ReasonAudience audience = Brabevex.Engine.Reason.ReasonAudience.User,
        Brabevex.Engine.Substrate.ITier1Reader? tier1 = null,
        Brabevex.Engine.Reason.Quantities.IComputeGapFiller? computeGap = null,
        bool ephemeralResearch = false,
        Brabevex.Engine.Reason.QaFrames.QaFrameSubstrate? qaFrames = null,
        bool enableQaFrames = false,
        System.Collections.Generic.IReadOnlyDictionary<string, Brabevex.Engine.Reason.Tools.IMcpClient>? mcpClients = null,
        Brabevex.Engine.Reason.Tools.IAccountAuth? accountAuth = null)
    {
        System.ArgumentNullException.ThrowIfNull(tier2);
        System.ArgumentNullException.ThrowIfNull(language);

        // Each store is read from tier2 once, and the same references go to the researcher, the
        // compose runner and the pipeline.
        var vocab = tier2.Vocab;
        var compounds = tier2.Compounds;
        var entities = tier2.Entities;
        var articles = tier2.Articles;
        var grammar = tier2.Grammar;
        var oracle = tier2.Ngrams;

        // One qualification map is shared by the researcher (which records yields) and the
        // pipeline (which ranks sources by them).
        var qualification = new Brabevex.Engine.Substrate.SourceQualificationStore();
        var researcher = BuildResearcher(
            vocab, compounds, entities, articles, grammar, oracle,
            tier2.SeenSources, tier2.FactStrengths, tier2.Quantities, language,
            fetcher, cleaner,
            ephemeralResearch: ephemeralResearch,
            onConstituentGrammar: tier2.MergeConstituentGrammar,
            qualification: qualification);
        // One maintenance instance serves both the compose runner and the pipeline.
        var maintenance = new Brabevex.Engine.Reason.Thinking.DefaultSubstrateMaintenance(
            entities, articles, oracle, vocab);
        // Null when no Tier-1 reader is given; both contexts then get no windowed source.
        var windowed = tier1?.Windowed;

        // The runner gets the same researcher, maintenance and fact strengths as the pipeline, so
        // composing and reasoning research through one researcher.
        var runner = new Brabevex.Engine.Reason.Thinking.DefaultComposeRunner(
            new Brabevex.Engine.Compose.Paragraph.ComposeSubstrate.Context(
                grammar, vocab, compounds, entities, articles, oracle, language,
                AutoResearcher: researcher,
                Maintenance: maintenance,
                FactStrengths: tier2.FactStrengths,
                Windowed: windowed));

        // Each built context gets its own empty open-question queue and new URL-cache readers;
        // these are not shared between calls.
        return new Brabevex.Engine.Reason.Pipeline.ReasonPipeline.Context(
            vocab,
            compounds,
            entities,
            articles,
            grammar,
            oracle,
            language,
            runner,
            new UrlCacheRawSentences(language),
            AutoResearcher: researcher,
            Maintenance: maintenance,
            CapabilityGaps: capabilityGaps,
            Bridge: tier2.Bridge,
            ToolSpecs: tier2.ToolSpecs,
            Code: tier2.Code,
            ComputeGap: computeGap,
            QuantityFacts: tier2.Quantities,
            FactStrengths: tier2.FactStrengths,
            SeenSources: tier2.SeenSources,
            OpenQuestions: new Brabevex.Engine.Reason.OpenQuestionQueue(),
            Audience: audience,
            Tools: tier2.Tools,
            ToolRunner: toolRunner,
            StateDirectory: stateDirectory,
            McpClients: mcpClients,
            AccountAuth: accountAuth,
            ConstituentGrammar: tier2.ConstituentGrammar,
            QaFrames: ResolveQaFrames(language, qaFrames, enableQaFrames),
            Windowed: windowed,
            SourceQualification: qualification,
            RawBlocks: new UrlCacheRawBlocks());
    }
}
