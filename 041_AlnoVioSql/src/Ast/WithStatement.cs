using AlnoVio.Sql.Syntax;

namespace AlnoVio.Sql.Ast;

/// <summary>
/// WITH [RECURSIVE] cte AS (...) [, cte2 AS (...)] <statement> — common table expression.
/// Span includes the entire form; Body is the following statement.
/// </summary>
public sealed record WithStatement(
    SourceSpan Span,
    IReadOnlyList<CommonTableExpression> Ctes,
    Statement Body,
    bool IsRecursive = false
) : Statement(Span);

/// <summary>
/// A single CTE: name [(col1, col2, ...)] AS (select).
/// </summary>
public sealed record CommonTableExpression(
    SourceSpan Span,
    NamePart Name,
    IReadOnlyList<NamePart> Columns,
    QueryExpression Body
) : SqlNode(Span);
