namespace Brabevex.Engine.Reason.QaFrames;

/// <summary>
/// Provisional seam for the answer-schema blueprint. This is capability
/// vocabulary only; Compose owns the matching move and utterance mapping.
/// </summary>
public enum AFrameMoveKind
{
    /// <summary>
    /// Values line up one for one with AnswerSlotKind, so any reordering must change both enums
    /// together.
    /// </summary>
    LeadAnswer = 0,
    Support = 1,
    Caveats = 2,
    PlanStep = 3,
    ListItem = 4,
    Clarify = 5,
    HowKnown = 6,
    SubQuestion = 7,
    NextMove = 8
}

public enum AFrameMoveStatus
{
    Filled = 0,
    Omitted = 1,
    Clarified = 2,
    ClarifySkipped = 3
}

/// <summary>
/// Byte-backed; Seed is zero, so an unset source class reads as seeded.
/// </summary>
public enum AFrameSourceClass : byte
{
    Seed = 0,
    Induced = 1
}
