using AlnoVio.Sql.Ast;
using AlnoVio.Sql.Binding;

namespace AlnoVio.Execution.Vectorized;

/// <summary>
/// Converts a <see cref="BoundExpression"/> tree whose columns are resolved
/// against a FROM-clause <i>layout</i> into one whose columns are resolved
/// against a <i>batch row</i> — what the vectorized scan feeds, where the row
/// order is the scan's select list, not the FROM layout.
///
/// <para><b>Total or nothing.</b> A tree whose every node the
/// <see cref="BatchEvaluator"/> can evaluate becomes a vectorizable tree; one
/// node it cannot — a scalar UDF, an aggregate call, a scalar subquery — makes
/// the whole conversion return <c>null</c>, because a filter that mixes the two
/// worlds per batch buys nothing for the complexity. The caller falls back to
/// the row executor, which has always been able to evaluate everything; this is
/// an acceleration path, never a semantics change.</para>
/// </summary>
internal static class BatchPredicate
{
    /// <summary>
    /// Resolves a single predicate, or returns <c>null</c> when any node has no
    /// vectorized form.
    /// </summary>
    public static BoundExpression? Prepare(BoundExpression predicate, IReadOnlyDictionary<(int SourceIndex, string Column), int> layout, int width = int.MaxValue)
        => Convert(predicate, layout, width);

    /// <summary>
    /// Resolves a query's projection list the same way, returning it only when
    /// <i>every</i> output can be produced batch-at-a-time — so the executor can
    /// evaluate the whole projection as columns instead of collecting the
    /// surviving rows and then evaluating the projection once per row
    /// (<c>SQLEX-030</c>).
    ///
    /// <para><b>No partial projection.</b> Converting one output and leaving the
    /// rest row-at-a-time would put some columns in two representations at once
    /// and either double-evaluate or require re-packing a row from a batch — the
    /// exact mixing <see cref="Convert"/> exists to avoid for predicates, for the
    /// same reason.</para>
    /// </summary>
    public static IReadOnlyList<BoundExpression>? PrepareAll(IReadOnlyList<BoundExpression> outputs, IReadOnlyDictionary<(int SourceIndex, string Column), int> layout, int width = int.MaxValue)
    {
        // Outputs keep their positions. An empty list converts to an empty array, not null, so it
        // counts as vectorizable.
        var converted = new BoundExpression[outputs.Count];
        for (var index = 0; index < outputs.Count; index++)
        {
            var vectorized = Convert(outputs[index], layout, width);
            if (vectorized is null)
            {
                // One unconvertible output rejects the whole list, and the outputs already
                // converted are discarded.
                return null;
            }

            converted[index] = vectorized;
        }

        return converted;
    }

    /// <summary>
    /// Null propagates upward: a failing child makes every ancestor fail. A BoundColumn becomes a
    /// slot reference only when layout holds its (SourceIndex, Name) pair. A slot reference at or
    /// beyond width, a unary other than NOT, and any other node type all give null. With the
    /// default width every slot reference is kept. Rewritten nodes are copies made by with, so the
    /// input tree stays intact for the row executor.
    /// </summary>
    private static BoundExpression? Convert(BoundExpression expression, IReadOnlyDictionary<(int SourceIndex, string Column), int> layout, int width) => expression switch
    {
        // A slot reference is kept only when it lies within the batch width.
        BoundSlotReference { Slot: var slot } when slot < width => expression,

        BoundLiteral => expression,

        BoundParameter => expression,

        BoundColumn { SourceIndex: var source, Column.Name: var name } column
            => layout.TryGetValue((source, name), out var slot)
                ? new BoundSlotReference(column.Span, column.Type, slot)
                : null,

        BoundIsNull { Operand: var operand } isNull
            => Convert(operand, layout, width) is { } converted ? isNull with { Operand = converted } : null,

        BoundUnary { Operator: UnaryOperator.Not, Operand: var operand } not
            => Convert(operand, layout, width) is { } converted ? not with { Operand = converted } : null,

        BoundConversion { Operand: var operand } conversion
            => Convert(operand, layout, width) is { } converted ? conversion with { Operand = converted } : null,

        // The narrow set the vectorized path actually runs. Everything else —
        // LIKE, arithmetic — is out, and out here means "fall back", not "fail".
        BoundBinary { Operator: var @operator, Left: var left, Right: var right } binary when IsSupported(@operator)
            => Convert(left, layout, width) is { } convertedLeft && Convert(right, layout, width) is { } convertedRight
                ? binary with { Left = convertedLeft, Right = convertedRight }
                : null,

        _ => null,
    };

    // LIKE / STARTS WITH have no batch form; converting such a predicate here
    // would only route it into a throw, so it stays on the row executor.
    private static bool IsSupported(BinaryOperator @operator) => @operator is
        BinaryOperator.Equal or BinaryOperator.NotEqual or
        BinaryOperator.Less or BinaryOperator.LessOrEqual or
        BinaryOperator.Greater or BinaryOperator.GreaterOrEqual or
        BinaryOperator.And or BinaryOperator.Or;
}
