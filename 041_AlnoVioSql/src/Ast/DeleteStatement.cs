/*
 * Tree node for a delete: target, optional alias, FROM table list, optional filter.
 */
namespace AlnoVio.Sql.Ast;

public sealed record DeleteStatement(
    Syntax.SourceSpan Span,
    ObjectName Target,
    NamePart? Alias,
    IReadOnlyList<TableReference> From,
    Expression? Where) : Statement(Span);
