/*
 * Tree node for starting a transaction: its source span plus an optional name.
 */
namespace AlnoVio.Sql.Ast;

public sealed record BeginTransactionStatement(
    Syntax.SourceSpan Span,
    NamePart? Name) : Statement(Span);
