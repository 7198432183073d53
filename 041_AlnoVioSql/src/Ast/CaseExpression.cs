using System;
using System.Collections.Generic;
using AlnoVio.Sql.Syntax;

namespace AlnoVio.Sql.Ast;

// <summary>A <c>WHEN &lt;cond&gt; THEN &lt;value&gt;</c> arm of a searched CASE.</summary>
[System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "Generated record constructor.")]
[GenerateRewriter]
public sealed record CaseArm(SourceSpan Span, Expression When, Expression Then) : SqlNode(Span);

// <summary>CASE expression. <see cref="Operand"/> is set for the simple form (<c>CASE x WHEN 1 THEN ...</c>) and <c>null</c> for the searched form (<c>CASE WHEN x = 1 THEN ...</c>).</summary>
[System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "Generated record constructor.")]
[GenerateRewriter]
public sealed record CaseExpression(SourceSpan Span, Expression? Operand, IReadOnlyList<CaseArm> Arms, Expression? Else) : Expression(Span);
