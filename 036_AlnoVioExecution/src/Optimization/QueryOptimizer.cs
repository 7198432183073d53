using AlnoVio.Sql.Binding;
using AlnoVio.Values;

namespace AlnoVio.Execution.Optimization;

/// <summary>
/// This query optimizer is a rule-based rewriter (canonicalization front-end).
/// It runs rewrite passes over the bound tree, each applying the rules of <see cref="ExpressionNormalizer"/>.
///
/// <para>
/// <b>What this does not choose.</b> It has no cost model, and it neither ranks nor swaps plans. Every
/// rewrite pass reduces the tree toward a normal form, so there is no decision here to get backwards. The
/// choices of which plan to execute and which index to use are made later, from
/// <see cref="TableStatistics"/> and the catalog, against the fully-shaped plan.
/// </para>
///
/// <para>
/// <b>It never returns less correct than what it was handed.</b> The rules are equivalences, so turning
/// normalization off gives an identical result.
/// </para>
/// </summary>
public sealed class QueryOptimizer
{
    /// <summary>
    /// Caps the fixpoint loop below. If the rules keep producing a new tree on every pass, the loop
    /// stops after four passes and the last rewrite is what gets returned.
    /// </summary>
    private const int MaxPasses = 4;

    private readonly PathDictionary _paths;

    public QueryOptimizer(PathDictionary paths)
    {
        _paths = paths;
    }

    /// <summary>
    /// Optimizes a bound statement, returning it unchanged where no rule applies. The input is never mutated;
    /// a rewritten node is a replacement plus untouched children.
    /// </summary>
    public BoundStatement Optimize(BoundStatement statement)
    {
        ArgumentNullException.ThrowIfNull(statement);
        // A statement without a command goes back as-is, and its ORDER BY is not visited either.
        if (statement.Command is null)
        {
            return statement;
        }
        BoundCommand command = statement.Command;

        // Passes repeat until no rule applies, up to MaxPasses.
        for (var pass = 0; pass < MaxPasses; pass++)
        {
            BoundCommand rewritten = Rewrite(command);
            // The fixpoint test is reference identity. Every rewriter below hands back the very
            // instance it received when nothing under it changed. A helper that rebuilt a node
            // unconditionally would make every pass look changed, so all four passes would always
            // run.
            if (ReferenceEquals(rewritten, command))
            {
                break;
            }
            command = rewritten;
        }

        // `ORDER BY` lives on the statement rather than inside the command, so it is rewritten here.
        IReadOnlyList<BoundSortKey>? orderBy = RewriteSortKeys(statement.OrderBy);
        return ReferenceEquals(command, statement.Command) && orderBy is null
            ? statement
            : statement with { Command = command, OrderBy = orderBy ?? statement.OrderBy };
    }

    /// <summary>
    /// A fresh normalizer for one pass. The subquery rewriter it carries has to reach the normalizer
    /// itself, and a single captured local is the small, obvious way of doing that.
    /// </summary>
    private ExpressionNormalizer NewNormalizer()
    {
        // The normalizer is declared before it is constructed so that the lambda can capture it.
        // The lambda only runs during a Visit, after the assignment, so it never sees null.
        ExpressionNormalizer? normalizer = null;
        // A BoundSelect handed to RewriteQuery goes through RewriteSelect, which only ever returns
        // a BoundSelect, so the cast holds.
        normalizer = new ExpressionNormalizer(_paths)
        {
            // A subquery is rewritten through the same query walk, so the rebuilt select is
            // written back into the bound tree.
            RewriteSubquery = query => (BoundSelect)RewriteQuery(query, normalizer),
        };
        return normalizer;
    }

    // ---- the walk ---------------------------------------------------------------------------------------

    private BoundCommand Rewrite(BoundCommand command)
    {
        ExpressionNormalizer normalizer = NewNormalizer();
        return command switch
        {
            BoundQuery query => RewriteQuery(query, normalizer),
            BoundInsert insert => RewriteInsert(insert, normalizer),
            BoundUpdate update => RewriteUpdate(update, normalizer),
            BoundDelete delete => RewriteDelete(delete, normalizer),
            _ => command, // DDL binds no row-shaped expression.
        };
    }

