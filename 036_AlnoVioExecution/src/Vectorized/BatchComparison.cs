using AlnoVio.Values;

namespace AlnoVio.Execution.Vectorized;

/// <summary>
/// One relational comparison over the live rows of a batch, with the row evaluator's rules: a
/// null-like operand gives null-like, otherwise the comparison's sign decides.
/// </summary>
internal static class BatchComparison
{
    public static void Apply<TOp>(ElvitiaValue[] left, ElvitiaValue[] right, Span<ElvitiaValue> destination, ReadOnlySpan<int> live)
        where TOp : IComparisonOperator
    {
        for (var index = 0; index < live.Length; index++)
        {
            var row = live[index];
            var l = left[row];
            var r = right[row];
            destination[row] = l.IsNullLike || r.IsNullLike
                ? ElvitiaValue.Null
                : ElvitiaValue.FromBoolean(TOp.Matches(ExpressionEvaluator.Compare(l, r)));
        }
    }
}
