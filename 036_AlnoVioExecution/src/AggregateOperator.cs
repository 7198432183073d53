using AlnoVio.Sql.Binding;
using AlnoVio.Values;

namespace AlnoVio.Execution;

/// <summary>
/// The row-at-a-time aggregation: one row per group (in first-seen order), or one row in all
/// without GROUP BY. Each output row is the group's first input row, cut or padded to
/// <c>width</c> columns, followed by one result per aggregate. Without GROUP BY an empty input
/// still gives one row, of padding; with GROUP BY it gives none.
/// </summary>
public sealed class AggregateOperator(
    QueryOperator input,
    IReadOnlyList<BoundExpression> groupBy,
    IReadOnlyList<BoundAggregate> aggregates,
    int width,
    ExpressionEvaluator evaluator) : QueryOperator
{
    private readonly QueryOperator[] _inputs = [input];
    private ExpressionEvaluator _evaluator = evaluator;

    public override IReadOnlyList<QueryOperator> Inputs => _inputs;

    public override bool Reusable => true;

    public override void Rebind(in PlanBinding binding) => _evaluator = binding.Evaluator;

    public override bool Execute(RowSink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        var groups = new Dictionary<RowKey, (ElvitiaValue[] Values, Aggregator[] Accumulators)>();
        var order = new List<RowKey>();
        input.Execute(row =>
        {
            var keyValues = new ElvitiaValue[groupBy.Count];
            for (var k = 0; k < keyValues.Length; k++)
            {
                keyValues[k] = _evaluator.Evaluate(groupBy[k], row);
            }

            var key = new RowKey(keyValues);
            if (!groups.TryGetValue(key, out var group))
            {
                // The representative is copied out, since the input may reuse its row.
                var values = new ElvitiaValue[width + aggregates.Count];
                for (var column = 0; column < width && column < row.Length; column++)
                {
                    values[column] = row[column];
                }

                group = (values, aggregates.Select(Aggregator.Create).ToArray());
                Budget?.Reserve(MemoryBudget.RowCost(width) + (64 * aggregates.Count));
                groups.Add(key, group);
                order.Add(key);
            }

            for (var i = 0; i < aggregates.Count; i++)
            {
                group.Accumulators[i].Accumulate(_evaluator.Evaluate(aggregates[i].Argument, row));
            }

            return true;
        });

        if (groups.Count == 0 && groupBy.Count == 0)
        {
            var padding = new ElvitiaValue[width + aggregates.Count];
            Row.Padding(width).CopyTo(padding, 0);
            for (var i = 0; i < aggregates.Count; i++)
            {
                padding[width + i] = Aggregator.Create(aggregates[i]).Result;
            }

            return sink(new Row(padding));
        }

        foreach (var key in order)
        {
            var (values, accumulators) = groups[key];
            for (var i = 0; i < accumulators.Length; i++)
            {
                values[width + i] = accumulators[i].Result;
            }

            if (!sink(new Row(values)))
            {
                return false;
            }
        }

        return true;
    }

    public override string Describe(BoundPrinter printer)
    {
        ArgumentNullException.ThrowIfNull(printer);
        var computed = string.Join(", ", aggregates.Select(aggregate => printer.Print(aggregate)));
        return groupBy.Count == 0
            ? $"Aggregate {computed}"
            : $"Group by {string.Join(", ", groupBy.Select(printer.Print))}; aggregate {computed}";
    }
}
