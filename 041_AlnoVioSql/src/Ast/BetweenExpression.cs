using System;
using AlnoVio.Sql.Syntax;

namespace AlnoVio.Sql.Ast;

// <summary><c>operand [NOT] BETWEEN lower AND upper</c>.</summary>
[System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "Generated record constructor.")]
[GenerateRewriter]
public sealed record BetweenExpression(SourceSpan Span, Expression Operand, Expression Lower, Expression Upper, bool IsNegated) : Expression(Span);
