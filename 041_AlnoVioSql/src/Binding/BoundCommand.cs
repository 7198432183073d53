using AlnoVio.Sql.Catalog;
using AlnoVio.Sql.Syntax;

namespace AlnoVio.Sql.Binding;

/// <summary>
/// Rows holds one bound expression list per inserted row. With a Query source it holds at most one
/// list: the values of the default and identity columns that follow the query's columns.
/// </summary>
public sealed record BoundInsert(
    SourceSpan Span,
    CatalogTable Target,
    IReadOnlyList<CatalogColumn> Columns,
    IReadOnlyList<IReadOnlyList<BoundExpression>> Rows,
    BoundSelect? Query,
    IReadOnlyList<CatalogColumn>? Returning = null)
    : BoundCommand(Span);

/// <summary>
/// The rows to change are picked by a bound select, not a separate predicate.
/// </summary>
public sealed record BoundUpdate(
    SourceSpan Span,
    CatalogTable Target,
    BoundSelect Rows,
    IReadOnlyList<BoundAssignment> Assignments,
    IReadOnlyList<CatalogColumn>? Returning = null)
    : BoundCommand(Span);

public sealed record BoundDelete(
    SourceSpan Span,
    CatalogTable Target,
    BoundSelect Rows)
    : BoundCommand(Span);
