using AlnoVio.Sql.Syntax;

namespace AlnoVio.Sql.Ast;

/// <summary>COMMIT — ends the current transaction successfully.</summary>
public sealed record CommitStatement(
    SourceSpan Span,
    NamePart? Name
) : Statement(Span);

/// <summary>ROLLBACK [TO [SAVEPOINT] name] — undoes the transaction or a portion of it.</summary>
public sealed record RollbackStatement(
    SourceSpan Span,
    NamePart? Savepoint
) : Statement(Span);
