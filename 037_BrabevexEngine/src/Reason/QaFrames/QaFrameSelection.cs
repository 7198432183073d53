using Brabevex.Engine.Reason.Understanding;

namespace Brabevex.Engine.Reason.QaFrames;

/// <summary>
/// Результат shadow-selection для одного промпта.
/// D10: <see cref="AssembleEnabled"/> — A-тройка уже в live-плане.
/// </summary>
public sealed record QaFrameSelection(
    string QType,
    QueryPlan Plan,
    string PlanDescribe,
    string? AFrameId,
    AFrameType? Frame,
    bool HasMatch,
    /// <c>Frame</c> — засевной A-Фрейм (тиер-0), а не индуцированный из корпуса.
    bool FromSeed = false,
    bool AssembleEnabled = false,
    /// <summary>QType-free ключ семейства для засева/диагностики (A75).</summary>
    string? BootstrapFamily = null) {
    /// <summary>Подпись грани, как в D9 (A-ФРЕЙМ).</summary>
    public string? AFrameSignature => AFrameId;

    /// <summary>
    /// Shadow means the selection is recorded for tracing only and the live plan stays unchanged.
    /// </summary>
    public bool IsShadow => !AssembleEnabled;
}
