/*
 * Immutable syntax-tree records for procedural and schema statements, each passing its source span
 * to the Statement or SqlNode base record.
 */
using AlnoVio.Sql.Syntax;

namespace AlnoVio.Sql.Ast;

public sealed record ContinueStatement(SourceSpan Span) : Statement(Span);

public sealed record CreateProcedureStatement(
    SourceSpan Span,
    ObjectName Name,
    IReadOnlyList<RoutineParameter> Parameters,
    IReadOnlyList<Statement> Body) : Statement(Span);

/// <summary>
/// Unlike the other records here, an argument derives from SqlNode rather than Statement, and its
/// Name may be null.
/// </summary>
public sealed record ExecuteArgument(
    SourceSpan Span,
    string? Name,
    Expression Value) : SqlNode(Span);

public sealed record ExecuteStatement(
    SourceSpan Span,
    ObjectName Name,
    IReadOnlyList<ExecuteArgument> Arguments) : Statement(Span);

public sealed record ExecuteDynamicStatement(SourceSpan Span, Expression Sql) : Statement(Span);

public sealed record CreateIndexStatement(
    SourceSpan Span,
    NamePart Name,
    ObjectName Target,
    bool IsUnique,
    IReadOnlyList<IndexColumn> Columns,
    IReadOnlyList<SqlOption> Options) : Statement(Span);

/// <summary>
/// StartWith and IncrementBy default to 1 when the constructor omits them.
/// </summary>
public sealed record CreateSequenceStatement(
    SourceSpan Span,
    ObjectName Name,
    long StartWith = 1,
    long IncrementBy = 1) : Statement(Span);
