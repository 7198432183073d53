using System;
using AlnoVio.Sql.Syntax;

namespace AlnoVio.Sql.Ast;

// <summary>Window function call: <c>name(args) OVER (...)</c>.</summary>
[System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "Generated record constructor.")]
[GenerateRewriter]
public sealed record WindowFunctionExpression(SourceSpan Span, FunctionCallExpression Call, WindowSpec Over) : Expression(Span);
