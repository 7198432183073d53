using System.Diagnostics;
using Brabevex.Engine.Compose.Forms;
using Brabevex.Engine.Compose.Paragraph;
using Brabevex.Engine.Decode;
using Brabevex.Engine.Grammar.Induction;
using Brabevex.Engine.Grammar.Generation;
using Brabevex.Engine.Ingest;
using Brabevex.Engine.Language;
using Brabevex.Engine.Reason;
using Brabevex.Engine.Reason.Brainstorm;
using Brabevex.Engine.Reason.Pipeline;
using Brabevex.Engine.Reason.QaFrames;
using Brabevex.Engine.Reason.Thinking;
using Brabevex.Engine.Reason.Tools;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.Bridge;
using Brabevex.Engine.Substrate.CodeGraph;
using Brabevex.Engine.Substrate.GrammarTriples;
using Brabevex.Engine.Substrate.Tools;
using Brabevex.Engine.Tracing;

namespace Brabevex.Engine.Primers;

/// <summary>
/// Drives a <see cref="PrimerDefinition"/> against a Tier-2 writer.
/// Each step's outcome is tagged with the step's hash so
/// re-runs can CachedHit cheaply. See
/// proposal/0035-automatic-knowledge-integration.md.
///
/// The engine takes its fetch and classify dependencies as
/// injected services rather than concrete type references.
/// </summary>
public sealed class PrimerEngine
{
    private readonly IPrimerFetcher _fetcher;
    private readonly ISourceClassifier _classifier;
    private readonly ILanguage _language;
    private readonly TextIngester _ingester;

    public PrimerEngine(IPrimerFetcher fetcher, ISourceClassifier classifier, ILanguage language)
    {
        ArgumentNullException.ThrowIfNull(fetcher);
        ArgumentNullException.ThrowIfNull(classifier);
        ArgumentNullException.ThrowIfNull(language);
        _fetcher = fetcher;
        _classifier = classifier;
        _language = language;
        _ingester = new TextIngester(language);
    }

    /// <summary>
    /// Runs every non-cached step against the supplied Tier-2 store.
    /// Returns one outcome per step plus an aggregate pass/fail.
    /// Steps whose hash is in <paramref name="alreadyExecutedStepHashes"/>
    /// are not re-run and are reported as CachedHit.
    /// </summary>
    public async Task<PrimerResult> ExecuteAsync(
        PrimerDefinition primer,
        ITier2Store tier2,
        ITier1Reader tier1,
        IReadOnlySet<ulong> alreadyExecutedStepHashes,
        IProgress<(int Read, int Total, string Current)>? progress = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(primer);
        ArgumentNullException.ThrowIfNull(tier2);
        ArgumentNullException.ThrowIfNull(tier1);
        ArgumentNullException.ThrowIfNull(alreadyExecutedStepHashes);

        var sw = Stopwatch.StartNew();
        var outcomes = new List<PrimerStepOutcome>(primer.Steps.Count);

        // Article ids start one past the current count and advance only for steps that actually
        // run, so cached steps consume no id. Example: 3 existing articles and steps [cached, run,
        // run] give ids 4 and 5.
        var nextArticleId = (uint)(tier2.Articles.Count + 1);

        for (int i = 0; i < primer.Steps.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var step = primer.Steps[i];
            progress?.Report((i, primer.Steps.Count, Describe(step)));

            // A cached step is reported as SkippedIdempotent but does not count as Passed, so a cached
            // TestQuery lowers the pass ratio.
            if (alreadyExecutedStepHashes.Contains(step.StepHash))
            {
                outcomes.Add(new PrimerStepOutcome(
                    step, PrimerStepStatus.SkippedIdempotent, Detail: null));
                continue;
            }

            try
            {
                // The id is consumed even when the step fails or is not an ingest step, so ids can
                // skip numbers.
                var status = await RunStepAsync(step, tier2, nextArticleId++, ct).ConfigureAwait(false);
                outcomes.Add(new PrimerStepOutcome(step, status, Detail: null));
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                outcomes.Add(new PrimerStepOutcome(
                    step, PrimerStepStatus.Errored, ex.Message));
            }
        }

        // Verification is evaluated from this run's outcomes only; errored and failed tests both
        // count against the ratio.
        var verify = primer.Verify ?? new PrimerVerify();
        var ratio = ComputeTestPassRatio(outcomes);
        var passed = ratio >= verify.MinTestsPassedRatio;

        sw.Stop();
        return new PrimerResult
        {
            PrimerId = primer.Id,
            StepOutcomes = outcomes,
            VerifyPassed = passed,
            Elapsed = sw.Elapsed,
        };
    }

