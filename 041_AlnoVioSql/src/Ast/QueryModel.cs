/*
 * Immutable records for a SELECT query: selected values with optional aliases, plus DISTINCT, TOP,
 * FROM, WHERE, GROUP BY and HAVING parts.
 */
using System.Collections.Generic;
using AlnoVio.Sql.Syntax;

namespace AlnoVio.Sql.Ast;

/// <summary>Common base for query expressions.</summary>
public abstract record QueryExpression(SourceSpan Span) : SqlNode(Span);

public sealed record SelectElement(SourceSpan Span, Expression Value, NamePart? Alias) : SqlNode(Span);

/// <summary>
/// Top, Where and Having are nullable, while From and GroupBy are lists.
/// </summary>
public sealed record SelectQuery(
    SourceSpan Span,
    IReadOnlyList<SelectElement> Elements,
    bool IsDistinct,
    Expression? Top,
    IReadOnlyList<TableReference> From,
    Expression? Where,
    IReadOnlyList<Expression> GroupBy,
    Expression? Having) : QueryExpression(Span);