    /// <summary>
    /// Returns null both for absent keys and for keys that needed no rewriting. Callers treat null
    /// as "keep the original list".
    /// </summary>
    private IReadOnlyList<BoundSortKey>? RewriteSortKeys(IReadOnlyList<BoundSortKey>? keys)
    {
        if (keys is null)
        {
            return null;
        }
        ExpressionNormalizer normalizer = NewNormalizer();
        List<BoundSortKey>? rewritten = null;
        for (var i = 0; i < keys.Count; i++)
        {
            BoundExpression? value = keys[i].Value;
            if (value is null) // a positional key carries none.
            {
                // Before the first change there is no copy to append to. The untouched prefix is
                // copied in once a later key changes.
                rewritten?.Add(keys[i]);
                continue;
            }
            BoundExpression next = normalizer.Visit(value);
            if (rewritten is not null || !ReferenceEquals(next, value))
            {
                // Copy-on-first-change: the first changed key at index i copies keys 0..i-1, and
                // every later key is appended whether it changed or not. For keys [a, b, c] with
                // only b changing, the result is [a], then b', then c.
                rewritten ??= [.. keys.Take(i)];
                rewritten.Add(keys[i] with { Value = next });
            }
        }
        return rewritten;
    }

    /// <summary>
    /// A query expression is either a <see cref="BoundSelect"/> (a leaf) or a
    /// <see cref="BoundSetOperation"/> over two of them  and each of those may itself be a set
    /// operation, so the walk recurses on the tag instead of pattern-matching a flat shape.
    /// </summary>
    private static BoundQuery RewriteQuery(BoundQuery query, ExpressionNormalizer normalizer)
    {
        return query switch
        {
            BoundSelect select => RewriteSelect(select, normalizer),
            BoundSetOperation operation => Rebuild(operation,
                RewriteQuery(operation.Left, normalizer),
                RewriteQuery(operation.Right, normalizer)),
            _ => query,
        };
    }

    private static BoundQuery Rebuild(BoundSetOperation operation, BoundQuery left, BoundQuery right)
    {
        return ReferenceEquals(left, operation.Left) && ReferenceEquals(right, operation.Right)
            ? operation
            : operation with { Left = left, Right = right };
    }

    private static BoundQuery RewriteSelect(BoundSelect select, ExpressionNormalizer normalizer)
    {
        List<BoundOutputColumn>? outputs = RewriteOutputs(select.Outputs, normalizer);
        List<BoundExpression>? joinConditions = RewriteAll(select.JoinConditions, normalizer);

        BoundExpression? where = Rewrite(select.Where, normalizer);
        // GroupBy may be null, unlike Outputs and JoinConditions. A null here and a null from
        // RewriteAll both mean "unchanged".
        List<BoundExpression>? groupBy = select.GroupBy is null ? null : RewriteAll(select.GroupBy, normalizer);
        BoundExpression? having = Rewrite(select.Having, normalizer);

        // The `TOP <limit>` expression is normalized like any other slot.
        BoundExpression? top = Rewrite(select.Top, normalizer);

        BoundFromItem? from = select.From is null ? null : RewriteFrom(select.From, normalizer);
        // The list slots report a change by being non-null, following the RewriteAll and
        // RewriteOutputs contract. The single slots report it by reference inequality, and a null
        // slot compared with null counts as unchanged.
        var changed = !ReferenceEquals(from, select.From)
                      || outputs is not null || joinConditions is not null
                      || !ReferenceEquals(where, select.Where)
                      || groupBy is not null || !ReferenceEquals(having, select.Having) || !ReferenceEquals(top, select.Top);
        if (!changed)
        {
            return select;
        }

        BoundSelect result = select with
        {
            Outputs = outputs ?? select.Outputs,
            JoinConditions = joinConditions ?? select.JoinConditions,
            GroupBy = groupBy ?? select.GroupBy,
            Where = where,
            Having = having,
            Top = top,
            From = from,
        };

        return result;
    }

    /// <summary>
    /// Rewrites the join conditions through the tree. Only <c>ON</c> conditions ride the
    /// node  a comma-join keeps its predicate in <c>WHERE</c>, which the select arm above
    /// already covers.
    /// </summary>
    private static BoundFromItem RewriteFrom(BoundFromItem item, ExpressionNormalizer normalizer)
    {
        // Only joins carry expressions to rewrite. Any other from-item is returned as the same
        // instance.
        if (item is not BoundJoin join)
        {
            return item;
        }

        BoundFromItem left = RewriteFrom(join.Left, normalizer);
        BoundFromItem right = RewriteFrom(join.Right, normalizer);
        BoundExpression? condition = Rewrite(join.Condition, normalizer);
        return ReferenceEquals(left, join.Left) && ReferenceEquals(right, join.Right)
            && ReferenceEquals(condition, join.Condition)
            ? join
            : new BoundJoin(join.Kind, left, right, condition);
    }

