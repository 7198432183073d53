namespace AlnoVio.Execution.Optimization;

using AlnoVio.Sql.Binding;

/// <summary>
/// Reorders a query's join tree into a left-deep order, preserving its
/// multiset of sources and predicates.
///
/// The method is dynamic programming over subsets of the sources, which is
/// ``O(n * 2^n)``; only queries with at most <see cref="MaxSearched"/>
/// sources, joined by inner and cross joins without ``APPLY``, are
/// reordered. Any other query keeps its lexical order.
/// </summary>
internal static class JoinOrder
{
    /// <summary>
    /// The most sources a query may have for its joins to be reordered:
    /// eight is 256 subsets.
    /// </summary>
    public const int MaxSearched = 8;

    /// <summary>
    /// <see langword="true" /> when <paramref name="select"/> presents the
    /// join tree this method accepts: between two and <see cref="MaxSearched"/>
    /// sources each backed by a base table, all connected by inner, cross, and
    /// comma joins.
    /// </summary>
    public static bool CanReorder(BoundSelect select)
    {
        ArgumentNullException.ThrowIfNull(select);

        if (select.From is not BoundJoin
            || select.Sources.Count < 2
            || select.Sources.Count > MaxSearched
            || !IsAllInner(select.From))
        {
            return false;
        }

        foreach (var source in select.Sources)
        {
            // One source without a base table rejects the whole query.
            if (source.Table is null)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Rebuilds <paramref name="select"/>'s join tree in the chosen order.
    /// The multiset of sources and join conditions is preserved exactly.
    /// </summary>
    /// <remarks>
    /// A source whose row count is not positive turns the method down, and
    /// such a query keeps its lexical order.
    /// </remarks>
    public static BoundSelect Reorder(BoundSelect select, Model model)
    {
        if (!CanReorder(select))
        {
            return select;
        }

        var sources = select.Sources;
        foreach (var source in sources)
        {
            // One source with zero or negative rows keeps the lexical order for the whole query.
            if (model.RowsOf(source) <= 0)
            {
                return select;
            }
        }
        var order = Search(sources, select.JoinConditions, model);
        // When the chosen order is the lexical one, the original tree is returned untouched rather
        // than rebuilt left-deep.
        if (order.Select(index => sources[index]).SequenceEqual(sources))
        {
            return select;
        }

        var reordered = order
            .Select(index => sources[index])
            .ToList();
        // Only From is replaced, so JoinConditions keep every predicate as before.
        return select with { From = LeftDeep(reordered) };
    }

    /// <summary>
    /// Every join that commutes: an inner or cross join with no ``APPLY``,
    /// over everything beneath it.
    /// </summary>
    private static bool IsAllInner(BoundFromItem item)
    {
        if (item is not BoundJoin join)
        {
            return true;
        }
        if (join.IsApply
            || join.Kind
                is not (AlnoVio.Sql.Ast.JoinKind.Inner
                    or AlnoVio.Sql.Ast.JoinKind.Cross))
        {
            return false;
        }
        return IsAllInner(join.Left) && IsAllInner(join.Right);
    }

    /// <summary>
    /// Dynamic programming over left-deep orders: each subset keeps its
    /// cheapest cost, the source added last and the subset before it.
    /// </summary>
    private static List<int> Search(
        IReadOnlyList<BoundSource> sources,
        IReadOnlyList<BoundExpression> conditions,
        Model model)
    {
        var count = sources.Count;
        // Bit i stands for sources[i]; at most MaxSearched sources gives at most 256 subsets.
        var subsets = 1 << count;
        var rows = new long[count];
        for (var index = 0; index < count; index++)
        {
            rows[index] = model.RowsOf(sources[index]);
        }
        var divisor = Divisors(sources, conditions, model);

        var cost = new double[subsets];
        var estimate = new double[subsets];
        var last = new int[subsets];
        var previous = new int[subsets];
        Array.Fill(cost, double.PositiveInfinity);
        // A single source costs nothing and estimates its own row count. Previous 0 ends the walk
        // back during reconstruction.
        for (var index = 0; index < count; index++)
        {
            var subset = 1 << index;
            cost[subset] = 0;
            estimate[subset] = rows[index];
            last[subset] = index;
            previous[subset] = 0;
        }
        // Ascending order works because adding a bit always yields a larger number, so each subset
        // is final before it is extended. Subsets never reached keep infinite cost and are
        // skipped.
        for (var subset = 1; subset < subsets; subset++)
        {
            if (double.IsPositiveInfinity(cost[subset]))
            {
                continue;
            }

            for (var next = 0; next < count; next++)
            {
                var bit = 1 << next;
                if ((subset & bit) != 0)
                {
                    continue;
                }

                var extended = subset | bit;
                // Cost adds the running estimate times the next source's rows, before any divisor.
                // An estimate of 100 joined to 50 rows adds 5000, and a divisor of 50 leaves the
                // new estimate at 100.
                var grown = estimate[subset] * rows[next];
                var spent = cost[subset] + grown;
                // Ties keep the path found first, and a subset's estimate always comes from its
                // cheapest path.
                if (spent >= cost[extended])
                {
                    continue;
                }

                cost[extended] = spent;
                estimate[extended] = grown / BestDivisor(
                    subset, next, count, divisor);
                last[extended] = next;
                previous[extended] = subset;
            }
        }

        var result = new List<int>(count);
        // Walk back from the full set through last and previous, then reverse so the first source
        // joined comes first.
        var at = subsets - 1;
        while (at != 0)
        {
            result.Add(last[at]);
            at = previous[at];
        }
        result.Reverse();
        return result;
    }

    /// <summary>
    /// The largest divisor between the next input and any source already in
    /// the subset, never below 1.
    /// </summary>
    private static double BestDivisor(
        int subset, int next, int count, double[,] divisor)
    {
        // Starting at 1 gives pairs with no equality, stored as zero, no reduction. Only the
        // strongest single link into the subset counts, not the product of several.
        var best = 1.0;
        for (var index = 0; index < count; index++)
        {
            if ((subset & (1 << index)) != 0 && divisor[index, next] > best)
            {
                best = divisor[index, next];
            }
        }
        return best;
    }

    /// <summary>
    /// The estimate divisor equality conjuncts put between sources:
    /// ``MAX(DISTINCT(a) ?? 1, DISTINCT(b) ?? 1)`` for every matched pair.
    /// Unmatched pairs stay at zero, so <see cref="BestDivisor"/> falls back
    /// to 1 for them.
    /// </summary>
    private static double[,] Divisors(
        IReadOnlyList<BoundSource> sources,
        IReadOnlyList<BoundExpression> conditions,
        Model model)
    {
        var count = sources.Count;
        var index = new Dictionary<int, int>(count);
        for (var at = 0; at < count; at++)
        {
            // Maps each source's Index to its position in sources, which is its row and column in
            // the divisor matrix.
            index[sources[at].Index] = at;
        }

        var result = new double[count, count];
        foreach (var predicate in conditions)
        {
            foreach (var conjunct in Conjuncts(predicate))
            {
                // Only a column equal to a column of a different listed source counts. Same-source
                // equalities, literals and other operators are skipped.
                if (conjunct is not BoundBinary equality
                    || equality.Operator != AlnoVio.Sql.Ast.BinaryOperator.Equal
                    || equality.Left is not BoundColumn left
                    || equality.Right is not BoundColumn right
                    || !index.TryGetValue(left.SourceIndex, out var leftIndex)
                    || !index.TryGetValue(right.SourceIndex, out var rightIndex)
                    || leftIndex == rightIndex)
                {
                    continue;
                }

                // An unknown distinct count reads as 1. Distinct counts of 200 and 50 give a
                // divisor of 200.
                var distinct = Math.Max(
                    model.DistinctOf(sources[leftIndex], left) ?? 1,
                    model.DistinctOf(sources[rightIndex], right) ?? 1);
                // This keeps the divisor at least 1 when the model reports a zero or negative
                // count.
                var referential = Math.Max(1L, distinct);
                // Several equalities between one pair keep the largest divisor, not their product,
                // and the matrix stays symmetric.
                result[leftIndex, rightIndex] = Math.Max(
                    result[leftIndex, rightIndex], referential);
                result[rightIndex, leftIndex] = result[leftIndex, rightIndex];
            }
        }
        return result;
    }

    private static BoundFromItem LeftDeep(List<BoundSource> order)
    {
        // Sources join left to right as inner joins: [a, b, c] becomes (a JOIN b) JOIN c.
        BoundFromItem result = new BoundFromSource(order[0]);
        for (var index = 1; index < order.Count; index++)
        {
            result = new BoundJoin(
                AlnoVio.Sql.Ast.JoinKind.Inner,
                result,
                new BoundFromSource(order[index]),
                null,
                false);
        }
        return result;
    }

    /// <summary>
    /// Splits <paramref name="predicate"/> into its top-level ``AND``
    /// conjuncts.
    /// </summary>
    private static IEnumerable<BoundExpression> Conjuncts(BoundExpression predicate)
    {
        // ANDs on either side are flattened recursively. Any other node, OR included, is one
        // conjunct.
        if (predicate is BoundBinary { Operator: AlnoVio.Sql.Ast.BinaryOperator.And } conjunction)
        {
            foreach (var item in Conjuncts(conjunction.Left))
            {
                yield return item;
            }
            foreach (var item in Conjuncts(conjunction.Right))
            {
                yield return item;
            }
            yield break;
        }

        yield return predicate;
    }

    /// <summary>
    /// DistinctOf returns null for an unknown count, which Divisors reads as 1.
    /// </summary>
    internal readonly record struct Model(
        Func<BoundSource, long> RowsOf,
        Func<BoundSource, BoundColumn, long?> DistinctOf);
}
