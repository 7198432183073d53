namespace AlnoVio.Sql.Ast;

/// <summary>
/// One <c>WHEN ... THEN</c> clause of a <c>MERGE</c> statement. For an insert action,
/// <see cref="Columns"/> holds the target columns bound to the parallel
/// <see cref="Values"/>; for an update action, <see cref="Assignments"/> holds the SET list.
/// </summary>
public sealed record MergeClause(
    Syntax.SourceSpan Span,
    MergeMatch Match,
    MergeActionKind Action,
    IReadOnlyList<SetClause> Assignments,
    IReadOnlyList<NamePart> Columns,
    IReadOnlyList<Expression> Values,
    Expression? AndPredicate = null) : SqlNode(Span);
