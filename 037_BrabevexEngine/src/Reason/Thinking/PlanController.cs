/*
 * Answers one prompt by trying early exits in order: a bridge procedure answer, a stop for missing
 * premises, and an empty-step stop after execution, before falling through to synthesis. The
 * situation model from PremiseGate is attached to whichever plan is built, which is a word-math
 * constraint plan when one applies and otherwise the decomposer's plan. Execution uses a fresh
 * seven-slot working-memory scratch and yields observations. Those observations feed the
 * empty-step check, the optional QA-frame assembly and the synthesizer. An optional PlanCapture
 * receives the plan, scratch and stop flags as they are produced. Each return records a Stop trace
 * naming its reason first.
 */
using Brabevex.Engine.Compose;
using Brabevex.Engine.Decode;
using Brabevex.Engine.Language;
using Brabevex.Engine.Reason.Bridge;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.Bridge;
using Brabevex.Engine.Tracing;
using Brabevex.Engine.Vocab;
using Brabevex.Engine.Reason.Understanding;
using Brabevex.Engine.Reason.QaFrames;
using Brabevex.Engine.Reason.WorkingMemory;

namespace Brabevex.Engine.Reason.Thinking;
/// <summary>Deterministic plan-controller — plan, execute, observe, synthesize ( Brabevex-WP-2612121825-001 W5-W11).</summary>
public static class PlanController
{
    /// <summary>Runs one utterance through the full pipeline and returns the single realised surface.</summary>
    public static string Run(ThinkEntry.Context ctx, Session session, string prompt,
        ComposerKnobs knobs, int perSubqLimit, Tracer tracer, PlanCapture? capture = null)
    {
        ArgumentNullException.ThrowIfNull(ctx); ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(prompt); ArgumentNullException.ThrowIfNull(knobs); ArgumentNullException.ThrowIfNull(tracer);
        // The bridge shortcut needs both meta stages allowed and a non-empty bridge; a null or
        // whitespace-only procedure answer falls through to normal planning.
        if (ctx.AllowsMetaStages && ctx.Bridge is { IsEmpty: false } bridge)
        {
            string procs = BridgeResolver.TryProcedureAnswer(bridge, ctx.Language, prompt);
            if (!string.IsNullOrWhiteSpace(procs))
            {
                tracer.Record(TraceKind.Stop, "think: bridge procedure answer");
                tracer.Record(TraceKind.Stop, "plan-controller stop: answered");
                return procs;
            }
        }

        SituationModel situation = PremiseGate.Assess(ctx.Language, prompt,
            kindEvidence: new SubstrateKindEvidence(ctx.GrammarTriples, ctx.Vocab, ctx.Language));
        // The amendment runs before the trace and the honest-stop check, so anything the callback
        // changes in the situation is what those steps see.
        capture?.AmendSituation?.Invoke(situation);
        tracer.Record(TraceKind.Decompose,
            $"plan-controller situation: entities={situation.Entities.Count} " +
            $"quantities={situation.Quantities.Count} " +
            $"unknowns={situation.Unknowns.Count} " +
            $"premises={situation.Premises.Count} " +
            $"missing_required={situation.MissingRequiredPremises.Count}");
        if (PremiseGate.TryHonestStop(situation, tracer) is { } honest)
        {
            // No decomposition ran, so the captured plan holds only the prompt and situation.
            if (capture is not null) { capture.StoppedForMissingPremise = true; capture.Plan = new ThinkingPlan { OriginalPrompt = prompt, Situation = situation }; }
            tracer.Record(TraceKind.Stop, "plan-controller stop: missing_premise");
            return honest;
        }

        tracer.Record(TraceKind.Decompose, "plan-controller plan: start");
        ThinkingPlan plan;
        // A word-math constraint plan takes precedence over the decomposer; either way the
        // situation is attached afterwards.
        if (WordMathConstraintSolver.TryPlan(situation, tracer) is { } constraint)
        {
            plan = constraint;
            plan.Situation = situation;
            tracer.Record(TraceKind.Decompose,
                $"plan-controller plan: word-math-constraint sub-questions={plan.SubQuestions.Count}");
        }
        else
        {
            plan = PlanDecomposer.PlanDecomposition(ctx.AsDecomposerContext(), ctx.Language, prompt, tracer);
            plan.Situation = situation;
        }
        // The plan is captured before the gather hooks and skeleton sizer run.
        if (capture is not null) capture.Plan = plan;
        PlanStepGatherHooks.Apply(plan, session.LastQaFrameSelection, tracer);
        AFrameSkeletonSizer.Apply(plan, session.LastQaFrameSelection, tracer);
        tracer.Record(TraceKind.Decompose,
            $"plan-controller plan: finished sub-questions={plan.SubQuestions.Count}");

        // Fresh working memory per prompt.
        const int wmCapacity = 7;
        // A new scratch per call keeps working memory from carrying over between prompts.
        var scratch = new WorkingMemoryScratch(wmCapacity);
        if (capture is not null) capture.Scratch = scratch;
        var step = ctx.AsExecutorContext();
        // The with-expression copies the executor context, replacing only its Scratch.
        step = step with { Scratch = scratch };
        IReadOnlyList<string> obs = PlanExecutor.ExecutePlan(step, session, plan, knobs, perSubqLimit, tracer);
        if (PlanObserveReplan.TryHonestStopAfterEmptySteps(plan, obs, tracer) is { } honestEmpty)
        {
            bool missing = false;
            // The loop stops at the first MissingPremise observe, which turns the generic
            // empty-step stop into a missing-operand stop.
            foreach (StepObserve o in plan.Observes)
                if (o.Outcome == StepOutcomeKind.MissingPremise) { missing = true; break; }
            // StoppedForMissingOperand is only ever set together with StoppedForEmptyStep.
            if (capture is not null) { capture.StoppedForEmptyStep = true; capture.StoppedForMissingOperand = missing; }
            tracer.Record(TraceKind.Stop, missing ? "plan-controller stop: missing_operand" : "plan-controller stop: empty_step");
            return honestEmpty;
        }
        // A frame is used only when the last selection matched, allows assembly, carries a frame,
        // and execution produced at least one observation.
        AFrameType? frame = session.LastQaFrameSelection is { HasMatch: true, AssembleEnabled: true } fr &&
            fr.Frame is { } af && obs.Count > 0 ? af : null;
        AFrameMoveRequest? moveReq = null;
        if (frame is not null)
        {
            // For example, ExpectedPlanSteps 0 on an explicit plan with 3 sub-questions gives 3,
            // while a single pass-through sub-question gives 0.
            int planSteps = plan.ExpectedPlanSteps > 0
                ? plan.ExpectedPlanSteps
                : plan is { ExplicitDecomposition: true, SubQuestions.Count: > 1 } ? plan.SubQuestions.Count : 0;
            moveReq = AFrameMoveRequest.FromSession(session, planSteps, ctx.OpenQuestions);
        }

        // WP-2612142158-008: one focused-reveal retry on Assemble tiers.
        if (ctx.QaFrames is not null)
            AssembleHonestyFeedback.TryApply(ctx.QaFrames, session.LastQaFrameSelection, obs, ctx.Language, tracer, 1);

        tracer.Record(TraceKind.Synthesize, "plan-controller synthesize: start");
        string reply = Synthesizer.Synthesize(plan, obs, ctx.Language, tracer, frame, moveReq);
        // An empty reply is still returned, but the trace marks it as empty rather than answered.
        tracer.Record(TraceKind.Stop, string.IsNullOrEmpty(reply) ? "plan-controller stop: empty" : "plan-controller stop: answered");
        return reply;
    }

    /// <summary>Optional read-only diagnostics out-channel.</summary>
    public sealed class PlanCapture
    {
        /// <summary>
        /// Null when the bridge answered; otherwise it holds the minimal plan or the decomposed
        /// plan.
        /// </summary>
        public ThinkingPlan? Plan { get; set; }
        /// <summary>
        /// Invoked once, directly after PremiseGate.Assess builds the situation.
        /// </summary>
        public Action<SituationModel>? AmendSituation { get; set; }
        public bool StoppedForMissingPremise { get; set; }
        /// <summary>Fresh working-memory scratch used for this prompt (null when not run).</summary>
        public WorkingMemoryScratch? Scratch { get; set; }
        /// <summary>True when an executed step took the honest empty-step stop.</summary>
        public bool StoppedForEmptyStep { get; set; }
        /// <summary>Hop-3 subset of <see cref="StoppedForEmptyStep"/>: the named family operand is absent.</summary>
        public bool StoppedForMissingOperand { get; set; }
    }
}
