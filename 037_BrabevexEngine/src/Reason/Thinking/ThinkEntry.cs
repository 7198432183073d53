using Brabevex.Engine.Compose.Paragraph;
using Brabevex.Engine.Decode;
using Brabevex.Engine.Language;
using Brabevex.Engine.Reason.QaFrames;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.Tools;
using Brabevex.Engine.Tracing;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Reason.Thinking;

/// <summary>
/// T.21.4.e — thin orchestrator. The plan state lives in
/// <see cref="ThinkingPlan"/>, the synthesizer in
/// <see cref="Synthesizer"/>, the stage loop in
/// <see cref="PlanController"/>, the step executors in
/// <see cref="PlanExecutor"/> and the free-standing helpers in
/// <see cref="ThinkingHelpers"/>.
/// This file retains the <see cref="Context"/> record (the per-turn
/// service bag the orchestrator threads around) and the public
/// <see cref="Think"/> forwarder; the heavy loop body is owned by
/// <see cref="PlanController"/>.
/// </summary>
public static class ThinkEntry
{
    /// <summary>Dependency bag the thinking layer threads around.</summary>
    public sealed record Context(
        Vocab.Vocab Vocab,
        CompoundStore Compounds,
        EntityStore Entities,
        ArticleStore Articles,
        Brabevex.Engine.Substrate.GrammarTriples.Store GrammarTriples,
        NgramOracle NgramOracle,
        ILanguage Language,
        IComposeRunner ComposeRunner,
        CausalPassageComposer.IArticleRawSentences RawSentences,
        IAutoResearcher? AutoResearcher = null,
        ISubstrateMaintenance? Maintenance = null,
        CapabilityGapStore? CapabilityGaps = null,
        Brabevex.Engine.Substrate.Bridge.Store? Bridge = null,
        ToolSpecStore? ToolSpecs = null,
        Brabevex.Engine.Substrate.CodeGraph.Store? Code = null,
        /// <summary>Caller audience. Controls whether meta-diagnostic
        /// gap-fill stages (e.g. CHECK_YOURSELF) run. Defaults to
        /// <see cref="ReasonAudience.User"/> so any caller that
        /// hasn't been routed through the eval-vs-user filter gets
        /// the safer (quiet) mode.</summary>
        ReasonAudience Audience = ReasonAudience.User,
        /// <summary>T.21 multi-stage arithmetic — when arithmetic
        /// verbs encounter a term whose numeric value is unknown,
        /// the chain HALTS and consults this filler. The harness's
        /// trainer returns an LLM-suggested value (cached on first
        /// call); tests / headless callers leave null and the chain
        /// composes a typed unknown-deflection.</summary>
        Brabevex.Engine.Reason.Quantities.IComputeGapFiller? ComputeGap = null,
        /// <summary>Typed quantity substrate. When set, the
        /// <c>compare_quantity</c> plan step consults it to answer
        /// numeric comparisons; otherwise the step falls through
        /// to other verb executors (compare_attribute, unknown).</summary>
        Brabevex.Engine.Substrate.QuantityStore? QuantityFacts = null,
        /// <summary>Dialog/memory open-question queue, shared by the
        /// interactive prompt-loop and the ADR-040 background auto-harvester.
        /// Threaded to the correction and A-frame open-need executors.</summary>
        OpenQuestionQueue? OpenQuestions = null,
        /// <summary>B.20 (2026-05-16) — typed A-F-frame substrate consulted
        /// at planner time: post-read open-need placeholders, content-bearing
        /// plan steps, and final-answer assembly. When null the loop falls
        /// back to the legacy assembler-driven path; production wiring passes
        /// a non-null <see cref="QaFrameSubstrate"/>.</summary>
        QaFrameSubstrate? QaFrames = null)
    {
        /// <summary>
        /// Meta stages run only for the Internal audience. Every other audience, including the User
        /// default, keeps them off.
        /// </summary>
        internal bool AllowsMetaStages => Audience == ReasonAudience.Internal;
        /// <summary>
        /// The decomposer receives only this subset of services. A service added to the record does
        /// not reach it unless it is passed here too.
        /// </summary>
        internal PlanDecomposer.Context AsDecomposerContext() =>
            new(Vocab, Compounds, Articles, NgramOracle, Bridge);
        /// <summary>Typed leaf gate (B.11 follow-up): settle a pending
        /// quantity-deficit question from the user's next turn BEFORE any
        /// prompt classification. When the prior turn left a pending plan
        /// (declined an assumption) and this line answers it, returns the
        /// completed deterministic reply; otherwise null.</summary>
        public string? CompletePendingQuantity(Session session, string prompt, Brabevex.Engine.Tracing.Tracer tracer)
            => PlanExecutor.TryCompletePending(AsExecutorContext(), session, prompt, tracer);
        /// <summary>
        /// This list is positional up to Bridge. Code appears before Bridge here, unlike the
        /// record's order, so inserting a field means checking the executor context's parameter
        /// order. Entities, Language and the other services are forwarded, but OpenQuestions and
        /// QaFrames are not passed on this path.
        /// </summary>
        internal PlanExecutor.Context AsExecutorContext() =>
            new(Vocab, Compounds, Entities, Articles, GrammarTriples, NgramOracle,
                Language, ComposeRunner, RawSentences, AutoResearcher, Maintenance,
                CapabilityGaps, ToolSpecs, Code, Bridge,
                ComputeGap, QuantityFacts, Audience: Audience);
    }

    /// <summary>Public entry point. Thin shim around
    /// <see cref="PlanController.Run"/> so existing callers continue to
    /// resolve to <c>ThinkEntry.Think</c>.</summary>
    public static string Think(
        Context ctx,
        Session session,
        string prompt,
        ComposerKnobs knobs,
        int perSubqLimit,
        Tracer tracer) => PlanController.Run(ctx, session, prompt, knobs, perSubqLimit, tracer);
}
