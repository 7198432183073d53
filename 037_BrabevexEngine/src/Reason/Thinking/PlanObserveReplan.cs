using System;
using System.Collections.Generic;
using System.Text;
using Brabevex.Engine.Reason.QaFrames;
using Brabevex.Engine.Tracing;

namespace Brabevex.Engine.Reason.Thinking;

/// <summary>
/// Plan/observe controller helpers: honest stop after empty or failed plan
/// steps, and a single-use replan budget.
/// </summary>
public static class PlanObserveReplan
{
    public const string EmptyStepStopLead = "I couldn't complete a needed step: ";

    /// <summary>
    /// Returns an honest-stop response when no answers were produced and the plan
    /// holds a failed, empty or missing-premise step; null otherwise.
    /// </summary>
    public static string? TryHonestStopAfterEmptySteps(ThinkingPlan plan, IReadOnlyList<string> answers, Tracer tracer)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(answers);
        ArgumentNullException.ThrowIfNull(tracer);
        // Any produced answer suppresses the stop, even when some steps failed.
        if (answers.Count > 0) return null;
        if (!plan.HasFailedOrEmptyStep) return null;

        bool missingPremise = false;
        foreach (StepObserve observe in plan.Observes)
        {
            if (observe.Outcome == StepOutcomeKind.MissingPremise)
            {
                missingPremise = true;
                break;
            }
        }
        // Without a missing-premise step, only an explicit decomposition into two or more
        // sub-questions may stop here.
        if (!missingPremise && (!plan.ExplicitDecomposition || plan.SubQuestions.Count < 2))
            return null;
        // Plans still expecting steps or holding sub-needs are left to continue gathering rather
        // than declined.
        if (plan.ExpectedPlanSteps > 0
            || plan.HasPlanSubNeeds
            || plan.SubQuestions.Exists(s => PlanStepGatherHooks.IsPlanStepSubNeedRationale(s.Rationale)))
            return null;

        StepObserve? stopped = null;
        // The first failed, empty or missing-premise step in observe order is the one named in the
        // decline.
        foreach (StepObserve observe in plan.Observes)
        {
            if (observe.Outcome is StepOutcomeKind.Empty or StepOutcomeKind.Failed or StepOutcomeKind.MissingPremise)
            {
                stopped = observe;
                break;
            }
        }
        if (stopped is null) return null;

        tracer.Record(TraceKind.Agency, $"plan-controller stop: empty_step step={stopped.StepNumber} replan_count={plan.ReplanCount}");
        StringBuilder sb = new();
        sb.Append(EmptyStepStopLead);
        sb.Append("step ");
        sb.Append(stopped.StepNumber);
        if (!string.IsNullOrEmpty(stopped.PromptSnippet))
        {
            sb.Append(" (\"");
            sb.Append(stopped.PromptSnippet);
            sb.Append("\")");
        }
        if (!string.IsNullOrEmpty(stopped.Detail))
        {
            sb.Append(" — ");
            sb.Append(stopped.Detail);
        }
        sb.Append(". I don't have enough grounded results to continue.");
        return sb.ToString();
    }

    /// <summary>True while the plan has not yet used its single replan.</summary>
    public static bool CanReplan(ThinkingPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // The budget is one replan: counts 0 allows it, 1 or more does not.
        return plan.ReplanCount < 1;
    }

    /// <summary>Consumes the replan budget and traces the reason; false when exhausted.</summary>
    public static bool TryConsumeReplan(ThinkingPlan plan, Tracer tracer, string reason)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(tracer);
        ArgumentNullException.ThrowIfNull(reason);
        // Checking before incrementing keeps ReplanCount from exceeding 1 through this method.
        if (!CanReplan(plan)) return false;
        plan.ReplanCount++;
        tracer.Record(TraceKind.Agency, $"plan-controller replan #{plan.ReplanCount}/1: {reason}");
        return true;
    }
}
