using AlnoVio.Sql.Binding;

namespace AlnoVio.Execution;

/// <summary>
/// Replaces each aggregate call with a slot beyond the input row, where the aggregation writes its result.
/// </summary>
public sealed class AggregateSlotRewriter(int firstSlot) : BoundTreeRewriter
{
    private readonly List<BoundAggregate> _aggregates = [];

    /// <summary>
    /// The aggregates moved out, in slot order.
    /// </summary>
    public IReadOnlyList<BoundAggregate> Aggregates => _aggregates;

    /// <inheritdoc/>
    public override BoundExpression Visit(BoundExpression expression)
    {
        ArgumentNullException.ThrowIfNull(expression);
        if (expression is not BoundAggregate aggregate)
        {
            return base.Visit(expression);
        }

        // As with windows, each occurrence gets its own slot and its argument is not visited.
        _aggregates.Add(aggregate);
        return new BoundSlotReference(aggregate.Span, aggregate.Type, firstSlot + _aggregates.Count - 1);
    }
}
