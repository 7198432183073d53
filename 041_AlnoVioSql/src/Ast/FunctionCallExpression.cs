using System;
using System.Collections.Generic;
using AlnoVio.Sql.Syntax;

namespace AlnoVio.Sql.Ast;

// <summary>Function invocation: <c>name(args)</c> and aggregates like <c>COUNT(DISTINCT x)</c>.</summary>
[System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "Generated record constructor.")]
[GenerateRewriter]
public sealed record FunctionCallExpression(SourceSpan Span, ObjectName Name, IReadOnlyList<Expression> Arguments, bool IsDistinct = false) : Expression(Span);
