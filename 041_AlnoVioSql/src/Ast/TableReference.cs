/*
 * Records for table sources in the syntax tree: a named table with optional alias and temporal
 * clause, a table derived from a query with column aliases, and an OPENJSON column definition.
 */
using System.Collections.Generic;
using AlnoVio.Sql.Syntax;

namespace AlnoVio.Sql.Ast;

public abstract partial record TableReference;

public sealed record NamedTableReference(
    SourceSpan Span,
    ObjectName Name,
    NamePart? Alias,
    TemporalClause? Temporal) : TableReference(Span);

/// <summary>
/// OrderBy, Offset and Fetch default to null, so callers can leave them out.
/// </summary>
public sealed record DerivedTableReference(
    SourceSpan Span,
    QueryExpression Query,
    NamePart? Alias,
    IReadOnlyList<NamePart> ColumnAliases,
    IReadOnlyList<OrderByItem>? OrderBy = null,
    Expression? Offset = null,
    Expression? Fetch = null) : TableReference(Span);

public sealed record OpenJsonColumn(
    SourceSpan Span,
    NamePart Name,
    DataTypeReference Type,
    string? Path) : SqlNode(Span);
