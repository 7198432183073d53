/*
 * Builds the host chat responder and an Internal-audience reasoning context, and adapts article
 * ingestion to the research ingester contract. The responder builds its context once, then handles
 * each turn in order: the `/insights` shortcut, prompt directives, a compute-capability answer
 * that can end the turn early, `ChatLayer.ProcessTurn`, and a decline or brief-narrowing step. The
 * final text is written back onto the session's last turn. Research wiring pairs
 * `DefaultResearchIngester` with an auto-research adapter and wraps it in a query and fetch budget
 * read from environment variables. `DefaultResearchIngester` turns each ingest outcome into a
 * one-line summary string.
 */
using System.Linq;
using Brabevex.Engine.Grammar;
using Brabevex.Engine.Grammar.Generation;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.GrammarTriples;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.External.Research;

/// <summary>
/// Builds the host chat <c>Respond</c> delegate and the internal-audience
/// reasoning context over the same stores.
/// </summary>
public static partial class Chat
{
    /// <summary>
    /// The returned delegate does all its work synchronously and hands back already-completed
    /// tasks. The context, the base knobs, the tracer and the fallback are fixed when the delegate
    /// is built, while session flags and some environment variables are read again on every turn.
    /// </summary>
    public static System.Func<Brabevex.Engine.Reason.Session, string, System.Threading.CancellationToken,
        System.Threading.Tasks.Task<string>> BuildRespond(
        Brabevex.Engine.Substrate.ITier2Store tier2,
        Brabevex.Engine.Language.ILanguage language,
        Brabevex.Engine.Research.IResearchFetcher? fetcher = null,
        Brabevex.Engine.Research.IMarkdownCleaner? cleaner = null,
        Brabevex.Engine.Tracing.Tracer? tracer = null,
        Brabevex.Engine.Reason.Tools.IToolRunner? toolRunner = null,
        string? stateDirectory = null,
        Brabevex.Engine.Reason.Quantities.IComputeGapFiller? computeGap = null,
        Brabevex.Engine.Reason.IComputeCapabilityProvider? computeCapabilities = null,
        Brabevex.Engine.Substrate.ITier1Reader? tier1 = null,
        bool ephemeralResearch = false,
        Brabevex.Engine.Reason.QaFrames.QaFrameSubstrate? qaFrames = null,
        bool enableQaFrames = false)
    {
        System.ArgumentNullException.ThrowIfNull(tier2);
        System.ArgumentNullException.ThrowIfNull(language);

        // One User-audience context is shared by every turn this delegate serves, so stores and
        // research state carry over from turn to turn.
        var ctx = BuildContext(
            tier2, language, fetcher: fetcher, cleaner: cleaner,
            toolRunner: toolRunner, stateDirectory: stateDirectory, audience: Brabevex.Engine.Reason.ReasonAudience.User,
            tier1: tier1, computeGap: computeGap, ephemeralResearch: ephemeralResearch,
            qaFrames: qaFrames, enableQaFrames: enableQaFrames);

        // Opt-in: any non-empty BRABEVEX_TRIPLE_GUIDED turns on triple-anchored generation.
        var knobs = new Brabevex.Engine.Decode.ComposerKnobs();
        // This variable is read once, when the delegate is built, so changing it later has no
        // effect on an existing delegate; a set but empty value leaves `TripleAnchor` off.
        var tripleGuided = System.Environment.GetEnvironmentVariable("BRABEVEX_TRIPLE_GUIDED");
        if (tripleGuided is not null && tripleGuided.Length > 0)
            knobs = knobs with { TripleAnchor = true };
        // Substituting `Tracer.Null()` means `ProcessTurn` always receives a tracer, even when the
        // caller passes none.
        var trace = tracer ?? Brabevex.Engine.Tracing.Tracer.Null();
        // The fallback depends only on whether a fetcher was supplied, so the delegate's decline
        // wording stays fixed for its whole lifetime.
        var fallback = Brabevex.Engine.Reason.AnswerFallbacks.FallbackFor(fetcher is not null);
        return (session, prompt, _) =>
        {
            // The match trims the prompt and ignores case, so `"  /INSIGHTS "` also re-enables
            // insights. The delegate returns before directives, compute or the pipeline run.
            if (string.Equals(prompt.Trim(), "/insights", System.StringComparison.OrdinalIgnoreCase))
            {
                session.ShowInsights = true;
                return System.Threading.Tasks.Task.FromResult(language.InsightsReenabledMessage);
            }
            // `Apply` can rewrite the prompt and change the session. The compute step, the
            // pipeline and brief narrowing all see the rewritten prompt.
            prompt = Brabevex.Engine.Reason.PromptDirectives.Apply(session, prompt);
            string? computed = null;
            // A compute answer is tried before the pipeline. A null provider, a null result or an
            // empty string all fall through to normal reasoning.
            try { computed = computeCapabilities?.TryAnswer(prompt); }
            catch (System.Exception) { computed = null; }  // never let a compute bug break chat — fall through
            if (computed is { Length: > 0 })
                return System.Threading.Tasks.Task.FromResult(computed);
            // These settings are re-read on every turn, so toggling them affects the next prompt.
            // The category gate stays on unless `BRABEVEX_CATEGORY_GATE_OFF` exists with any
            // value, including empty. Low-quality insights turn on whenever
            // `BRABEVEX_INSIGHT_LOWQ_ON` exists, even if it is empty, unlike the non-empty rule
            // for `BRABEVEX_TRIPLE_GUIDED`.
            var turnKnobs = knobs with
            {
                Insights = session.ShowInsights,
                CategoryQualityGate = System.Environment.GetEnvironmentVariable("BRABEVEX_CATEGORY_GATE_OFF") is null,
                LowQualityInsights = System.Environment.GetEnvironmentVariable("BRABEVEX_INSIGHT_LOWQ_ON") is not null,
            };
            var response = Brabevex.Engine.Reason.Chat.ChatLayer.ProcessTurn(ctx, session, prompt, turnKnobs, trace);
            string final;
            // A null or whitespace-only response becomes a decline. `BriefMode` is cleared here as
            // well, so a pending brief request does not carry over to a later turn.
            if (string.IsNullOrWhiteSpace(response))
            {
                session.BriefMode = false;
                final = Brabevex.Engine.Reason.AnswerFallbacks.DeclineFor(language, session, fallback);
            }
            else if (session.BriefMode)
            {
                // Brief mode lasts for one answered turn: it is cleared before the response is
                // narrowed to the prompt.
                session.BriefMode = false;
                final = Brabevex.Engine.Reason.BriefExtractor.Narrow(response, prompt, language);
            }
            else
            {
                final = response;
            }
            // Ledger must record what the user saw, not the pre-mine draft.
            if (session.Turns.Count > 0) session.Turns[^1].Response = final;
            return System.Threading.Tasks.Task.FromResult(final);
        };
    }