    private async Task<PrimerStepStatus> RunStepAsync(
        PrimerStep step, ITier2Store tier2, uint articleId, CancellationToken ct)
    {
        switch (step.Action)
        {
            case PrimerStepAction.FetchAndIngest:
            {
                // A missing URL or an empty fetch is reported as Errored without throwing, so no
                // error message is attached.
                if (string.IsNullOrWhiteSpace(step.Url))
                    return PrimerStepStatus.Errored;
                var text = await _fetcher.FetchTextAsync(step.Url!, ct).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(text))
                    return PrimerStepStatus.Errored;
                var tag = _classifier.Classify(step.Url!);
                _ingester.IngestText(tier2, step.Url!, text, tag);
                return PrimerStepStatus.Passed;
            }
            case PrimerStepAction.MineCompounds:
            {
                // Surfaced here as a no-op marker pass.
                return PrimerStepStatus.Passed;
            }
            case PrimerStepAction.TestQuery:
            {
                if (string.IsNullOrWhiteSpace(step.Prompt))
                    return PrimerStepStatus.Errored;
                // Spin a fresh session so each test is hermetic.
                var session = new Session();
                var output = Respond(tier2, session, step.Prompt!);
                // With no expected text, any output passes; matching ignores case.
                if (!string.IsNullOrEmpty(step.ExpectContains) &&
                    !output.Contains(step.ExpectContains!, StringComparison.OrdinalIgnoreCase))
                {
                    return PrimerStepStatus.Failed;
                }
                return PrimerStepStatus.Passed;
            }
            default:
                // Unknown actions are Errored rather than skipped, so they show up in the
                // outcomes.
                return PrimerStepStatus.Errored;
        }
    }

    /// <summary>
    /// Answers a primer test query through the reasoning pipeline with a
    /// fully wired compose runner over the Tier-2 substrate, but without
    /// raw source blocks, tools or conversation history. Primer test
    /// queries are intentionally simple — they exercise the primer's
    /// integration, not the host's full reasoning surface.
    /// </summary>
    private string Respond(ITier2Store tier2, Session session, string prompt)
    {
        var store = tier2.Grammar;
        var vocab = tier2.Vocab;
        var compounds = tier2.Compounds;
        var entities = tier2.Entities;
        var articles = tier2.Articles;
        var oracle = new NgramOracle();

        // Fallback to the base constituent grammar when Tier-2 hasn't
        // published an induced one.
        InducedConstituentGrammar? ResolveGrammar() =>
            tier2.ConstituentGrammar ?? BasePrimerGrammar.Value;

        string? SubjectComposerFn(string subject)
        {
            InducedConstituentGrammar? g = ResolveGrammar();
            // With no grammar at all the subject composer returns null instead of composing.
            if (g is null) return null;
            return SubstrateSubjectComposer.Compose(
                store, g, subject, _language,
                null, "which", vocab, compounds,
                null, articles, oracle, null);
        }

        var composeSubstrate = new ComposeSubstrate.Context(
            store, vocab, compounds, entities, articles, oracle, _language);
        var runner = new DefaultComposeRunner(
            composeSubstrate, SubjectComposerFn);

        return ReasonPipeline.ReasonAbout(
            new ReasonPipeline.Context(
                vocab,
                compounds,
                entities,
                articles,
                store,
                oracle,
                _language,
                runner,
                EmptyRawSentences.Instance,
                null, null, null, null, null, null, null, null, null, null,
                null,
                ReasonAudience.User,
                null, null, null, null, null, null,
                ResolveGrammar(),
                null, null, null, null, null, null, null, null, null, null),
            session,
            prompt,
            new ComposerKnobs(),
            Tracer.Null());
    }

    /// <summary>
    /// Empty <see cref="CausalPassageComposer.IArticleRawSentences"/> resolver used by the
    /// Primer test path. Primer queries exercise the substrate-retrieval
    /// path, not the raw-source-block path.
    /// </summary>
    private sealed class EmptyRawSentences : CausalPassageComposer.IArticleRawSentences
    {
        public static readonly EmptyRawSentences Instance = new();
        public IReadOnlyList<string>? GetRawSentences(Article a) => null;
    }

    /// <summary>
    /// Used only for progress text; unknown actions fall back to the enum name.
    /// </summary>
    private static string Describe(PrimerStep step) => step.Action switch
    {
        PrimerStepAction.FetchAndIngest => $"Fetch {step.Url}",
        PrimerStepAction.MineCompounds => "Mine compounds",
        PrimerStepAction.TestQuery => $"Test \"{step.Prompt}\"",
        _ => step.Action.ToString(),
    };

    /// <summary>
    /// Same rule as PrimerResult.TestQueryPassRatio; change both together. Example: 3 tests with 2
    /// passed gives 0.667, below the default 0.9.
    /// </summary>
    private static double ComputeTestPassRatio(IReadOnlyList<PrimerStepOutcome> outcomes)
    {
        int total = 0;
        int passed = 0;
        foreach (var o in outcomes)
        {
            if (o.Step.Action != PrimerStepAction.TestQuery) continue;
            total++;
            if (o.Status == PrimerStepStatus.Passed) passed++;
        }
        // No test queries means nothing can fail, so the ratio is 1.0.
        return total == 0 ? 1.0 : (double)passed / total;
    }
}

/// <summary>Aggregated result for the whole primer run.</summary>
public sealed record PrimerResult
{
    public required string PrimerId { get; init; }
    public required IReadOnlyList<PrimerStepOutcome> StepOutcomes { get; init; }
    public required bool VerifyPassed { get; init; }
    public required TimeSpan Elapsed { get; init; }

    /// <summary>
    /// Ratio of TestQuery-action steps that passed. 1.0 when there
    /// are no test queries (nothing to fail).
    /// </summary>
    public double TestQueryPassRatio
    {
        get
        {
            int total = 0;
            int passed = 0;
            foreach (var o in StepOutcomes)
            {
                if (o.Step.Action != PrimerStepAction.TestQuery) continue;
                total++;
                if (o.Status == PrimerStepStatus.Passed) passed++;
            }
            return total == 0 ? 1.0 : (double)passed / total;
        }
    }
}
