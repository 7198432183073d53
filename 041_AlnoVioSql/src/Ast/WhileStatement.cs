namespace AlnoVio.Sql.Ast;

/// <summary>WHILE cond &lt;single statement or BEGIN...END&gt;.</summary>
public sealed record WhileStatement(
    Syntax.SourceSpan Span,
    Expression Condition,
    IReadOnlyList<Statement> Body) : Statement(Span);
