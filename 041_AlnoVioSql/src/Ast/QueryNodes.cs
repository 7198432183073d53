/*
 * Records for compound query syntax: set operations combining two query expressions, and
 * parenthesized queries.
 */
using AlnoVio.Sql.Syntax;

namespace AlnoVio.Sql.Ast;

public sealed record SetOperationQuery(
    SourceSpan Span,
    SetOperator Operator,
    QueryExpression Left,
    QueryExpression Right,
    bool IsAll) : QueryExpression(Span);

public sealed record ParenthesizedQuery(SourceSpan Span, QueryExpression Inner) : QueryExpression(Span);