    /// <summary>
    /// Explicit QA-Frames mount for host chat (Brabevex_CONSCIOUSNESS_STACK_001 §7.8).
    /// Library contexts never auto-mine QA Frames; opt in via this wiring.
    /// </summary>
    internal static Brabevex.Engine.Reason.QaFrames.QaFrameSubstrate? ResolveQaFrames(
        Brabevex.Engine.Language.ILanguage language,
        Brabevex.Engine.Reason.QaFrames.QaFrameSubstrate? qaFrames,
        bool enableQaFrames = false)
    {
        System.ArgumentNullException.ThrowIfNull(language);
        // An explicitly supplied substrate always wins. Without one, either the flag or a
        // non-empty `BRABEVEX_QA_FRAMES` creates the product mount; otherwise QA Frames stay
        // unmounted and the method returns null.
        if (qaFrames is not null)
            return qaFrames;
        if (enableQaFrames || QaFramesEnvEnabled())
            return Brabevex.Engine.External.QaFrames.QaFrameHostBuilder.CreateProductMount(language);
        return null;
    }

    /// <summary>
    /// As with BRABEVEX_TRIPLE_GUIDED, only a non-empty value enables this.
    /// </summary>
    internal static bool QaFramesEnvEnabled()
    {
        var v = System.Environment.GetEnvironmentVariable("BRABEVEX_QA_FRAMES");
        return v is not null && v.Length > 0;
    }

