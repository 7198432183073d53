namespace AlnoVio.Sql.Ast;

using AlnoVio.Sql.Syntax;

/// <summary>
/// Represents a window frame boundary.
/// </summary>
/// <param name="Kind">The frame-boundary kind.</param>
/// <param name="Offset">The optional row or range offset expression.</param>
public sealed record WindowFrameBound(SourceSpan Span, WindowFrameBoundKind Kind, Expression? Offset)
    : SqlNode(Span);

/// <summary>
/// Represents a window frame clause.
/// </summary>
/// <param name="Mode">The frame mode.</param>
/// <param name="Start">The starting boundary.</param>
/// <param name="End">The ending boundary.</param>
public sealed record WindowFrame(SourceSpan Span, WindowFrameMode Mode, WindowFrameBound Start, WindowFrameBound? End)
    : SqlNode(Span);

/// <summary>
/// Represents an inline window specification used by a window function call.
/// </summary>
/// <param name="PartitionBy">Optional partition expressions.</param>
/// <param name="OrderBy">Optional ordering items.</param>
/// <param name="Frame">Optional frame clause.</param>
public sealed record WindowSpec(
    SourceSpan Span,
    IReadOnlyList<Expression> PartitionBy,
    IReadOnlyList<OrderByItem> OrderBy,
    WindowFrame? Frame = null) : SqlNode(Span);
