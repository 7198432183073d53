namespace Brabevex.Engine.Reason.QaFrames;

/// <summary>
/// C9.7 — explains why the honesty gate suggests lowering QA outcome weight (not a user clarify).
/// Paired with <see cref="ClarifyMove.Researchable"/> when the omission smells like a missing
/// dictionary/pack basis rather than an asymmetric user-side fix.
/// </summary>
public sealed record EmptySlotDemotionSignal(
    string ReasonCode,
    int OmittedContentSlotCount,
    bool Suggested,
    string? QType = null,
    string? AFrameId = null);
