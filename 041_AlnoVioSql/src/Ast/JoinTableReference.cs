/*
 * Node joining two table references by a JoinKind, with a required Condition expression.
 */
using AlnoVio.Sql.Syntax;

namespace AlnoVio.Sql.Ast;

public sealed record JoinTableReference(SourceSpan Span, JoinKind Kind, TableReference Left, TableReference Right, Expression Condition) : TableReference(Span);
