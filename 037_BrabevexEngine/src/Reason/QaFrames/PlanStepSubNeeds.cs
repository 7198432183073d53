namespace Brabevex.Engine.Reason.QaFrames;

/// <summary>
/// IMP-M119 — Derives ordered plan-step sub-needs from a matched frame.
///
/// Plans are not answered as a whole bite: each <see cref="AFrameMoveKind.PlanStep"/>
/// becomes its own gather hook — never a routing-delta alpha debt slice.
/// </summary>
public static class PlanStepSubNeeds
{
    /// <summary>
    /// Ordered plan-step sub-needs for <paramref name="frame"/>, one per
    /// plan-step position in the expanded move sequence.
    /// </summary>
    public static IReadOnlyList<PlanStepSubNeed> FromFrame(
        AFrameType frame,
        int expandCount = 0,
        IReadOnlyList<string>? stepLabels = null)
    {
        ArgumentNullException.ThrowIfNull(frame);

        var moves = AFrameMoveExecutor.ExpandMoves(frame, expandCount);
        return FromMoves(moves, stepLabels);
    }

    /// <summary>
    /// Derive sub-needs from an already-expanded move sequence (lawful replay).
    /// </summary>
    public static IReadOnlyList<PlanStepSubNeed> FromMoves(
        IReadOnlyList<AFrameMove> moves,
        IReadOnlyList<string>? stepLabels = null)
    {
        ArgumentNullException.ThrowIfNull(moves);

        var needs = new List<PlanStepSubNeed>();
        var position = 0;
        foreach (var move in moves)
        {
            // Position counts plan steps only, so labels and Index stay dense even when other
            // moves sit between steps.
            if (move.Kind != AFrameMoveKind.PlanStep)
                continue;

            string? label = null;
            // Missing, short or blank label lists leave the label null rather than shifting later
            // labels forward.
            if (stepLabels is not null
                && position < stepLabels.Count
                && !string.IsNullOrWhiteSpace(stepLabels[position]))
                label = stepLabels[position].Trim();

            // A non-positive step number falls back to the 1-based position; e.g. the third plan
            // step with StepNumber 0 gets 3 and hook "plan-step:3".
            var stepNumber = move.StepNumber > 0 ? move.StepNumber : position + 1;
            needs.Add(new PlanStepSubNeed(
                Index: position,
                StepNumber: stepNumber,
                MoveIndex: move.Index,
                Label: label,
                GatherHook: GatherHookFor(stepNumber)));
            position++;
        }

        return needs;
    }

    /// <summary>Count PlanStep skeleton positions without expanding recurs.</summary>
    public static int CountSkeletonPlanSteps(AFrameType frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        var count = 0;
        // Counts the raw skeleton, so it can differ from FromFrame after recurs are expanded.
        foreach (var kind in frame.Skeleton)
        {
            if (kind == AnswerSlotKind.PlanStep)
                count++;
        }
        return count;
    }

    /// <summary>
    /// Any zero or negative number maps to the same "plan-step:0" hook.
    /// </summary>
    public static string GatherHookFor(int stepNumber)
        => stepNumber <= 0 ? "plan-step:0" : $"plan-step:{stepNumber}";
}
