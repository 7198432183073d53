using AlnoVio.Sql.Syntax;

namespace AlnoVio.Sql.Ast;

/// <summary>An IN expression, either against a literal list or a subquery.</summary>
public sealed record InExpression(
    SourceSpan Span,
    Expression Operand,
    IReadOnlyList<Expression>? Values,
    QueryExpression? Subquery,
    bool IsNegated) : Expression(Span);
