/*
 * Runs a thinking plan's sub-questions strictly in order within one reason call, sharing a
 * working-memory scratch, the session and the plan's observe list across steps. Each step's prompt
 * first has its {slot} and {stepN} references filled from earlier bound results. Compute steps
 * evaluate a spec; every other step takes exactly one dispatch path, then qualifier filtering,
 * then the causal-specific deferral, aggregation, retry and fallback rules. Each kept answer is
 * also bound back into scratch as stepN, so a later prompt can refer to it, and every step ends by
 * recording a StepObserve on the plan.
 */
using Brabevex.Engine.Compose.Paragraph;
using Brabevex.Engine.Decode;
using Brabevex.Engine.Reason.QaFrames;
using Brabevex.Engine.Reason.WorkingMemory;
using Brabevex.Engine.Tracing;

namespace Brabevex.Engine.Reason.Thinking;

// Strict sequential sub-question execution and the per-step dispatch (compute, host builtins,
// quantitative, relational attribute, comparator, single-subject and pass-through paths).
public static partial class PlanExecutor
{
    // ―――― Plan execution ――――

    /// <summary>
    /// Run every sub-question through its per-question composer. Returns
    /// the per-question paragraphs in plan order (skipping sub-questions
    /// that emit nothing).
    /// </summary>
    /// <remarks>
    /// <paramref name="ctx"/> bundles the substrate-side collaborators (vocab,
    /// substrate stores, ngram oracle, compose runner, …) the executor
    /// reads from. <paramref name="session"/> holds anaphora and pending-quantity
    /// state mutated across steps within one reason call.
    /// </remarks>
    public static IReadOnlyList<string> ExecutePlan(
        Context ctx,
        Session session,
        ThinkingPlan plan,
        ComposerKnobs knobs,
        int perSubqLimit,
        Tracer tracer)
    {
        System.ArgumentNullException.ThrowIfNull(ctx);
        System.ArgumentNullException.ThrowIfNull(session);
        System.ArgumentNullException.ThrowIfNull(plan);
        System.ArgumentNullException.ThrowIfNull(knobs);
        System.ArgumentNullException.ThrowIfNull(tracer);

        // The context's scratch is used when one is supplied, otherwise a new one is made. It and
        // the observe list are cleared so that no bindings or observes from an earlier ExecutePlan
        // call leak into this one.
        var scratch = ctx.Scratch ?? new WorkingMemoryScratch(7);
        scratch.Clear();
        plan.Scratch = scratch;
        plan.Observes.Clear();

        // Both substrate gates run once before the loop, so any research they trigger is already
        // stored before the first step composes.
        SubstrateGate.EnsureSubstrateForCausal(ctx.AsGateContext(), ctx.Language, plan, tracer);
        SubstrateGate.EnsureSubstrateForPlanSubNeeds(ctx.AsGateContext(), ctx.Language, plan, tracer);

        // Only kept outputs are added, so an index into answers is not the step number: reused,
        // deferred, failed or empty steps add nothing.
        var answers = new List<string>(plan.SubQuestions.Count);
        for (var idx0 = 0; idx0 < plan.SubQuestions.Count; idx0++)
        {
            var stepNumber = idx0 + 1;
            var raw = plan.SubQuestions[idx0];
            // When expansion changes nothing, the original record is kept; otherwise a copy with
            // the new prompt is used, leaving the plan's own sub-question untouched.
            var expandedPrompt = ExpandScratchRefs(raw.Prompt, scratch, out var usedScratch);
            var subq = string.Equals(expandedPrompt, raw.Prompt, StringComparison.Ordinal)
                ? raw
                : raw with { Prompt = expandedPrompt };
            var stepSnippet = ShortPromptSnippet(subq.Prompt);

            if (usedScratch)
                tracer.Record(TraceKind.EvalPartition,
                    $"scratch expand subq #{stepNumber}: \"{stepSnippet}\"");

            tracer.Record(TraceKind.PlanStep,
                $"act: subq #{stepNumber}: \"{stepSnippet}\"");

            // Two consecutive plan-step sub-need questions with the same prompt share one answer:
            // the second adds nothing and is observed as Reused. This needs at least one earlier
            // kept answer.
            if (idx0 > 0 &&
                PlanStepGatherHooks.IsPlanStepSubNeedRationale(subq.Rationale) &&
                PlanStepGatherHooks.IsPlanStepSubNeedRationale(plan.SubQuestions[idx0 - 1]
                    .Rationale) &&
                string.Equals(subq.Prompt, plan.SubQuestions[idx0 - 1].Prompt,
                    StringComparison.Ordinal) &&
                answers.Count > 0)
            {
                tracer.Record(TraceKind.PlanStep,
                    $"subq #{stepNumber}: plan-step reuse prior content " +
                    $"({plan.SubQuestions[idx0 - 1].Rationale})");
                RecordObserve(plan, stepNumber, stepSnippet, StepOutcomeKind.Reused,
                    "plan-step reuse", tracer);
                continue;
            }

            if (subq.Kind == PlanStepKind.Compute)
            {
                if (subq.Compute is null)
                {
                    RecordObserve(plan, stepNumber, stepSnippet, StepOutcomeKind.Failed,
                        "compute: missing ComputeSpec", tracer);
                    continue;
                }

                var computed = ComputeStepExecutor.TryEvaluate(
                    subq.Compute, scratch, tracer);
                if (computed.Success && !string.IsNullOrEmpty(computed.Answer))
                {
                    // A successful compute step that is not the plan's last is intermediate: its
                    // value is only bound as stepN for later prompts and never shown. For example,
                    // in a three-step plan a compute at step 2 is intermediate, while one at step
                    // 3 is kept as an answer.
                    var intermediate = idx0 < plan.SubQuestions.Count - 1 &&
                        plan.SubQuestions.Count > 1;
                    if (intermediate)
                    {
                        BindStepResult(scratch, stepNumber, computed.Answer!, tracer);
                        RecordObserve(plan, stepNumber, stepSnippet, StepOutcomeKind.Success,
                            "compute intermediate", tracer);
                    }
                    else
                    {
                        KeepStepAnswer(answers, scratch, plan, stepNumber, stepSnippet,
                            computed.Answer!, tracer, "compute");
                        RecordTurnFromAnswer(ctx, session, subq, computed.Answer!);
                    }
                    continue;
                }

                // A missing operand ends the whole plan with break, so no later step runs. Any
                // other compute failure skips only this step.
                if (computed.MissingOperand is not null)
                {
                    RecordObserve(plan, stepNumber, stepSnippet, StepOutcomeKind.MissingPremise,
                        $"missing operand: {computed.MissingOperand}", tracer);
                    break;
                }

                RecordObserve(plan, stepNumber, stepSnippet, StepOutcomeKind.Failed,
                    computed.Error ?? "compute failed", tracer);
                continue;
            }

            // The host builtin is tried early only for a user audience and only when the prompt
            // was filled from scratch, since only then can it hold a value to act on.
            if (AllowsHostBuiltinAct(ctx) && usedScratch)
            {
                var hostLeaf = TryHostBuiltinLeaf(subq.Prompt, tracer);
                if (hostLeaf is not null)
                {
                    KeepStepAnswer(answers, scratch, plan, stepNumber, stepSnippet,
                        hostLeaf, tracer, "host-builtin leaf");
                    RecordTurnFromAnswer(ctx, session, subq, hostLeaf);
                    continue;
                }
            }

            // After expansion, any "{step" text left over means it points at a step that never
            // bound a result. The step fails here instead of composing from the literal
            // placeholder.
            if (PromptHasUnboundStepRef(subq.Prompt))
            {
                RecordObserve(plan, stepNumber, stepSnippet, StepOutcomeKind.Failed,
                    "unbound step reference", tracer);
                continue;
            }

            // The dispatch checks in this order: quantitative (whatever the subject count),
            // relational attribute (two or more subjects and that rationale), comparator (two or
            // more subjects), single subject (exactly one), and pass-through (no subjects).
            var isRelationalAttribute =
                subq.Subjects.Count >= 2 &&
                subq.Rationale.StartsWith("relational-attribute", StringComparison.Ordinal);
            var isQuantitative = subq.Rationale.StartsWith("quantitative", StringComparison.Ordinal);

            // Dispatch picks ONE path per sub-question (no fall-through re-dispatch cascade).
            SubjectParagraph newPara =
                isQuantitative
                    ? DispatchQuantitative(ctx, session, subq, tracer)
                    : isRelationalAttribute
                        ? DispatchRelationalAttribute(ctx, subq, tracer)
                        : subq.Subjects.Count >= 2
                            ? DispatchComparator(ctx, subq, knobs, perSubqLimit, tracer)
                            : subq.Subjects.Count == 1
                                ? DispatchSingleSubject(ctx, session, subq, knobs, perSubqLimit, tracer)
                                : DispatchPassThrough(ctx, subq, knobs, perSubqLimit, tracer);

            // Relational paragraphs already required the qualifier tokens while composing, and
            // quantitative ones are computed, so only the other paths are filtered.
            if (!isRelationalAttribute && !isQuantitative)
                newPara = ApplyQualifierFilter(ctx, subq, newPara);

            // A paragraph made only of other-sense notes holds no answer. It is emptied but keeps
            // its subject, so it falls into the empty-paragraph handling below.
            if (IsNoteOnly(newPara))
                newPara = new SubjectParagraph { Subj = newPara.Subj };

            // Extending capture: defer to later causal sub-question for same prompt when available.
            var isCausal = IsCausalOrCounterfactual(subq);
            // An empty non-causal step still caches its subject, so a follow-up turn that uses a
            // pronoun can resolve it.
            if (newPara.Sentences.Count == 0 && !isCausal)
                CacheSubjectForAnaphora(ctx, session, subq);

            // For an empty causal step the checks run in this order: an earlier causal step with
            // the same prompt already answered it (Reused); a later one will try (Empty,
            // deferred); a research retry; a fallback sentence; and otherwise Empty.
            if (newPara.Sentences.Count == 0 && isCausal)
            {
                if (IsExtendingCausal(plan, idx0, subq, answers))
                {
                    RecordObserve(plan, stepNumber, stepSnippet, StepOutcomeKind.Reused,
                        "causal extending", tracer);
                    continue;
                }

                if (HasLaterCausalForPrompt(plan, idx0, subq))
                {
                    RecordObserve(plan, stepNumber, stepSnippet, StepOutcomeKind.Empty,
                        "causal defer", tracer);
                    continue;
                }

                // Look-harder retry before canned fallback: when all candidates filtered
                // empty, auto-research the primary causal subject and re-compose once.
                if (TryLookHarderRetry(ctx, plan, subq, perSubqLimit, tracer, out var retryAnswer))
                {
                    KeepStepAnswer(answers, scratch, plan, stepNumber, stepSnippet,
                        retryAnswer, tracer, "look-harder");
                    continue;
                }

                // With no researcher the fixed sentence is used. Otherwise the language's template
                // is used, and if that template is empty no fallback is kept.
                var cFall = ctx.AutoResearcher is null
                    ? "I don't know enough to answer that yet. With research enabled I could try to learn it."
                    : ctx.Language.CausalNoExplanationTemplate;
                if (cFall.Length > 0)
                {
                    // If no primary subject is found, Replace gets null and simply removes "{0}"
                    // from the template.
                    var primarySubject = PrimaryCausalSubject(plan, subq);
                    KeepStepAnswer(answers, scratch, plan, stepNumber, stepSnippet,
                        cFall.Replace("{0}", primarySubject), tracer, "causal fallback");
                    continue;
                }

                RecordObserve(plan, stepNumber, stepSnippet, StepOutcomeKind.Empty,
                    "causal no content", tracer);
                continue;
            }

            if (newPara.Sentences.Count > 0)
            {
                // IsExtendingCausal already requires a non-empty last answer, and
                // AggregateCausalSentences returns false only when there are no answers, so an
                // extending step always merges here. Its sentences are appended to the last
                // answer, and stepN is then bound to the merged text.
                var extending = IsExtendingCausal(plan, idx0, subq, answers);
                if (extending && AggregateCausalSentences(plan, subq, answers, newPara))
                {
                    if (answers.Count > 0)
                        BindStepResult(scratch, stepNumber, answers[^1], tracer);
                    RecordObserve(plan, stepNumber, stepSnippet, StepOutcomeKind.Success,
                        "causal aggregate", tracer);
                    continue;
                }

                // Counterfactual steps gain the language's hedge lead-in. All others are the
                // paragraph's sentences joined with spaces.
                var answer = RenderCounterfactualHedgeOrPlain(ctx, plan, subq, newPara);
                KeepStepAnswer(answers, scratch, plan, stepNumber, stepSnippet, answer, tracer);
                RecordTurnFromAnswer(ctx, session, subq, answers[^1]);
                continue;
            }

            // Last chance for an empty non-causal step: a host builtin answer is kept only when
            // the plan allows a replan and TryConsumeReplan accepts this one.
            if (AllowsHostBuiltinAct(ctx) &&
                PlanObserveReplan.CanReplan(plan))
            {
                var hostLeaf = TryHostBuiltinLeaf(subq.Prompt, tracer);
                if (hostLeaf is not null &&
                    PlanObserveReplan.TryConsumeReplan(plan, tracer,
                        $"empty step {stepNumber} host-builtin leaf"))
                {
                    KeepStepAnswer(answers, scratch, plan, stepNumber, stepSnippet,
                        hostLeaf, tracer, "replan:host-builtin");
                    RecordTurnFromAnswer(ctx, session, subq, hostLeaf);
                    continue;
                }
            }

            RecordObserve(plan, stepNumber, stepSnippet, StepOutcomeKind.Empty,
                "no content", tracer);
        }

        // The summary counts all sub-questions against kept answers, so the gap shows how many
        // steps were reused, deferred, failed or empty.
        tracer.Record(TraceKind.PlanStep,
            $"executed {plan.SubQuestions.Count} sub-questions, " +
            $"kept {answers.Count} non-empty; scratch={scratch.Count}; " +
            $"observes={plan.Observes.Count}; replans={plan.ReplanCount}");
        return answers;
    }
}
