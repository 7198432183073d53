using AlnoVio.Sql.Ast;
using AlnoVio.Sql.Binding;
using AlnoVio.Values;

namespace AlnoVio.Execution.Vectorized;

/// <summary>
/// Evaluates a <see cref="BoundExpression"/> over a whole
/// <see cref="RowBatch"/> at once rather than one row at a time — the inner half
/// of vectorized execution (req-vectorized-execution, task-vectorized-execution).
///
/// That shift is the entire point. <see cref="ExpressionEvaluator"/> walks the
/// tree for every row: for <c>age &gt; 30 AND city = 'Austin'</c> over 2,048 rows
/// that is 2,048 × 5 = 10,240 node visits, re-dispatching on the node's type each
/// time and pulling and packing a row tuple. The vectorized walk does the same
/// 5 nodes but <b>each one touches its whole column once</b>, as a tight loop —
/// no per-row dispatch and no per-row tuple.
///
/// <para>The faithfulness contract is total: for every row, the value this produces
/// is the value <see cref="ExpressionEvaluator.Evaluate"/> produces. It is not
/// re-derived; each node calls the same conversion and predicate helpers the row
/// path does. Where one cannot be — a scalar UDF, an aggregate — it throws
/// rather than quietly evaluating for every row in the batch: a node with no
/// batch form is a node that has not been vectorized yet.</para>
///
/// <para><see cref="Filter"/> computes a boolean column for the predicate and then
/// keeps the rows where it is true, compacting the selection vector.</para>
/// </summary>
public sealed class BatchEvaluator(PathDictionary paths, ExpressionEvaluator scalars)
{
    private readonly PathDictionary _paths = paths;

    /// <summary>
    /// The scalar evaluator this one reuses for parameters and conversions —
    /// those are per-value by nature, and reimplementing SQL string-to-number
    /// conversion for the batch path would be a second, divergence-prone copy of
    /// it.
    /// </summary>
    public ExpressionEvaluator Scalars { get; set; } = scalars;

    /// <summary>
    /// Child buffers renewed per inner node, kept and reused rather than
    /// allocated per call: a 2,048-slot <c>ElvitiaValue[]</c> is tens of KB and this
    /// runs once per batch, so allocating it every time would spend the run in GC.
    /// </summary>
    private readonly Stack<ElvitiaValue[]> _spare = new();

    /// <summary>
    /// Pops the most recently returned buffer. One shorter than minimum is dropped and a new array
    /// is allocated instead, so the pool holds only what callers return. A leased buffer can still
    /// hold values from an earlier batch; callers read only the slots they have just written for
    /// live rows.
    /// </summary>
    internal ElvitiaValue[] Rent(int minimum)
    {
        if (_spare.Count == 0)
        {
            return new ElvitiaValue[minimum];
        }

        var buffer = _spare.Pop();
        return buffer.Length < minimum ? new ElvitiaValue[minimum] : buffer;
    }

    /// <summary>
    /// Buffers go back into the pool uncleared. Evaluate returns its leases in reverse order of
    /// renting, so the pool grows only to the deepest nesting of the expression tree.
    /// </summary>
    internal void Return(ElvitiaValue[] buffer) => _spare.Push(buffer);

    /// <summary>
    /// The number of expression nodes this instance has evaluated across its
    /// lifetime.
    /// </summary>
    public long NodesEvaluated { get; internal set; }

    /// <summary>The live row positions <see cref="Filter"/> kept, reused.</summary>
    private int[] _live = Array.Empty<int>();

