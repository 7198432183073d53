namespace Brabevex.Engine.Reason.QaFrames;

/// <summary>
/// IMP-M125 (alpha).5) — Honesty-gated win recording for frame-fed QA answers.
/// Honesty-failing turns never credit <see cref="AnsweredByGraph"/> (not
/// WrongSquirrel losses here — omitting the win is the honest path).
///
/// Live credits use <see cref="QaSpecimenSourceClass.LiveWin"/> via
/// <see cref="GroundedWin.Apply(Brabevex.Engine.Reason.QaFrames.AnsweredByGraph, Brabevex.Engine.Reason.QaFrames.EmptySlotHonestyResult, string, string, int)"/>.
/// </summary>
public static class GroundedWin
{
    /// <summary>Live qaFrame answer credit source class.</summary>
    public static QaSpecimenSourceClass SourceClass => QaSpecimenSourceClass.LiveWin;

    /// <summary>True when the turn is grounded and not an honesty-omission demotion.</summary>
    public static bool MeetsCriteria(EmptySlotHonestyResult honestyResult)
    {
        ArgumentNullException.ThrowIfNull(honestyResult);
        // Grounded means at least one content slot filled; a suggested demotion still blocks
        // credit.
        return IsGrounded(honestyResult) && !IsHonestyFail(honestyResult.DemotionSignal);
    }

    /// <summary>Primitive criteria check (no omission signal).</summary>
    public static bool MeetsCriteria(bool isGrounded, EmptySlotDemotionSignal? honestySignal = null)
        => isGrounded && !IsHonestyFail(honestySignal);

    /// <summary>
    /// Credit a frame win through <see cref="AnsweredByGraph"/> when honesty-gated.
    /// Returns true when a win was recorded; false when the gate declined.
    /// </summary>
    public static bool Apply(
        AnsweredByGraph graph,
        string? qType,
        string? aFrameId,
        EmptySlotHonestyResult honestyResult,
        int amount = 1)
    {
        ArgumentNullException.ThrowIfNull(graph);
        ArgumentNullException.ThrowIfNull(honestyResult);

        if (!MeetsCriteria(honestyResult))
            return false;

        return ApplyWin(graph, qType, aFrameId, amount);
    }

    /// <summary>
    /// Credit using routing keys carried on the honesty result's demotion signal.
    /// </summary>
    public static bool Apply(
        AnsweredByGraph graph,
        EmptySlotHonestyResult honestyResult,
        string? qType = null,
        string? aFrameId = null,
        int amount = 1)
    {
        ArgumentNullException.ThrowIfNull(honestyResult);
        // Missing keys fall back to the demotion signal, which exists only when a slot was
        // omitted, so a fully filled result needs explicit keys.
        var resolvedQType = qType ?? honestyResult.DemotionSignal?.QType;
        var resolvedFrame = aFrameId ?? honestyResult.DemotionSignal?.AFrameId;
        return Apply(graph, resolvedQType, resolvedFrame, honestyResult, amount);
    }

    /// <summary>Primitive criteria + credit path.</summary>
    public static bool Apply(
        AnsweredByGraph graph,
        string qType,
        string aFrameId,
        bool isGrounded,
        EmptySlotDemotionSignal? honestySignal = null,
        int amount = 1)
    {
        ArgumentNullException.ThrowIfNull(graph);

        if (!MeetsCriteria(isGrounded, honestySignal))
            return false;

        return ApplyWin(graph, qType, aFrameId, amount);
    }

    static bool ApplyWin(AnsweredByGraph graph, string? qType, string? aFrameId, int amount)
    {
        // A win without both routing keys is declined rather than recorded under a blank pair.
        if (string.IsNullOrEmpty(qType) || string.IsNullOrEmpty(aFrameId))
            return false;

        graph.Win(qType, aFrameId, amount, SourceClass);
        return true;
    }

    static bool IsGrounded(EmptySlotHonestyResult honestyResult)
        => honestyResult.FilledContentSlots.Count > 0;

    /// <summary>
    /// A signal that exists but is not suggested does not block credit.
    /// </summary>
    static bool IsHonestyFail(EmptySlotDemotionSignal? signal)
        => signal is { Suggested: true };
}
