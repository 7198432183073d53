/*
 * Declares the abstract base for FROM-clause nodes, each carrying a SourceSpan, and a node for a
 * function call used as a table.
 */
using System.Collections.Generic;
using AlnoVio.Sql.Syntax;

namespace AlnoVio.Sql.Ast;

/// <summary>A FROM-clause table expression.</summary>
public abstract partial record TableReference(SourceSpan Span) : SqlNode(Span);

/// <summary>
/// Alias may be null, ColumnAliases holds any listed column names, and With is null unless an
/// OpenJsonColumn list is supplied.
/// </summary>
public sealed record FunctionTableReference(SourceSpan Span, FunctionCallExpression Call, NamePart? Alias, IReadOnlyList<NamePart> ColumnAliases, IReadOnlyList<OpenJsonColumn>? With = null) : TableReference(Span);