    /// <summary>
    /// AUTHORITY 1366: build the INTERNAL-audience twin of the SAME
    /// <see cref="Brabevex.Engine.Reason.Pipeline.ReasonPipeline.Context"/> the chat
    /// delegate uses, over the SAME grains, with
    /// <see cref="Brabevex.Engine.Reason.ReasonAudience.Internal"/>. Do NOT fork the
    /// entity store or auto-research for introspection.
    /// </summary>
    public static Brabevex.Engine.Reason.Pipeline.ReasonPipeline.Context BuildInternalContext(
        Brabevex.Engine.Substrate.ITier2Store tier2,
        Brabevex.Engine.Language.ILanguage language,
        Brabevex.Engine.Research.IResearchFetcher? fetcher = null,
        Brabevex.Engine.Research.IMarkdownCleaner? cleaner = null,
        Brabevex.Engine.Substrate.CapabilityGapStore? capabilityGaps = null,
        Brabevex.Engine.Reason.Tools.IToolRunner? toolRunner = null,
        string? stateDirectory = null,
        Brabevex.Engine.Substrate.ITier1Reader? tier1 = null,
        System.Collections.Generic.IReadOnlyDictionary<string, Brabevex.Engine.Reason.Tools.IMcpClient>? mcpClients = null,
        Brabevex.Engine.Reason.Tools.IAccountAuth? accountAuth = null)
        => BuildContext(
            tier2, language,
            fetcher: fetcher,
            cleaner: cleaner,
            capabilityGaps: capabilityGaps,
            toolRunner: toolRunner,
            stateDirectory: stateDirectory,
            audience: Brabevex.Engine.Reason.ReasonAudience.Internal,
            tier1: tier1,
            mcpClients: mcpClients,
            accountAuth: accountAuth);

    /// <summary>
    /// Run one introspection turn through the SAME <see cref="Brabevex.Engine.Reason.Pipeline.ReasonPipeline"/>
    /// as chat.
    /// </summary>
    public static string ReasonInternal(
        Brabevex.Engine.Reason.Pipeline.ReasonPipeline.Context internalCtx,
        Brabevex.Engine.Reason.InternalMetaSession meta,
        string prompt,
        Brabevex.Engine.Decode.ComposerKnobs knobs,
        Brabevex.Engine.Tracing.Tracer tracer)
        => InternalMetaReasoner.Reason(internalCtx, meta, prompt, knobs, tracer);

    /// <summary>Build the default auto-researcher from the live stores + a fetcher.</summary>
    private static Brabevex.Engine.Reason.Thinking.IAutoResearcher BuildResearcher(
        Brabevex.Engine.Vocab.Vocab vocab,
        Brabevex.Engine.Substrate.CompoundStore compounds,
        Brabevex.Engine.Substrate.EntityStore entities,
        Brabevex.Engine.Substrate.ArticleStore articles,
        Brabevex.Engine.Substrate.GrammarTriples.Store grammar,
        Brabevex.Engine.Substrate.NgramOracle oracle,
        Brabevex.Engine.Substrate.SeenSources seen,
        Brabevex.Engine.Substrate.FactStrengthStore strengths,
        Brabevex.Engine.Substrate.QuantityStore quantities,
        Brabevex.Engine.Language.ILanguage language,
        Brabevex.Engine.Research.IResearchFetcher? fetcher,
        Brabevex.Engine.Research.IMarkdownCleaner? cleaner,
        // Ephemeral research keeps its search ledger in memory.
        bool ephemeralResearch = false,
        System.Action<Brabevex.Engine.Grammar.Induction.InducedConstituentGrammar>? onConstituentGrammar = null,
        Brabevex.Engine.Substrate.SourceQualificationStore? qualification = null)
    {
        // Each researcher gets its own fresh TripleAttrStore and MindChangeLog.
        var ctx = new Brabevex.Engine.Ingest.ArticleIngester.ResearchContext(
            vocab, compounds, entities, articles,
            grammar,
            new Brabevex.Engine.Substrate.TripleAttrStore(),
            oracle, language, seen, strengths, quantities,
            new Brabevex.Engine.Substrate.MindChangeLog(),
            Windowed: null, CacheRoot: null,
            OnConstituentGrammar: onConstituentGrammar);
        // The ingester uses the same extraction backend that `ResearchBackend` returns.
        var ingester = new DefaultResearchIngester(ctx, ResearchBackend());
        // In ephemeral mode the adapter gets an in-memory ledger, so search attempts are forgotten
        // when the process ends; otherwise it receives null.
        var provider = new AutoResearchAdapter(fetcher, cleaner, ingester,
            ephemeralResearch ? SearchLedger.InMemory() : null, qualification, language);
        // The budget caps queries and fetches using `BRABEVEX_RESEARCH_MAX_QUERIES` and
        // `BRABEVEX_RESEARCH_MAX_FETCHES`. An unset cap arrives as null.
        return new Brabevex.Engine.Reason.BudgetedAutoResearcher(provider, ResearchBudgetFromEnv());
    }

    /// <summary>BLD-GOD-BF-026: unchanged caps = byte-identical baseline.</summary>
    internal static Brabevex.Engine.Reason.ResearchBudget ResearchBudgetFromEnv() =>
        Brabevex.Engine.Reason.ResearchBudget.Of(
            EnvCap("BRABEVEX_RESEARCH_MAX_QUERIES"),
            EnvCap("BRABEVEX_RESEARCH_MAX_FETCHES"));

