namespace AlnoVio.Sql.Ast;

/// <summary>SET @x = expr;</summary>
public sealed record AssignmentStatement(Syntax.SourceSpan Span, string Target, Expression Value) : Statement(Span);
