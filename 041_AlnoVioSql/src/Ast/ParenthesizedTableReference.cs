/*
 * Node wrapping one inner table reference in parentheses, keeping its own source span.
 */
using AlnoVio.Sql.Syntax;

namespace AlnoVio.Sql.Ast;

public sealed record ParenthesizedTableReference(SourceSpan Span, TableReference Inner) : TableReference(Span);
