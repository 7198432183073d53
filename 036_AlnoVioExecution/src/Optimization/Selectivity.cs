using AlnoVio.Primitives;
using AlnoVio.Sql.Ast;
using AlnoVio.Sql.Binding;
using AlnoVio.Sql.Catalog;
using AlnoVio.Values;

namespace AlnoVio.Execution.Optimization;

/// <summary>
/// <para>
/// Selectivity estimates how many of a table's rows a predicate keeps, as a fraction in <c>[0, 1]</c>. It is the
/// currency the planner spends: a scan is costed by <c>rows scanned × per-row cost</c>, and the predicate is what
/// decides how many rows the rest of the plan has to look at.
/// </para>
///
/// <para>
/// <b>The shape of this bridge.</b> The estimate is read straight off <see cref="TableStatistics"/> where it has a
/// measurement. Which index to read stays rule-based; this decides what the residual predicate costs to apply.
/// </para>
///
/// <para>
/// <b>No measurement means each branch keeps a fixed fraction.</b> The constants are conventional defaults
/// (<c>= 1/10</c>, range <c>0.3</c>, <c>IS NULL 1/10</c>), and a predicate the model cannot say
/// anything about keeps half of what it was handed. With no statistics there is nothing to measure, and 0.5
/// makes no claim in either direction.
/// </para>
/// </summary>
public static class Selectivity
{
    /// Equality on a column with no measurement behind it.
    public const double Equality = 0.1;

    /// A one-sided or two-sided range.
    public const double Range = 0.3;

    /// <c>IS NULL</c> with no measurement; <c>IS NOT NULL</c> keeps the rest.
    public const double Null = 0.1;

    /// A <c>LIKE</c> the model cannot resolve. Blunt by design: a prefix pattern is selective but an
    /// unanchored one is not.
    public const double Like = 0.25;

    /// A predicate none of the rules apply to.
    public const double Unknown = 0.5;

    /// <summary>
    /// Estimates the fraction of <paramref name="table"/>'s rows <paramref name="predicate"/> keeps, clamped
    /// into <c>[0, 1]</c>.
    /// </summary>
    public static double Of(
        BoundExpression predicate,
        CatalogTable table,
        long rows,
        TableStatistics? statistics = null)
    {
        ArgumentNullException.ThrowIfNull(predicate);
        ArgumentNullException.ThrowIfNull(table);
        return Math.Clamp(Estimate(predicate, table, rows, statistics), 0, 1);
    }

    private static double Estimate(
        BoundExpression predicate,
        CatalogTable table,
        long rows,
        TableStatistics? statistics)
    {
        // Sub-estimates are combined unclamped, and Of clamps only the final result. Some worked
        // numbers: OR of 0.1 and 0.3 gives 0.1 + 0.3 − 0.03 = 0.37. An IN list of 3 values gives
        // 0.3, and one of 12 or more values caps at 1. IS NOT NULL gives 0.9, and NOT subtracts
        // the operand's estimate from 1.
        return predicate switch
        {
            BoundBinary { Operator: BinaryOperator.And } binary => Backoff(Conjuncts(binary)
                .Select(term => Estimate(term, table, rows, statistics)).ToArray()),
            BoundBinary { Operator: BinaryOperator.Or } binary => Union(
                Estimate(binary.Left, table, rows, statistics),
                Estimate(binary.Right, table, rows, statistics)),
            BoundBinary { Operator: BinaryOperator.Equal } equality => EqualityOf(equality, table, rows, statistics),
            BoundBinary { Operator: BinaryOperator.NotEqual } inequality =>
                1 - EqualityOf(inequality, table, rows, statistics),

            BoundBinary
                {
                    // Ranges always take the fixed fraction; statistics are never consulted for
                    // them.
                    Operator: BinaryOperator.Greater or BinaryOperator.GreaterOrEqual or
                        BinaryOperator.Less or BinaryOperator.LessOrEqual
                } => Range,

            BoundIsNull isNull => isNull.IsNegated ? 1 - Null : Null,
            BoundUnary { Operator: UnaryOperator.Not } negation => 1 - Estimate(negation.Operand, table, rows, statistics),
            BoundIn list => Math.Min(1, list.Values.Count * Equality),
            BoundLike => Like,

            // A constant predicate keeps everything or nothing; a NULL-like constant keeps nothing.
            BoundLiteral literal => literal.Value.IsNullLike ? 0 : 1,

            _ => Unknown,
        };
    }

    /// <summary>
    /// An equality between a path and a constant: the measured frequency of that constant
    /// when the collector kept one, otherwise the uniform guess over the path's distinct values.
    /// </summary>
    private static double EqualityOf(BoundBinary equality, CatalogTable table, long rows, TableStatistics? statistics)
    {
        // The column can sit on either side of the operator. Two columns, or no column at all,
        // give no basis for an estimate.
        BoundColumn? column = equality.Left as BoundColumn ?? equality.Right as BoundColumn;
        if (column is null || (equality.Left is BoundColumn && equality.Right is BoundColumn))
        {
            return Unknown; // neither side resolved to one column of this table
        }

        // A unique index means at most one row can match. That is exact, not an estimate, and it must not be
        // overriden by a sample frequency measured on a table that is then allowed to grow.
        if (rows > 0 && IsUniquelyIndexed(table, column.Column.Name))
        {
            // The rows > 0 guard avoids dividing by zero. For example, 2000 rows gives 0.0005, and
            // an empty table falls through to the measurement.
            return 1.0 / rows;
        }

        // Null when the other side is not a literal. Measured then skips the most-common lookup
        // and uses only the distinct-value sources.
        BoundLiteral? constant = equality.Left as BoundLiteral ?? equality.Right as BoundLiteral;
        return Measured(column.Column.Path, constant?.Value, rows, statistics) ?? Equality;
    }

