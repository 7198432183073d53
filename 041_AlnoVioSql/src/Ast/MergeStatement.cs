using AlnoVio.Sql.Syntax;

namespace AlnoVio.Sql.Ast;

/// <summary>
/// MERGE statement:
/// <code>
/// MERGE INTO target [AS alias]
/// USING source
/// ON condition
/// { WHEN ... }
/// </code>
/// </summary>
public sealed record MergeStatement(
    SourceSpan Span,
    ObjectName Target,
    NamePart? TargetAlias,
    TableReference Source,
    Expression Condition,
    IReadOnlyList<MergeClause> Clauses
) : Statement(Span);