    /// <summary>
    /// Compacts <paramref name="batch"/>'s selection vector down to the
    /// rows where this predicate is true, and reports how many survived —
    /// three-valued logic resolved the way every WHERE in this engine is: true
    /// keeps, false and null drop.
    ///
    /// The row executor's Filter pulls a row, copies it into a tuple, and asks
    /// "is it true?" — once per row, dispatching on the predicate's node type at
    /// every node. Here the predicate is evaluated as <b>whole columns</b>: one
    /// tight loop per node, no tuple, no per-row dispatch.
    /// </summary>
    public int Filter(BoundExpression predicate, RowBatch batch)
    {
        ArgumentNullException.ThrowIfNull(predicate);
        ArgumentNullException.ThrowIfNull(batch);

        // Sized by Count, not by Live, because result is indexed by row position and a live
        // position can be any slot below Count.
        var result = Rent(batch.Count);
        // _live only ever grows, to the largest Count this instance has filtered.
        if (_live.Length < batch.Count)
        {
            _live = new int[batch.Count];
        }

        try
        {
            // If the predicate throws, Select below is never reached and the batch keeps its
            // previous selection; the finally still returns the lease.
            Evaluate(predicate, batch, result.AsSpan(0, batch.Count));

            // Stable compaction: the kept positions stay in their original order.
            var kept = 0;
            var live = batch.Live;
            for (var index = 0; index < live.Length; index++)
            {
                // result is indexed by row position, not by index into Live, matching how Evaluate
                // writes it.
                var row = live[index];

                // ExpressionEvaluator.IsTrue is the filter's rule, applied per
                // surviving row only — the whole point is that upstream of this
                // line the work ran over columns, not rows.
                if (ExpressionEvaluator.IsTrue(result[row]))
                {
                    _live[kept++] = row;
                }
            }

            // Select copies these positions, so _live is free for the next call. Rows are visited
            // in Live order, so ascending order survives. Example: Live [0, 3, 5, 9] with true at
            // 3 and 9 leaves Live [3, 9] and returns 2.
            batch.Select(_live.AsSpan(0, kept));
            return kept;
        }
        finally
        {
            Return(result);
        }
    }