    /// <summary>
    /// The measured frequency of <c>path</c> equalling <paramref name="constant"/>, when one exists.
    /// </summary>
    /// <remarks>
    /// Three sources, in this order:
    /// <list type="number">
    /// <item><description>the most-common list, when <paramref name="constant"/> is on it;</description></item>
    /// <item><description>the complement of that list spread over the rest of the distinct values, when
    /// it is not, never below one row;</description></item>
    /// <item><description>the uniform fraction over the distinct values, when the collector has no frequency
    /// list for the path at all.</description></item>
    /// </list>
    /// </remarks>
    public static double? Measured(
        PathId path,
        ElvitiaValue? constant,
        long rows,
        TableStatistics? statistics)
    {
        // The most-common list is only fetched when there is a constant to look up in it.
        IReadOnlyDictionary<ElvitiaValue, double>? common = constant.HasValue ? statistics?.MostCommonOf(path) : null;
        if (common is not null && constant is { } value && common.TryGetValue(value, out double frequency))
        {
            return frequency;
        }

        long? distinct = statistics?.DistinctOf(path);
        // With no distinct count there is nothing to measure, and the caller falls back to
        // Equality (0.1).
        if (distinct is null or <= 0)
        {
            return null;
        }

        // The fraction of rows the path is present in; a path with no measured presence counts as present
        // in every row.
        double present = statistics?.PresenceOf(path) ?? 1.0;
        // Example: present 0.9, most-common frequencies summing to 0.5 over 2 values, and 12
        // distinct values. That gives remaining 0.4 over a tail of 10, which is 0.04. With 1000
        // rows the floor is 0.001, so the result stays 0.04.
        if (common is { Count: > 0 })
        {
            double accounted = common.Values.Sum();
            double remaining = Math.Max(0, present - accounted);
            // At least 1, so the division holds even when the most-common list covers every
            // counted distinct value.
            long tail = Math.Max(1, distinct.Value - common.Count);
            // The floor is one row's worth. With no row count there is nothing to take one row of,
            // so it falls back to Equality.
            double floor = rows > 0 ? 1.0 / rows : Equality;
            return Math.Max(remaining / tail, floor);
        }

        // Example: present 1.0 with 50 distinct values gives 0.02.
        return present / distinct.Value;
    }

    /// <summary>
    /// <see langword="true"/> when a single-column unique index covers <c>column</c>, i.e. an equality against
    /// that column matches at most one row.
    /// </summary>
    private static bool IsUniquelyIndexed(CatalogTable table, string column)
    {
        // Names match case-insensitively. A multi-column unique index does not count, because one
        // of its columns alone need not be unique.
        return table.Indexes.Any(index => index.IsUnique
            && index.Columns.Count == 1
            && string.Equals(index.Columns[0].Column, column, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// How several predicates that are probably correlated combine.
    /// </summary>
    /// <remarks>
    /// Multiplying selectivities is exact only when the columns really are independent. Exponential backoff
    /// counts the most selective term in full and each one after it with half the exponent of the one before.
    /// That can be wrong in either direction, but it is <i>relatively</i> stable.
    /// </remarks>
    private static double Backoff(double[] selectivities)
    {
        // Ascending order puts the most selective term first, where it gets the full exponent. For
        // example, [0.1, 0.3, 0.5] gives 0.1 × 0.3^0.5 × 0.5^0.25 ≈ 0.046, where plain
        // multiplication would give 0.015. The array comes fresh from ToArray, so sorting it in
        // place touches nothing shared.
        Array.Sort(selectivities);
        double product = 1;
        double exponent = 1;
        foreach (double term in selectivities)
        {
            product *= Math.Pow(term, exponent);
            exponent /= 2;
        }
        return product;
    }

    /// <summary>
    /// <c>P(a OR b) = P(a) + P(b) - P(a AND b)</c> under independence, which is <c>a + b - a*b</c>.
    /// </summary>
    private static double Union(double left, double right)
    {
        return left + right - (left * right);
    }

    /// <summary>
    /// Flattens a left-associated conjunction into its terms, so the backoff sees each predicate once. The parser
    /// builds <c>(a AND b) AND c</c> ( <see cref="BinaryOperator.And"/> is not variadic), and stopping at the
    /// spine would estimate the sub-conjunction and then apply it as if it were one more independent term.
    /// </summary>
    private static IEnumerable<BoundExpression> Conjuncts(BoundExpression predicate)
    {
        // Both sides are flattened recursively, so a right-nested AND also yields each of its
        // terms once.
        if (predicate is BoundBinary { Operator: BinaryOperator.And } conjunction)
        {
            foreach (BoundExpression term in Conjuncts(conjunction.Left))
            {
                yield return term;
            }

            foreach (BoundExpression term in Conjuncts(conjunction.Right))
            {
                yield return term;
            }

            yield break;
        }

        yield return predicate;
    }
}
