namespace Brabevex.Engine.Reason.QaFrames;

/// <summary>
/// Classes of the closed <see cref="AnswerSlotKind"/> alphabet. Content slots carry grounded
/// topic text (lead, support, caveats, plan steps, list items); control moves draw on the
/// request rather than on grounded units (clarify, sub-question, next move). HowKnown is
/// topic-neutral method text and is neither.
/// </summary>
public static class AnswerSlotAlphabet
{
    public static bool IsContentSlot(AnswerSlotKind kind) => kind is
        AnswerSlotKind.LeadAnswer or AnswerSlotKind.Support or AnswerSlotKind.Caveats
        or AnswerSlotKind.PlanStep or AnswerSlotKind.ListItem;

    public static bool IsControlMove(AnswerSlotKind kind) => kind is
        AnswerSlotKind.Clarify or AnswerSlotKind.SubQuestion or AnswerSlotKind.NextMove;

    /// <summary>
    /// The move kind of a slot kind: the two enums are numbered one for one, so the value maps
    /// across when <see cref="AFrameMoveKind"/> defines it.
    /// </summary>
    public static bool TryToMoveKind(AnswerSlotKind kind, out AFrameMoveKind move)
    {
        move = (AFrameMoveKind)(int)kind;
        if (Enum.IsDefined(move))
            return true;
        move = default;
        return false;
    }
}