    /// <summary>
    /// Writes <paramref name="expression"/>'s value for every live row in
    /// <paramref name="batch"/> into <paramref name="destination"/> (indexed by row
    /// position, length ≥ <see cref="RowBatch.Count"/>). Child values live in
    /// buffers leased from <see cref="Rent"/> and are returned before this method
    /// exits.
    /// </summary>
    public void Evaluate(BoundExpression expression, RowBatch batch, Span<ElvitiaValue> destination)
    {
        ArgumentNullException.ThrowIfNull(expression);
        ArgumentNullException.ThrowIfNull(batch);

        // Counted once per node per batch, not per row: the five-node example above adds 5 per
        // batch however many rows it holds.
        NodesEvaluated++;

        switch (expression)
        {
            // Every arm writes only live positions; other slots of destination keep whatever they
            // held, so readers must also go through Live.
            case BoundSlotReference { Slot: var slot }:
            {
                // The whole column, live rows only.
                var source = batch.Column(slot);
                var live = batch.Live;
                for (var index = 0; index < live.Length; index++)
                {
                    var row = live[index];
                    destination[row] = source[row];
                }
                break;
            }

            case BoundLiteral { Value: var value }:
            {
                var live = batch.Live;
                for (var index = 0; index < live.Length; index++)
                {
                    destination[live[index]] = value;
                }
                break;
            }

            // Evaluated against Row.Empty, so this relies on a parameter's value not depending on
            // the row.
            case BoundParameter parameter:
            {
                // Constant for the whole statement: evaluate once, fill every
                // live slot.
                var value = Scalars.Evaluate(parameter, Row.Empty);
                var live = batch.Live;
                for (var index = 0; index < live.Length; index++)
                {
                    destination[live[index]] = value;
                }
                break;
            }

            case BoundConversion conversion:
            {
                // The scalar evaluator resolves one value; this applies the same
                // rule over the column.
                var operand = Rent(batch.Count);
                try
                {
                    Evaluate(conversion.Operand, batch, operand.AsSpan(0, batch.Count));

                    var live = batch.Live;
                    for (var index = 0; index < live.Length; index++)
                    {
                        var row = live[index];
                        var from = operand[row];
                        // A null-like operand is passed through as it is rather than replaced by
                        // ElvitiaValue.Null, and is never handed to TryConvert.
                        if (from.IsNullLike)
                        {
                            destination[row] = from;
                            continue;
                        }

                        // A null result means the value cannot be converted. TRY and implicit
                        // conversions then yield NULL; an explicit one throws at the first such
                        // live row, leaving destination partly written.
                        var converted = Scalars.TryConvert(from, conversion.Type);
                        if (converted is { } value)
                        {
                            destination[row] = value;
                        }
                        else if (conversion.IsTry || conversion.IsImplicit)
                        {
                            destination[row] = ElvitiaValue.Null;
                        }
                        else
                        {
                            throw new InvalidOperationException($"cannot convert {from.TypeCode} to {conversion.Type}");
                        }
                    }
                }
                finally
                {
                    Return(operand);
                }

                break;
            }

            case BoundIsNull { IsNegated: var negated } isNull:
            {
                // IS NULL is total: the result is never null.
                var operand = Rent(batch.Count);
                try
                {
                    Evaluate(isNull.Operand, batch, operand.AsSpan(0, batch.Count));
                    var live = batch.Live;
                    for (var index = 0; index < live.Length; index++)
                    {
                        var row = live[index];
                        // IS NULL gives true for a null-like operand. IS NOT NULL (negated) gives
                        // false for it and true for anything else.
                        destination[row] = ElvitiaValue.FromBoolean(operand[row].IsNullLike != negated);
                    }
                }
                finally
                {
                    Return(operand);
                }

                break;
            }

            case BoundUnary { Operator: UnaryOperator.Not } not:
            {
                var operand = Rent(batch.Count);
                try
                {
                    Evaluate(not.Operand, batch, operand.AsSpan(0, batch.Count));
                    var live = batch.Live;
                    for (var index = 0; index < live.Length; index++)
                    {
                        var row = live[index];
                        var value = operand[row];
                        // NOT NULL stays NULL; any other value becomes the inverse of IsTrue.
                        destination[row] = value.IsNullLike
                            ? ElvitiaValue.Null
                            : ElvitiaValue.FromBoolean(!ExpressionEvaluator.IsTrue(value));
                    }
                }
                finally
                {
                    Return(operand);
                }

                break;
            }

            case BoundBinary { Operator: var @operator } binary:
            {
                var left = Rent(batch.Count);
                var right = Rent(batch.Count);
                try
                {
                    // Both sides are evaluated in full, left first, for every live row. Nothing is
                    // skipped per row; AND and OR take their value from Connective rather than
                    // from short-circuiting.
                    Evaluate(binary.Left, batch, left.AsSpan(0, batch.Count));
                    Evaluate(binary.Right, batch, right.AsSpan(0, batch.Count));

                    // The operator is a generic type parameter, so each arm hands
                    // the comparison helper a concrete predicate the JIT
                    // can inline — the inner loop is a comparison and a write,
                    // with no switch in it.
                    switch (@operator)
                    {
                        case BinaryOperator.Equal:
                            BatchComparison.Apply<EqualOperator>(left, right, destination, batch.Live);
                            break;
                        case BinaryOperator.NotEqual:
                            BatchComparison.Apply<NotEqualOperator>(left, right, destination, batch.Live);
                            break;
                        case BinaryOperator.Less:
                            BatchComparison.Apply<LessOperator>(left, right, destination, batch.Live);
                            break;
                        case BinaryOperator.LessOrEqual:
                            BatchComparison.Apply<LessOrEqualOperator>(left, right, destination, batch.Live);
                            break;
                        case BinaryOperator.Greater:
                            BatchComparison.Apply<GreaterOperator>(left, right, destination, batch.Live);
                            break;
                        case BinaryOperator.GreaterOrEqual:
                            BatchComparison.Apply<GreaterOrEqualOperator>(left, right, destination, batch.Live);
                            break;

                        case BinaryOperator.And:
                        case BinaryOperator.Or:
                        {
                            // a AND b and a OR b, per row, with the three-valued rule.
                            var isAnd = @operator == BinaryOperator.And;
                            var live = batch.Live;
                            for (var index = 0; index < live.Length; index++)
                            {
                                var row = live[index];
                                destination[row] = Connective(isAnd, left[row], right[row]);
                            }
                            break;
                        }

                        // Any operator BatchPredicate.IsSupported accepts needs an arm above;
                        // otherwise a converted tree lands on this throw instead of falling back.
                        default:
                            // Arithmetic, LIKE and STARTS WITH have no batch form;
                            // such a tree must be evaluated by the row evaluator.
                            throw new NotSupportedException(
                                $"{@operator} has no vectorized form yet — the row evaluator handles " +
                                "it, and falling back to it silently would make this cost model a lie");
                    }
                }
                finally
                {
                    // Returned in reverse order of renting, left last, so pool use stays strictly
                    // nested.
                    Return(right);
                    Return(left);
                }

                break;
            }

            default:
                // A UDF call, an aggregate reference, a scalar subquery — none has a
                // batch form, and each must throw so a tree containing one is
                // evaluated by the row executor instead.
                throw new NotSupportedException(
                    $"{expression.GetType().Name} has no vectorized form yet — the row evaluator handles " +
                    "it, and falling back to it silently would make this cost model a lie");
        }
    }

