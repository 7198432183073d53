using System;
using AlnoVio.Sql.Syntax;

namespace AlnoVio.Sql.Ast;

// <summary><c>CAST(x AS T)</c> and, when <see cref="IsTry"/>, <c>TRY_CAST(x AS T)</c>.</summary>
[System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "Generated record constructor.")]
[GenerateRewriter]
public sealed record CastExpression(SourceSpan Span, Expression Operand, DataTypeReference TargetType, bool IsTry) : Expression(Span);
