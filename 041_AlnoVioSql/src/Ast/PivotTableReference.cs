/*
 * Nodes for a pivot: an aggregate call over Source, spread by values of PivotColumn, under a
 * required alias.
 */
using System.Collections.Generic;
using AlnoVio.Sql.Syntax;

namespace AlnoVio.Sql.Ast;

/// <summary>PIVOT(agg(v) FOR col IN (...)) AS alias.</summary>
public sealed record PivotTableReference(SourceSpan Span, TableReference Source, FunctionCallExpression Aggregate, ObjectName PivotColumn, IReadOnlyList<PivotValue> Values, NamePart Alias) : TableReference(Span);
/// <summary>
/// Each pivot value keeps its expression alongside a separate ColumnName string.
/// </summary>
public sealed record PivotValue(SourceSpan Span, Expression Value, string ColumnName) : SqlNode(Span);
