namespace Brabevex.Engine.Reason.QaFrames;

/// <summary>
/// Admissible slot declaration inside an <see cref="AFrameType"/> skeleton.
/// Each descriptor names the <see cref="AnswerSlotKind"/> expected at that ordinal
/// and may carry an optional admission <see cref="Condition"/> expression.
/// </summary>
/// <remarks>
/// <para>
/// Slot <c>Index</c> ties the descriptor to a dense zero-based position inside
/// the parent frame's <see cref="AFrameType.Slots"/> list; the frame renumbers
/// defensively so callers that compose descriptors out of order still land on a
/// canonical sequence.
/// </para>
/// <para>
/// <c>Condition</c> is string-typed and holds a compact admission predicate.
/// Empty / null conditions admit everything.
/// </para>
/// </remarks>
public sealed record AFrameSlotDescriptor(
    AnswerSlotKind Kind,
    int Index,
    string? Condition = null)
{
    /// <summary>Compatibility view of <see cref="Kind"/> as an <c>AFrameMoveKind</c>.</summary>
    public AFrameMoveKind MoveKind => AnswerSlotAlphabet.TryToMoveKind(Kind, out var m)
        ? m
        : (AFrameMoveKind)Kind;
}
