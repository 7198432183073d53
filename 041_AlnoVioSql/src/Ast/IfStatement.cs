namespace AlnoVio.Sql.Ast;

/// <summary>IF cond &lt;single statement or BEGIN...END&gt; [ELSE &lt;...&gt;].</summary>
public sealed record IfStatement(
    Syntax.SourceSpan Span,
    Expression Condition,
    IReadOnlyList<Statement> Then,
    IReadOnlyList<Statement>? Else) : Statement(Span);
