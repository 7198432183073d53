using System.Collections.Immutable;
using AlnoVio.Sql.Ast;
using AlnoVio.Sql.Catalog;
using AlnoVio.Sql.Syntax;
using AlnoVio.Sql.Types;

namespace AlnoVio.Sql.Binding;

public sealed partial class Binder
{
    private List<BoundSource> CurrentSources => _scope.Sources;

    private List<BoundExpression> CurrentJoinConditions => _scope.JoinConditions;

    /// <summary>The rules for putting an aggregate somewhere, decided from the bound parts instead of piecemeal while the syntax was being walked.</summary>
    // WHERE, join conditions and GROUP BY keys may not contain an aggregate,
    // and each rejection names its clause. ON conditions are checked too,
    // because they are filters over the same pre-aggregation rows even though
    // a join is part of the FROM list.
    private void ValidateAggregation(
        IReadOnlyList<BoundOutputColumn> outputs,
        IReadOnlyList<BoundExpression>? groupBy,
        BoundExpression? where,
        BoundExpression? having)
    {
        if (where is not null)
        {
            RejectAggregates(where, "a WHERE clause",
                "it runs before rows are grouped — use HAVING");
        }
        foreach (var join in CurrentJoinConditions)
        {
            RejectAggregates(join, "a join condition",
                "it runs before rows are grouped");
        }

        if (groupBy is not null)
        {
            foreach (var key in groupBy)
            {
                RejectAggregates(key, "a GROUP BY key",
                    "the keys are what define the groups");
            }
        }

        // Every aggregate in the select list and in HAVING is checked. COUNT(SUM(MAX(x)))
        // therefore reports both COUNT and SUM, because each has another aggregate inside its
        // argument.
        foreach (var aggregate in Aggregates(outputs, having))
        {
            if (BoundTree.ContainsAggregate(aggregate.Argument))
            {
                Report(
                    SqlErrorCode.AggregateNotAllowed,
                    aggregate.Span,
                    $"{aggregate.Function} contains another aggregate, and this query declares one level " +
                    "of grouping — write the inner one as a subquery");
            }
        }

        // A query with no GROUP BY, no HAVING and no aggregate in its outputs is not grouped, so
        // its bare columns need no check.
        if (groupBy is null && having is null
            && !outputs.Any(output => BoundTree.ContainsAggregate(output.Value)))
        {
            return;
        }

        // Without GROUP BY the whole input is one group with no keys. SELECT a, COUNT(*) reports
        // 'a', while SELECT COUNT(*) passes.
        var keys = groupBy ?? Array.Empty<BoundExpression>();
        foreach (var output in outputs)
        {
            RequireGroupedOrAggregated(output.Value, keys, "the select list");
        }
        if (having is not null)
        {
            RequireGroupedOrAggregated(having, keys, "HAVING");
        }
    }

    private static IEnumerable<BoundAggregate> Aggregates(
        IReadOnlyList<BoundOutputColumn> outputs, BoundExpression? having)
    {
        foreach (var output in outputs)
        {
            foreach (var aggregate in BoundTree.DescendantsAndSelf(output.Value).OfType<BoundAggregate>())
                yield return aggregate;
        }

        if (having is null)
            yield break;
        foreach (var aggregate in BoundTree.DescendantsAndSelf(having).OfType<BoundAggregate>())
            yield return aggregate;
    }

    /// <summary>
    /// Each aggregate found gets its own diagnostic, so two aggregates in one WHERE give two
    /// errors.
    /// </summary>
    private void RejectAggregates(BoundExpression expression, string clause, string why)
    {
        foreach (var aggregate in BoundTree.DescendantsAndSelf(expression).OfType<BoundAggregate>())
        {
            Report(
                SqlErrorCode.AggregateNotAllowed,
                aggregate.Span,
                $"{aggregate.Function} cannot appear in {clause}, because {why}");
        }
    }

    /// <summary>
    /// Every column of a grouped query must be a grouping key or sit inside an
    /// aggregate, because a group of many rows has no single value for a
    /// column that is neither.
    /// </summary>
    // A bare column is reported with its name because that is what the fix
    // is: either add it to the GROUP BY list or put it inside an aggregate. A
    // JSON path is reported the same way unless it reads from a key; any
    // other expression is checked through its children.
    private void RequireGroupedOrAggregated(
        BoundExpression expression, IReadOnlyList<BoundExpression> keys, string clause)
    {
        // Keys are matched before anything else. An expression equal to a whole key, such as a + 1
        // grouped by a + 1, passes without its column being checked on its own.
        foreach (var key in keys)
        {
            if (BoundTree.Equivalent(key, expression))
                return;
        }

        // An aggregate's argument is not walked, because the columns inside it are folded across
        // the group.
        if (expression is BoundAggregate)
            return;

        if (expression is BoundColumn column)
        {
            Report(
                SqlErrorCode.ColumnNotGrouped,
                expression.Span,
                $"'{column.Column.Name}' appears in {clause} of a grouped query without being aggregated " +
                "or named in GROUP BY, and a group of many rows has no single value for it");
            return;
        }

        if (expression is BoundJsonAccess
            && !BoundTree.DescendantsAndSelf(expression).Any(node => keys.Any(key => BoundTree.Equivalent(key, node))))
        {
            Report(
                SqlErrorCode.ColumnNotGrouped,
                expression.Span,
                "this path appears in " + clause +
                " of a grouped query without being aggregated or named in GROUP BY, and a group of many rows has no single value for it");
            return;
        }

        // A childless expression that is neither a column nor a path reports nothing here.
        foreach (var child in BoundTree.Children(expression))
            RequireGroupedOrAggregated(child, keys, clause);
    }
}