    /// <summary>
    /// Three-valued AND/OR over two already-evaluated values — the batch twin of
    /// <c>ExpressionEvaluator.Connective</c>, which is private to the row path and
    /// depends only on these two inputs anyway.
    /// </summary>
    private static ElvitiaValue Connective(bool isAnd, ElvitiaValue left, ElvitiaValue right)
    {
        // A deciding operand settles the result first, even when the other one is null.
        if (isAnd ? ExpressionEvaluator.IsFalse(left) || ExpressionEvaluator.IsFalse(right)
                  : ExpressionEvaluator.IsTrue(left) || ExpressionEvaluator.IsTrue(right))
        {
            // FALSE AND null is FALSE; TRUE OR null is TRUE.
            return ElvitiaValue.FromBoolean(!isAnd);
        }

        // Reached only when neither operand decided the result, so a single null makes it unknown:
        // TRUE AND NULL and FALSE OR NULL both give NULL.
        if (left.IsNullLike || right.IsNullLike)
        {
            return ElvitiaValue.Null;
        }

        // Neither value is null-like and neither decided the result; both are read through IsTrue.
        return ElvitiaValue.FromBoolean(isAnd
            ? ExpressionEvaluator.IsTrue(left) && ExpressionEvaluator.IsTrue(right)
            : ExpressionEvaluator.IsTrue(left) || ExpressionEvaluator.IsTrue(right));
    }
}

/// <summary>
/// The comparison operators as marker structs, so one generic
/// <see cref="BatchComparison.Apply{TOp}"/> body covers all six
/// relational operators.
/// </summary>
internal readonly struct EqualOperator : IComparisonOperator
{
    /// <summary>
    /// Matches receives a comparison result by sign: negative for less, zero for equal, positive
    /// for greater.
    /// </summary>
    public static bool Matches(int comparison) => comparison == 0;
}

internal readonly struct NotEqualOperator : IComparisonOperator
{
    public static bool Matches(int comparison) => comparison != 0;
}

internal readonly struct LessOperator : IComparisonOperator
{
    public static bool Matches(int comparison) => comparison is < 0 and > int.MinValue;
}

internal readonly struct LessOrEqualOperator : IComparisonOperator
{
    public static bool Matches(int comparison) => comparison is <= 0 and > int.MinValue;
}

internal readonly struct GreaterOperator : IComparisonOperator
{
    public static bool Matches(int comparison) => comparison > 0;
}

internal readonly struct GreaterOrEqualOperator : IComparisonOperator
{
    public static bool Matches(int comparison) => comparison >= 0;
}
