/*
 * Tree nodes for an update: a single assignment pairing a target expression with a value, and the
 * statement itself.
 */
namespace AlnoVio.Sql.Ast;

public sealed record SetClause(Syntax.SourceSpan Span, Expression Target, Expression Value) : SqlNode(Span);

/// <summary>
/// Where and Returning are nullable, and Returning defaults to null when omitted.
/// </summary>
public sealed record UpdateStatement(
    Syntax.SourceSpan Span,
    ObjectName Target,
    NamePart? Alias,
    IReadOnlyList<SetClause> Assignments,
    IReadOnlyList<TableReference> From,
    Expression? Where,
    IReadOnlyList<NamePart>? Returning = null)
    : Statement(Span);
