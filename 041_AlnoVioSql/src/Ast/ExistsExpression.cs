using AlnoVio.Sql.Syntax;

namespace AlnoVio.Sql.Ast;

/// <summary>An EXISTS (subquery) expression.</summary>
public sealed record ExistsExpression(
    SourceSpan Span,
    QueryExpression Subquery,
    bool IsNegated) : Expression(Span);
