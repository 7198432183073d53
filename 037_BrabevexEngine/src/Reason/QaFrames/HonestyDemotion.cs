namespace Brabevex.Engine.Reason.QaFrames;

/// <summary>
/// IMP-M125 (alpha).5) — Demote the routed q::/aFrame:: pair when the honesty gate
/// omitted structured content slots instead of fabricating. Wires
/// <see cref="EmptySlotHonestyResult.DemotionSignal"/> into
/// <see cref="AnsweredByGraph.Demote(string, string, int)"/>.
///
/// Not WrongSquirrel in the measured sense — no avoidable agent loss was
/// asserted; the graph just stops crediting a pair that could not ground.
/// </summary>
public static class HonestyDemotion
{
    /// <summary>Apply a demotion signal to the canonical routed-pair graph.</summary>
    public static bool Apply(
        AnsweredByGraph graph,
        EmptySlotDemotionSignal? signal,
        int amount = 1)
    {
        ArgumentNullException.ThrowIfNull(graph);

        // Only a suggested signal demotes; null or unsuggested returns false without touching the
        // graph.
        if (signal is null || !signal.Suggested)
            return false;

        // Both keys are needed to address the pair; missing either declines the demotion.
        if (string.IsNullOrEmpty(signal.QType) || string.IsNullOrEmpty(signal.AFrameId))
            return false;

        graph.Demote(signal.QType, signal.AFrameId, amount);
        return true;
    }

    /// <summary>Apply when the structured result carries a demotion signal.</summary>
    public static bool Apply(
        AnsweredByGraph graph,
        EmptySlotHonestyResult result,
        int amount = 1)
    {
        ArgumentNullException.ThrowIfNull(result);
        return Apply(graph, result.DemotionSignal, amount);
    }
}
