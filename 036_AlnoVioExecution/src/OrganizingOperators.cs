/*
 * Wraps a child so that, after the first offset rows are dropped, at most count rows reach the
 * sink. The child is told to stop once the limit is hit. Execute returns false only when the sink
 * itself asked to stop.
 */
using AlnoVio.Sql.Binding;
using AlnoVio.Values;
namespace AlnoVio.Execution;

/// <summary>Emits at most <c>count</c> rows, optionally skipping <c>offset</c> first.</summary>
public sealed class LimitOperator : QueryOperator
{
    private QueryOperator _child;
    private long _count;
    private long _offset;
    private readonly QueryOperator[] _inputs;

    public LimitOperator(QueryOperator child, long count, long offset = 0)
    {
        _child = child;
        _count = count;
        _offset = offset;
        _inputs = [_child];
    }

    public override bool Reusable => true;

    public override bool Execute(RowSink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        // A non-positive count emits nothing and never runs the child.
        if (_count <= 0)
        {
            return true;
        }

        long skipped = 0, emitted = 0;
        var stoppedByCaller = false;
        _child.Execute(row =>
        {
            if (skipped < _offset)
            {
                skipped++;
                return true;
            }

            if (!sink(row))
            {
                stoppedByCaller = true;
                return false;
            }

            emitted++;
            // With count 2 and offset 1, the first row is skipped and the second and third are
            // emitted. The third returns false, halting the child without marking a caller stop.
            return emitted < _count;
        });

        return !stoppedByCaller;
    }

    public override string Describe(BoundPrinter printer) => _offset == 0 ? $"Limit {_count}" : $"Limit {_count} offset {_offset}";

    public override IReadOnlyList<QueryOperator> Inputs => _inputs;
}

/// <summary>One ordering key: an expression (evaluated against the row) and a direction.</summary>
public readonly record struct SortKey(BoundExpression Value, bool Descending);
