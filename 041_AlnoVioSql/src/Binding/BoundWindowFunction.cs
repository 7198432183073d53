namespace AlnoVio.Sql.Binding;

using System.Collections.Generic;
using AlnoVio.Sql.Syntax;
using AlnoVio.Sql.Types;

/// <summary>A window-function call: <c>f(arg) OVER (PARTITION BY ... ORDER BY ... frame)</c>.</summary>
public sealed record BoundWindowFunction(
    SourceSpan Span,
    SqlType Type,
    BuiltInFunction Function,
    BoundExpression Argument,
    IReadOnlyList<BoundExpression> PartitionBy,
    IReadOnlyList<BoundWindowSort> OrderBy,
    BoundWindowFrame? Frame = null
) : BoundExpression(Span, Type);

/// <summary>An aggregate call.</summary>
public sealed record BoundAggregate(
    SourceSpan Span,
    SqlType Type,
    BuiltInFunction Function,
    BoundExpression Argument,
    bool IsDistinct
) : BoundExpression(Span, Type);

/// <summary>A reference to a column slot in the current row (a flattened source column).</summary>
public sealed record BoundSlotReference(SourceSpan Span, SqlType Type, int Slot) : BoundExpression(Span, Type);

/// <summary>A subquery used as an expression.</summary>
public sealed record BoundSubquery(
    SourceSpan Span,
    SqlType Type,
    SubqueryKind Kind,
    BoundSelect Query,
    BoundExpression? Operand,
    bool IsNegated
) : BoundExpression(Span, Type);
