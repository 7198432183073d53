/*
 * Statement nodes of the SQL syntax tree, as immutable records that pass their source span down to
 * SqlNode.
 */
namespace AlnoVio.Sql.Ast;

using AlnoVio.Sql.Syntax;

public abstract record Statement(SourceSpan Span) : SqlNode(Span);

public sealed record SqlScript(SourceSpan Span, IReadOnlyList<Statement> Statements) : SqlNode(Span);

/// <summary>
/// ORDER BY, OFFSET and FETCH sit beside the query expression, not inside it; Offset and Fetch may
/// be null.
/// </summary>
public sealed record SelectStatement(
    SourceSpan Span,
    QueryExpression Query,
    IReadOnlyList<OrderByItem> OrderBy,
    Expression? Offset,
    Expression? Fetch) : Statement(Span);

/// <summary>
/// Wraps any statement, so explains can nest.
/// </summary>
public sealed record ExplainStatement(SourceSpan Span, Statement Statement) : Statement(Span);

public abstract record InsertSource(SourceSpan Span) : SqlNode(Span);
/// <summary>
/// Each inner list holds one row's values.
/// </summary>
public sealed record ValuesInsertSource(SourceSpan Span, IReadOnlyList<IReadOnlyList<Expression>> Rows) : InsertSource(Span);
public sealed record QueryInsertSource(SourceSpan Span, QueryExpression Query) : InsertSource(Span);

/// <summary>
/// Columns and Returning may be null; Returning defaults to null.
/// </summary>
public sealed record InsertStatement(
    SourceSpan Span,
    ObjectName Target,
    IReadOnlyList<NamePart>? Columns,
    InsertSource Source,
    IReadOnlyList<NamePart>? Returning = null) : Statement(Span);
