using Brabevex.Engine.Reason.Thinking;

namespace Brabevex.Engine.Reason.QaFrames;

/// <summary>
/// IMP-M119 (qaFrame plan-step sub-needs on the gather hook). One authored
/// plan-step position lowered to a gather sub-need the lawful answer machine
/// can trunk-gather: stable index, optional step number, optional label, and
/// a concrete gather-hook descriptor.
///
/// This is the canonical structural-expectation layer's sub-need shape — not a
/// parallel plan executor, not the routing-delta alpha debt slice, and not a
/// render decision. The frame already decided plan-step form; the answer layer
/// reads these needs to *request evidence* from the trunk the same way
/// fragment-plan sub-questions do.
/// </summary>
public sealed record PlanStepSubNeed(
    int Index,
    int StepNumber,
    int MoveIndex,
    string? Label = null,
    string GatherHook = "")
{
    /// <summary>True when the authored plan carried a step label (Practice/Action).</summary>
    public bool HasLabel => !string.IsNullOrWhiteSpace(Label);
}
