/*
 * One specimen's induction diagnostics as produced by QaFrameSubstrate.DumpInductionRows, with
 * AFrameSignature aliasing AFrameId.
 */
namespace Brabevex.Engine.Reason.QaFrames;

public sealed record QaInductionRow(
    string Source,
    string UserPrompt,
    string QType,
    string PlanDescribe,
    string AFrameId,
    string CoarseSignature,
    int SlotCount,
    int SentenceCount) {
    /// <summary>Подпись грани, как в D9 (A-ФРЕЙМ).</summary>
    public string? AFrameSignature => AFrameId;
}
