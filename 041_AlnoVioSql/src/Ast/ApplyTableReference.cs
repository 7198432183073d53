/*
 * Immutable FROM-clause node that pairs Left and Right sources under an APPLY, flagged by IsOuter.
 */
using AlnoVio.Sql.Syntax;

namespace AlnoVio.Sql.Ast;

public sealed record ApplyTableReference(SourceSpan Span, bool IsOuter, TableReference Left, TableReference Right) : TableReference(Span);
