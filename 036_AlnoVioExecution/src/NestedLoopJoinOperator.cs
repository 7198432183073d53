using AlnoVio.Sql.Ast;
using AlnoVio.Sql.Binding;
namespace AlnoVio.Execution;

/// <summary>
/// Nested-loop join: for each left row, scans the right side and emits combined rows; supports
/// inner, left, right and full outer semantics with NULL padding for unmatched rows.
/// </summary>
public sealed class NestedLoopJoinOperator : QueryOperator
{
    private QueryOperator _left;
    private QueryOperator _right;
    private BoundExpression? _condition;
    private int _leftWidth;
    private int _rightWidth;
    private JoinKind _kind;
    private ExpressionEvaluator _evaluator;
    private bool _bufferLeft;
    private readonly QueryOperator[] _inputs;

    public NestedLoopJoinOperator(QueryOperator left, QueryOperator right, BoundExpression? condition, int leftWidth, int rightWidth, JoinKind kind, ExpressionEvaluator evaluator, bool bufferLeft = false)
    {
        _left = left;
        _right = right;
        _condition = condition;
        _leftWidth = leftWidth;
        _rightWidth = rightWidth;
        _kind = kind;
        _evaluator = evaluator;
        _bufferLeft = bufferLeft;
        _inputs = [_left, _right];
    }

    /// <summary>Rows compared against the join condition, across all executions (diagnostics only).</summary>
    public long PairsConsidered { get; private set; }

    /// <summary>Executions driven; restart-style buffering evaluates an unbuffered left once each.</summary>
    public long Executions { get; private set; }

    /// <summary>Rows held in the join-side buffers across all executions (diagnostics only).</summary>
    public long RowsBuffered { get; private set; }

    /// <summary>True when this execution buffers the left input and streams the right
    /// (restart-style: the left child must be unbuffered, hence <see cref="QueryOperator.Reusable"/>).</summary>
    public bool BuffersLeft => _bufferLeft && (_kind == JoinKind.Inner || _kind == JoinKind.Cross);

    public override bool Execute(RowSink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        Executions++;
        // BuffersLeft is only true for inner and cross joins, so outer kinds always take the
        // right-buffering path below.
        if (BuffersLeft)
        {
            return ExecuteBufferingLeft(sink);
        }

        // The right side is materialized once per execution and rescanned for every left row.
        var buffered = _right.ToList();
        RowsBuffered += buffered.Count;
        // Memory is charged per buffered row. For example, 1,000 right rows reserve 1,000 ×
        // RowCost(_rightWidth).
        Budget?.Reserve(buffered.Count * MemoryBudget.RowCost(_rightWidth));
        var rightPadding = Row.Padding(_rightWidth);
        var keepsLeft = _kind == JoinKind.Left || _kind == JoinKind.Full;
        var keepsRight = _kind == JoinKind.Right || _kind == JoinKind.Full;
        // Match flags are indexed like buffered. They are needed only when unmatched right rows
        // must be emitted at the end.
        var rightMatched = keepsRight ? new bool[buffered.Count] : Array.Empty<bool>();

        var completed = _left.Execute(outer =>
        {
            var anyMatch = false;
            for (var i = 0; i < buffered.Count; i++)
            {
                Interrupt?.ThrowIfRequested();
                PairsConsidered++;
                var combined = Row.Concat(outer, buffered[i]);
                // With no condition every pair matches, giving the cross product.
                if (_condition is null || ExpressionEvaluator.IsTrue(_evaluator.Evaluate(_condition, combined)))
                {
                    anyMatch = true;
                    if (keepsRight)
                    {
                        rightMatched[i] = true;
                    }

                    // A false from the sink stops at once. Because completed becomes false, the
                    // unmatched-right pass is skipped too.
                    if (!sink(combined))
                    {
                        return false;
                    }
                }
            }

            // A left row with no match is emitted with NULL right columns only for left and full
            // outer joins.
            return anyMatch || !keepsLeft || sink(Row.Concat(outer, rightPadding));
        });

        // Whether a right row matched is known only after every left row has run, so unmatched
        // right rows come last.
        if (!completed || !keepsRight)
        {
            return completed;
        }

        var leftPadding = Row.Padding(_leftWidth);
        for (var i = 0; i < buffered.Count; i++)
        {
            if (!rightMatched[i] && !sink(Row.Concat(leftPadding, buffered[i])))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Inner/cross join with the left buffered and the right streamed: the expensive side
    /// runs exactly once, and the buffered left rows combine with each right row in original
    /// order. Never used for outer joins — those need left-driven match tracking.</summary>
    private bool ExecuteBufferingLeft(RowSink sink)
    {
        // Left is materialized and right is streamed, so the right child executes exactly once.
        var buffered = _left.ToList();
        RowsBuffered += buffered.Count;
        Budget?.Reserve(buffered.Count * MemoryBudget.RowCost(_leftWidth));

        return _right.Execute(inner =>
        {
            for (var i = 0; i < buffered.Count; i++)
            {
                Interrupt?.ThrowIfRequested();
                PairsConsidered++;
                // Left columns stay first, as in the other path, so the condition sees the same
                // column positions.
                var combined = Row.Concat(buffered[i], inner);
                if ((_condition is null || ExpressionEvaluator.IsTrue(_evaluator.Evaluate(_condition, combined)))
                    && !sink(combined))
                {
                    return false;
                }
            }

            return true;
        });
    }

    public override string Describe(BoundPrinter printer)
    {
        ArgumentNullException.ThrowIfNull(printer);
        var suffix = BuffersLeft ? " (buffering left)" : string.Empty;
        return _condition is null ? $"{_kind}Join (no condition: cross product){suffix}" : $"{_kind}Join on {printer.Print(_condition)}{suffix}";
    }

    public override IReadOnlyList<QueryOperator> Inputs => _inputs;
}
