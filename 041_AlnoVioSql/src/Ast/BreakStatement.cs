namespace AlnoVio.Sql.Ast;

/// <summary>BREAK; — exits the innermost enclosing WHILE.</summary>
public sealed record BreakStatement(Syntax.SourceSpan Span) : Statement(Span);
