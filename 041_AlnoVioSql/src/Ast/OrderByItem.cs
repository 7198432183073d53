using AlnoVio.Sql.Syntax;

namespace AlnoVio.Sql.Ast;

/// <summary>
/// One <c>ORDER BY</c> element - selector expression plus an optional direction.
/// </summary>
public sealed record OrderByItem(SourceSpan Span, Expression Value, SortDirection Direction) : SqlNode(Span);
