namespace FenbeTix.Core;

/// <summary>
/// Location of a plan node: its stage, and optionally its lane and phase.
/// </summary>
public sealed record PlanNodeLocation(
    FenbeTix.Core.Models.PlanStage Stage,
    FenbeTix.Core.Models.PlanLane? Lane,
    FenbeTix.Core.Models.PlanPhase? Phase)
{
    /// <summary>
    /// Gives the most specific node present, the phase before the lane before the stage.
    /// </summary>
    public string DeepestNodeId => Phase?.NodeId ?? Lane?.NodeId ?? Stage.NodeId;
}
