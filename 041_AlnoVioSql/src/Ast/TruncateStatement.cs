using AlnoVio.Sql.Syntax;

namespace AlnoVio.Sql.Ast;

/// <summary>
/// TRUNCATE a table.
/// </summary>
public sealed record TruncateStatement(
    SourceSpan Span,
    ObjectName Name
) : Statement(Span);
