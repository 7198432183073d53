namespace Brabevex.Engine.Reason.QaFrames;

/// <summary>
/// One move in a move-and-settle composition.
/// </summary>
/// <param name="Kind">The generative operator this move applies.</param>
/// <param name="Index">The graph/lexicon index the operator works over.</param>
/// <param name="StepNumber">1-based position of this move in its frame
/// type's sequence — recorded so a trace shows which position produced
/// each value.</param>
public sealed record AFrameMove(AFrameMoveKind Kind, int Index, int StepNumber = 0);

/// <summary>
/// One executed move — what it did, and how it ended.
/// </summary>
/// <param name="Content">The content this move's operator produced, or
/// <c>null</c> where the move produced none (for example when
/// <paramref name="Status"/> is <see cref="AFrameMoveStatus.Failed"/>).</param>
public sealed record AFrameMoveResult(
    AFrameMove Move,
    string? Content,
    AFrameMoveStatus Status);