    private static BoundCommand RewriteInsert(BoundInsert insert, ExpressionNormalizer normalizer)
    {
        // `INSERT ... SELECT` carries a query expression, which is rewritten like any other query.
        BoundSelect? rewrittenQuery = insert.Query is null ? null : (BoundSelect)RewriteQuery(insert.Query, normalizer);
        List<IReadOnlyList<BoundExpression>>? rows = null;
        for (var i = 0; i < insert.Rows.Count; i++)
        {
            // Same copy-on-first-change scheme as RewriteAll, applied one VALUES row at a time.
            List<BoundExpression>? values = RewriteAll(insert.Rows[i], normalizer);
            if (rows is not null || values is not null)
            {
                rows ??= [.. insert.Rows.Take(i)];

                // A row that needed no rewriting is carried by reference, rather than rebuilt through
                // a fresh list or a divergent fast path.
                rows.Add(values ?? insert.Rows[i]);
            }
        }
        return rows is not null || !ReferenceEquals(rewrittenQuery, insert.Query)
            ? insert with { Rows = rows ?? insert.Rows, Query = rewrittenQuery }
            : insert;
    }

    private static BoundCommand RewriteUpdate(BoundUpdate update, ExpressionNormalizer normalizer)
    {
        // The rows an UPDATE touches are a select, so its filter is normalized by the same query
        // walk.
        BoundSelect rows = (BoundSelect)RewriteQuery(update.Rows, normalizer);
        List<BoundAssignment>? assignments = null;
        for (var i = 0; i < update.Assignments.Count; i++)
        {
            // Only the value is rewritten. The assignment's target is carried over by the `with`
            // copy.
            BoundExpression value = normalizer.Visit(update.Assignments[i].Value);
            if (assignments is not null || !ReferenceEquals(value, update.Assignments[i].Value))
            {
                assignments ??= [.. update.Assignments.Take(i)];
                assignments.Add(update.Assignments[i] with { Value = value });
            }
        }
        return assignments is not null || !ReferenceEquals(rows, update.Rows)
            ? update with { Rows = rows, Assignments = assignments ?? update.Assignments }
            : update;
    }

    private static BoundCommand RewriteDelete(BoundDelete delete, ExpressionNormalizer normalizer)
    {
        var rows = (BoundSelect)RewriteQuery(delete.Rows, normalizer);
        return ReferenceEquals(rows, delete.Rows) ? delete : delete with { Rows = rows };
    }

    /// <summary>
    /// A null slot comes back as null, so the callers' reference checks treat it as unchanged.
    /// </summary>
    private static BoundExpression? Rewrite(BoundExpression? expression, ExpressionNormalizer normalizer)
    {
        return expression is null ? null : normalizer.Visit(expression);
    }

    /// <summary>
    /// Rewrites a list, returning the new list only when something under it changed  so
    /// the common no-op case allocates nothing.
    /// </summary>
    private static List<BoundExpression>? RewriteAll(
        IReadOnlyList<BoundExpression> expressions,
        ExpressionNormalizer normalizer)
    {
        // Stays null until the first element changes. Each element after that is appended, so the
        // list lines up index for index with the input.
        List<BoundExpression>? result = null;
        for (var i = 0; i < expressions.Count; i++)
        {
            BoundExpression next = normalizer.Visit(expressions[i]);
            if (result is not null || !ReferenceEquals(next, expressions[i]))
            {
                result ??= [.. expressions.Take(i)];
                result.Add(next);
            }
        }
        return result;
    }

    /// <summary>
    /// The projection list, rewriting only <see cref="BoundOutputColumn.Value"/>. The path
    /// and slot the binder resolved for each output are about the column's shape and
    /// position and stay valid whatever the expression becomes.
    /// </summary>
    private static List<BoundOutputColumn>? RewriteOutputs(
        IReadOnlyList<BoundOutputColumn> outputs,
        ExpressionNormalizer normalizer)
    {
        List<BoundOutputColumn>? result = null;
        for (var i = 0; i < outputs.Count; i++)
        {
            BoundExpression next = normalizer.Visit(outputs[i].Value);
            if (result is not null || !ReferenceEquals(next, outputs[i].Value))
            {
                result ??= [.. outputs.Take(i)];
                result.Add(outputs[i] with { Value = next });
            }
        }
        return result;
    }
}