    /// <summary>
    /// This value matches the default backend of the `DefaultResearchIngester` constructor.
    /// </summary>
    private static Brabevex.Engine.Ingest.ExtractionBackend ResearchBackend() =>
        Brabevex.Engine.Ingest.ExtractionBackend.Dependency;

    /// <summary>
    /// Turns an environment variable into an optional non-negative cap. For example, unset or blank
    /// gives null, `"5"` gives 5 and `"0"` gives 0, while `"-1"` and `"abc"` both give null rather
    /// than throwing.
    /// </summary>
    internal static int? EnvCap(string name)
    {
        var v = System.Environment.GetEnvironmentVariable(name);
        if (string.IsNullOrWhiteSpace(v)) return null;
        return int.TryParse(v, out var n) && n >= 0 ? n : null;
    }
}

/// <summary>
/// <see cref="Brabevex.Engine.Research.IResearchIngester"/> delegating to
/// <see cref="Brabevex.Engine.Ingest.ArticleIngester.IngestPreparedResearchMarkdown"/>.
/// </summary>
public sealed class DefaultResearchIngester : Brabevex.Engine.Research.IResearchIngester
{
    /// <summary>
    /// The context holds the stores that every ingest call writes into.
    /// </summary>
    private readonly Brabevex.Engine.Ingest.ArticleIngester.ResearchContext _ctx;
    private readonly Brabevex.Engine.Ingest.ExtractionBackend _backend;

    public DefaultResearchIngester(
        Brabevex.Engine.Ingest.ArticleIngester.ResearchContext ctx,
        Brabevex.Engine.Ingest.ExtractionBackend backend =
            Brabevex.Engine.Ingest.ExtractionBackend.Dependency)
    {
        System.ArgumentNullException.ThrowIfNull(ctx);
        _ctx = ctx;
        _backend = backend;
    }

    /// <summary>
    /// This count is read live from the context's grammar-triple store on each access, so it
    /// reflects the store's state at that moment.
    /// </summary>
    public int GrammarTripleCount => _ctx.GrammarTriples.Records.Count;

    public string IngestPreparedResearchMarkdown(
        string cleanedMarkdown,
        string hitUrl,
        string hitSubject,
        Brabevex.Engine.Substrate.Source source)
    {
        // All four inputs are checked up front, so a null argument throws before any ingestion
        // starts.
        System.ArgumentNullException.ThrowIfNull(cleanedMarkdown);
        System.ArgumentNullException.ThrowIfNull(hitUrl);
        System.ArgumentNullException.ThrowIfNull(hitSubject);
        System.ArgumentNullException.ThrowIfNull(source);

        var outcome = Brabevex.Engine.Ingest.ArticleIngester.IngestPreparedResearchMarkdown(
            _ctx, cleanedMarkdown, hitUrl, hitSubject, source, _backend);

        // Each outcome becomes a one-line summary built with invariant culture. For example, an
        // ingest with id 7, 12 sentences, quality 0.8 and extraction counts gives `Ingested { id:
        // 7, sentences: 12, quality: 0.8, extract: kept=10 oov=1 defects=1 triples=14 zerotriple=2
        // yield=1.40 [Kind=1] }`. The extract part is left out when there is no extraction, and
        // the bracket is left out when no defect kinds are present. A rejection reports only the
        // type name of its reason.
        return outcome switch
        {
            Brabevex.Engine.Ingest.IngestOutcome.Ingested ok =>
                $"Ingested {{ id: {ok.Id}, sentences: {ok.SentenceCount}, " +
                $"quality: {ok.Quality.ToString(System.Globalization.CultureInfo.InvariantCulture)}" +
                (ok.Extraction is { } x
                    ? $", extract: kept={x.Kept} oov={x.OovSkipped} " +
                      $"defects={x.DefectSentences} triples={x.Triples} " +
                      $"zerotriple={x.ZeroTripleSentences} " +
                      $"yield={x.Yield.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}" +
                      (x.DefectsByKind.Count > 0
                          ? " [" + string.Join(",", x.DefectsByKind.Select(
                              kv => $"{kv.Key}={kv.Value}")) + "]"
                          : string.Empty)
                    : string.Empty) + " }",
            Brabevex.Engine.Ingest.IngestOutcome.Rejected r => $"Rejected({r.Reason.GetType().Name})",
            Brabevex.Engine.Ingest.IngestOutcome.Error e => $"Error({e.Detail})",
            _ => outcome.ToString() ?? "Unknown"
        };
    }
}
