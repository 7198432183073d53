using AlnoVio.Sql.Ast;

namespace AlnoVio.Sql.Binding;

public sealed record BoundAssignOp(string Name, BoundExpression Value) : BoundRoutineOp;
public sealed record BoundReturnOp(BoundExpression Value) : BoundRoutineOp;
/// <summary>
/// Then and Else hold nested op lists, so branches can contain further ifs and loops.
/// </summary>
public sealed record BoundIfOp(BoundExpression Condition, IReadOnlyList<BoundRoutineOp> Then, IReadOnlyList<BoundRoutineOp> Else) : BoundRoutineOp;
public sealed record BoundWhileOp(BoundExpression Condition, IReadOnlyList<BoundRoutineOp> Body) : BoundRoutineOp;
/// <summary>
/// Break carries no state, so one shared instance serves every loop; as a field-less record, a
/// newly created instance still compares equal to it.
/// </summary>
public sealed record BoundBreakOp : BoundRoutineOp { public static BoundBreakOp Instance { get; } = new(); }
public sealed record BoundContinueOp : BoundRoutineOp { public static BoundContinueOp Instance { get; } = new(); }

/// <summary>
/// A bound ORDER BY key inside a window's <c>OVER</c> clause.
/// </summary>
public readonly record struct BoundWindowSort(BoundExpression Value, SortDirection Direction);

/// <summary>
/// A bound window frame bound (UNBOUNDED PRECEDING / N PRECEDING / CURRENT ROW / etc.).
/// </summary>
public sealed record BoundWindowFrameBound(WindowFrameBoundKind Kind, BoundExpression? Offset);

/// <summary>
/// A bound window frame: ROWS or RANGE plus start/end bounds.
/// </summary>
public sealed record BoundWindowFrame(WindowFrameMode Mode, BoundWindowFrameBound Start, BoundWindowFrameBound End);
