using Brabevex.Engine.Reason.Thinking;
using Brabevex.Engine.Tracing;

namespace Brabevex.Engine.Reason.QaFrames;

/// <summary>
/// Applies the chosen a-frame's skeleton geometry to the thinking plan — how many proof slots the
/// frame wants for this prompt, using the same fan-out rule as <see cref="AFrameMoveExecutor.ExpandMoves"/>.
/// </summary>
public static class AFrameSkeletonSizer
{
    /// <summary>How many proof units the skeleton can fan out for this prompt.</summary>
    public static int TargetPlanSteps(AFrameType frame)
    {
        ArgumentNullException.ThrowIfNull(frame);

        // No unit count before execution — 0 used as expand floor once units are known.
        return PlanStepSubNeeds.FromFrame(frame).Count;
    }

    /// <summary>True when the skeleton has a PlanStep fan-out (sizing plan beats the one-line template).</summary>
    public static bool HasPlanStepSkeleton(AFrameType frame)
    {
        ArgumentNullException.ThrowIfNull(frame);

        return PlanStepSubNeeds.CountSkeletonPlanSteps(frame) > 0
               || TargetPlanSteps(frame) > 0;
    }

    /// <summary>
    /// Sets <see cref="ThinkingPlan.ExpectedPlanSteps"/> from the skeleton geometry. No-op when frame
    /// matching is disabled or the gate is unmatched.
    /// </summary>
    public static ThinkingPlan Apply(ThinkingPlan plan, QaFrameSelection? selection, Tracer tracer)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(tracer);

        // Assemble gate off — draft stays wild; do not parrot skeleton geometry into the plan.
        plan.ExpectedPlanSteps = 0;

        if (selection is not { HasMatch: true, AssembleEnabled: true, Frame: { } frame })
            return plan;

        // Sub-needs already on the plan take precedence over the frame's skeleton-derived count.
        int steps = plan.HasPlanSubNeeds ? plan.PlanSubNeeds.Count : TargetPlanSteps(frame);
        // Zero steps leave ExpectedPlanSteps at 0, and the executor then sizes purely from units.
        if (steps <= 0)
            return plan;

        plan.ExpectedPlanSteps = steps;
        tracer.Record(TraceKind.Plan,
            $"a-frame skeleton sized plan: steps={plan.ExpectedPlanSteps} " +
            $"subqs={plan.SubQuestions.Count} frame=\"{frame.Id}\"");

        return plan;
    }
}
