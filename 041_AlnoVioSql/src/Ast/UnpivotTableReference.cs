using AlnoVio.Sql.Syntax;

namespace AlnoVio.Sql.Ast;

/// <summary>
/// Unpivot form: <c>UNPIVOT ( valueCol FOR nameCol IN ( col1, col2, ... ) ) AS alias</c>.
/// Each <paramref name="Columns"/> entry becomes a row: e.g. taking rows of a sales table
/// with month columns Jan, Feb, Mar into one row per (id, month, value).
/// </summary>
public sealed record UnpivotTableReference(
    SourceSpan Span,
    TableReference Source,
    NamePart ValueColumn,
    NamePart NameColumn,
    IReadOnlyList<NamePart> Columns,
    NamePart Alias) : TableReference(Span);
