namespace Brabevex.Engine.Reason.QaFrames;

/// <summary>One slot of an abstracted answer: the move kind a sentence or line plays.</summary>
public sealed record AnswerSlot(AnswerSlotKind Kind);

/// <summary>
/// Structure-only abstraction of one answer text: the ordered slot kinds its sentences and
/// lines play, and how many sentences it had. No answer words are kept.
/// </summary>
public sealed record AnswerStructure(IReadOnlyList<AnswerSlot> Slots, int SentenceCount)
{
    /// <summary>Slot kinds joined with '&gt;' (the same form as <see cref="AFrameType.SkeletonSignature"/>); "∅" when empty.</summary>
    public string Signature => Slots.Count == 0
        ? "∅"
        : string.Join('>', Slots.Select(static s => s.Kind.ToString()));
}
