namespace AlnoVio.Sql.Binding;

using AlnoVio.Sql.Ast;
using AlnoVio.Sql.Syntax;
using AlnoVio.Sql.Types;

/// <summary>Bound unary operator: <c>-x</c>, <c>NOT x</c>.</summary>
public sealed record BoundUnary(SourceSpan Span, SqlType Type, UnaryOperator Operator, BoundExpression Operand) : BoundExpression(Span, Type);

/// <summary>Explicit, <c>TRY_CAST</c>, or implicit-coercion node.</summary>
public sealed record BoundConversion(SourceSpan Span, SqlType Type, BoundExpression Operand, bool IsImplicit, bool IsTry) : BoundExpression(Span, Type);

/// <summary>One arm of a bound <c>CASE</c>.</summary>
public readonly record struct BoundCaseArm(BoundExpression When, BoundExpression Then);

/// <summary>Bound <c>CASE</c> expression.</summary>
public sealed record BoundCase(SourceSpan Span, SqlType Type, IReadOnlyList<BoundCaseArm> Arms, BoundExpression? Else) : BoundExpression(Span, Type);

/// <summary>Bound <c>IS [NOT] NULL</c>.</summary>
public sealed record BoundIsNull(SourceSpan Span, SqlType Type, BoundExpression Operand, bool IsNegated) : BoundExpression(Span, Type);

/// <summary>Bound <c>[NOT] IN</c>.</summary>
public sealed record BoundIn(SourceSpan Span, SqlType Type, BoundExpression Operand, IReadOnlyList<BoundExpression> Values, bool IsNegated) : BoundExpression(Span, Type);

/// <summary>Bound <c>[NOT] LIKE</c>.</summary>
public sealed record BoundLike(SourceSpan Span, SqlType Type, BoundExpression Operand, BoundExpression Pattern, BoundExpression? Escape, bool IsNegated) : BoundExpression(Span, Type);
