using System.Linq;
using Brabevex.Engine.Reason.Thinking;
using Brabevex.Engine.Tracing;
using StringComparison = System.StringComparison;

namespace Brabevex.Engine.Reason.QaFrames;

/// <summary>
/// IMP-M119 wire-in — Plan-step frames lower to concrete sub-need entries on
/// the answer-composition gather hook (<see cref="PlanStepSubNeed"/> +
/// <see cref="SubQuestion"/> with plan-step rationale).
///
/// This is *not* a parallel plan executor
/// and is *not* the routing-delta alpha debt slice.
/// </summary>
public static class PlanStepGatherHooks
{
    /// <summary>Rationale stamp for plan-step gather-hook sub-needs.</summary>
    public const string RationalePrefix = "plan-step-sub-need";

    /// <summary>
    /// Matches on the prefix alone, so both the bare stamp and the "plan-step-sub-need (hook)"
    /// rationales written below count; null or empty never does.
    /// </summary>
    public static bool IsPlanStepSubNeedRationale(string rationale)
        => !string.IsNullOrEmpty(rationale)
           && rationale.StartsWith(RationalePrefix, StringComparison.Ordinal);

    /// <summary>
    /// Merges frame-authored sub-needs onto the plan. When the QA frame gate
    /// didn't split yet but the matched frame is a multi-step plan, this is
    /// the structural split the answer layer already promised the frame —
    /// same lattice, deterministic mutation (no grammar, no corpus).
    /// </summary>
    public static ThinkingPlan Apply(ThinkingPlan plan, QaFrameSelection? selection, Tracer tracer)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(tracer);

        // Cleared before any early return, so a call without a usable match leaves no sub-needs
        // from an earlier call on the plan.
        plan.PlanSubNeeds.Clear();
        if (selection is null || !selection.HasMatch || !selection.AssembleEnabled
            || selection.Frame is not { } frame)
            return plan;

        var needs = PlanStepSubNeeds.FromFrame(frame);
        if (needs.Count == 0)
            return plan;

        foreach (var need in needs)
            plan.PlanSubNeeds.Add(need);

        tracer.Record(TraceKind.Inform,
            $"plan-step gather hooks: {needs.Count} sub-need(s) from frame " +
            $"\"{frame.Id}\" → " +
            $"[{string.Join(", ", needs.Select(n => n.GatherHook))}]");

        // When there are already at least as many sub-questions as needs, the needs are recorded
        // but no sub-questions are rewritten.
        if (plan.SubQuestions.Count >= needs.Count)
            return plan;

        // Wire-through: upgrade a single pass-through gather into the authored
        // plan-step sub-needs. Skip when the response-planner already authored
        // multiple structural sub-questions (collapse/ask marks are separate).
        if (plan.SubQuestions.Count != 1)
            return plan;

        // Each new sub-question copies the prompt, subjects and qualifier of this single one; only
        // the rationale differs per step.
        var pass = plan.SubQuestions[0];
        // A non-pass-through question is still replaced unless the plan is marked as explicitly
        // decomposed.
        if (!pass.Rationale.StartsWith("pass-through", StringComparison.Ordinal)
            && plan.ExplicitDecomposition)
            return plan;

        plan.SubQuestions.Clear();
        foreach (var need in needs)
        {
            plan.SubQuestions.Add(new SubQuestion(
                pass.Prompt,
                pass.Subjects,
                pass.Qualifier,
                $"plan-step-sub-need ({need.GatherHook})"));
        }

        // A single need swaps one sub-question for one, so the decomposition flag is set only when
        // the count actually grows.
        if (needs.Count > 1)
            plan.ExplicitDecomposition = true;
        tracer.Record(TraceKind.Inform,
            $"plan-step sub-needs expanded → {plan.SubQuestions.Count} " +
            "structural sub-question(s)");

        return plan;
    }
}
