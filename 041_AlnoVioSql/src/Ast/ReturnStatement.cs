namespace AlnoVio.Sql.Ast;

/// <summary>RETURN [expr];.</summary>
public sealed record ReturnStatement(Syntax.SourceSpan Span, Expression Value) : Statement(Span);
