/*
 * Records the result of one move walk and exposes whether it produced anything usable.
 */
namespace Brabevex.Engine.Reason.QaFrames;

/// <summary>Outcome of <see cref="AFrameMoveExecutor.Execute"/> — move results plus assembled draft text.</summary>
public sealed record AFramePlanExecution(
    IReadOnlyList<AFrameMove> Moves,
    IReadOnlyList<AFrameMoveResult> Results,
    string? Text,
    int FilledCount,
    int OmittedCount,
    IReadOnlyList<PlanStepSubNeed> PlanSubNeeds)
{
    /// <summary>
    /// A clarified move counts as content, since a clarify may be the only output.
    /// </summary>
    public bool HasContent =>
        FilledCount > 0 || Results.Any(r => r.Status == AFrameMoveStatus.Clarified);

    public bool HasPlanSubNeeds => PlanSubNeeds.Count > 0;
}
