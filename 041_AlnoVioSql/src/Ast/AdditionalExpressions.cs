/*
 * Syntax-tree records for further expressions: a subquery used as one value, with optional
 * ordering and paging, a collation applied to an operand, an explicitly parenthesized expression,
 * and a data type reference with integer size arguments.
 */
using System.Collections.Generic;
using AlnoVio.Sql.Syntax;

namespace AlnoVio.Sql.Ast;

/// <summary>
/// OrderBy, Offset and Fetch default to null, so a bare subquery needs only its span and query.
/// </summary>
public sealed record ScalarSubqueryExpression(
    SourceSpan Span,
    QueryExpression Query,
    IReadOnlyList<OrderByItem>? OrderBy = null,
    Expression? Offset = null,
    Expression? Fetch = null) : Expression(Span);

public sealed record CollateExpression(
    SourceSpan Span,
    Expression Operand,
    NamePart Collation) : Expression(Span);

public sealed record ParenthesizedExpression(SourceSpan Span, Expression Inner) : Expression(Span);

/// <summary>
/// A size written as MAX is stored in Arguments as the Max value.
/// </summary>
public sealed record DataTypeReference(
    SourceSpan Span,
    ObjectName Name,
    IReadOnlyList<int> Arguments) : SqlNode(Span)
{
    /// <summary>Marks <c>MAX</c>, the unbounded string/binary length form.</summary>
    public const int Max = -1;
}
