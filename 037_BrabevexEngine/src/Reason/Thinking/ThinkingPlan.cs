namespace Brabevex.Engine.Reason.Thinking;

/// <summary>
/// Per-stage state bag the controller threads around.
///
/// Callers that share this plan:
/// <list type="bullet">
///   <item><see cref="PlanDecomposer"/> builds it in
///         <c>BuildFromPlan</c> and the verb-to-stage mapping.</item>
///   <item><see cref="PlanController"/> owns the per-stage loop and
///         reads/writes the trace + persistence fields.</item>
///   <item><see cref="PlanExecutor"/> records the stage observe and
///         emits the per-stage trace.</item>
/// </list>
/// </summary>
public sealed class ThinkingPlan
{
    /// <summary>Replan cap per plan. One replan is
    /// allowed when the first segment fails with an empty outcome
    /// and the prompt is decomposed (see arch/11 §7 REPLAN). Bounds
    /// the controller's loop without giving up on prompts that miss
    /// the typed tagger.</summary>
    public const int MaxReplans = 1;

    public string OriginalPrompt { get; set; } = string.Empty;
    public List<SubQuestion> SubQuestions { get; } = new();
    public bool ExplicitDecomposition { get; set; }

    /// <summary>Multi-need plan sub-needs (R.3/R.3.4): a typed step's
    /// extra needs, queued in source order. A top-level plan is
    /// decomposed up front, but a multi-need step surfaces mid-
    /// execution (its <c>next_need</c> seam), so these follow-ups are
    /// merged as extra <see cref="SubQuestion"/>s after each observed
    /// step. COH-FRAME-PLAN-STEPS (A.22.5) — the struct carries the
    /// step's <c>A-type</c> tag alongside the atomic concept stripped
    /// of its A+ tag, universally; it stays empty on questions with no
    /// typed multi-need step.</summary>
    public List<Brabevex.Engine.Reason.QaFrames.PlanStepSubNeed> PlanSubNeeds { get; } = new();

    /// <summary>True iff any multi-need sub-need is queued.</summary>
    public bool HasPlanSubNeeds => PlanSubNeeds.Count > 0;

    /// <summary>R.3.5 process knowledge: the learned expected plan-step
    /// count, observed at plan creation from the question-shape's
    /// learned arity (how many facts this question family typically
    /// composes). It is PROCESS knowledge — steps per question — NOT a
    /// count of concepts asked about and not content. A typed step's
    /// extra sub-needs are provisioned to this arity; PARTIAL when the
    /// learned count exceeds the steps materialised.</summary>
    public int ExpectedPlanSteps { get; set; }

    /// <summary>
    /// Explicit decomposition alone is not enough. At least two sub-questions are also needed for
    /// the plan to count as decomposed.
    /// </summary>
    public bool IsDecomposed => ExplicitDecomposition && SubQuestions.Count > 1;
    public SituationModel? Situation { get; set; }

    /// <summary>Typed situation-model scratch carried across plan
    /// steps in the current turn. Producer stages (read_articles,
    /// read_memory, lookup_substrate, compose_answer_paragraph,
    /// verify_answer, reflect_quality) publish typed claims via
    /// <see cref="Brabevex.Engine.Reason.WorkingMemory.WorkingMemory.Workspace"/>
    /// helpers; later-turn consumer stages (CP-02-16d) read from this
    /// scratch directly instead of scanning raw session history.
    /// Lazily initialised by the stage executor when a producer/consumer
    /// stage first runs.</summary>
    public Brabevex.Engine.Reason.WorkingMemory.WorkingMemoryScratch? Scratch { get; set; }

    /// <summary>Number of times this plan has been re-seeded by the
    /// REPLAN stage (0 = no replan yet; ≤ <see cref="MaxReplans"/>).</summary>
    public int ReplanCount { get; set; }

    public List<StepObserve> Observes { get; } = new();

    /// <summary>True iff any step observation returned an empty
    /// outcome bucket (deflected, knownEmpty, noActionableEvidence).
    /// Drives the replan branch.</summary>
    public bool HasFailedOrEmptyStep
    {
        get
        {
            foreach (var o in Observes)
            {
                // Only these two outcomes count as failed or empty. Any other outcome never
                // triggers a replan through this property.
                if (o.Outcome is StepOutcomeKind.Empty
                              or StepOutcomeKind.Failed) return true;
            }
            return false;
        }
    }
}
