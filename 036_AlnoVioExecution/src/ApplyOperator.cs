using AlnoVio.Sql.Binding;
namespace AlnoVio.Execution;

/// <summary>
/// CROSS/OUTER APPLY: for each left row, evaluates the right plan with that row as the
/// enclosing scope and appends whatever it yields; OUTER keeps an unmatched left row padded
/// with NULLs for the right side's width. Composes with LIMIT/OFFSET/DISTINCT and ordering
/// because it is a <see cref="QueryOperator"/> like any other.
/// </summary>
public sealed class ApplyOperator : QueryOperator
{
    private QueryOperator _left;
    private QueryOperator _right;
    private int _rightWidth;
    private bool _isOuter;
    private ExpressionEvaluator _evaluator;
    private readonly QueryOperator[] _inputs;

    public ApplyOperator(QueryOperator left, QueryOperator right, int rightWidth, bool isOuter, ExpressionEvaluator evaluator)
    {
        _left = left;
        _right = right;
        _rightWidth = rightWidth;
        _isOuter = isOuter;
        _evaluator = evaluator;
        _inputs = [_left, _right];
    }

    /// <summary>Left rows driven through the right side; one per evaluation (diagnostics only).</summary>
    public long OuterRows { get; private set; }

    public override bool Reusable => true;

    public override void Rebind(in PlanBinding binding) { }

    public override bool Execute(RowSink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        // Reset on each Execute, so the count reflects only the latest run.
        OuterRows = 0;
        var padding = Row.Padding(_rightWidth);
        return _left.Execute(outer =>
        {
            OuterRows++;
            Interrupt?.ThrowIfRequested();
            // The previous OuterRow is saved so a nested apply restores its enclosing row. The
            // finally block restores it even on an early stop or an exception.
            var previous = _evaluator.OuterRow;
            _evaluator.OuterRow = outer;
            try
            {
                var matched = false;
                // The right plan runs again for every left row. A false here means the sink
                // stopped, which ends the whole apply.
                if (!_right.Execute(inner =>
                {
                    matched = true;
                    return sink(Row.Concat(outer, inner));
                }))
                {
                    return false;
                }

                // Outer apply emits the left row with NULL right columns only when the right plan
                // yielded nothing.
                return matched || !_isOuter || sink(Row.Concat(outer, padding));
            }
            finally
            {
                _evaluator.OuterRow = previous;
            }
        });
    }

    public override string Describe(BoundPrinter printer) => _isOuter ? "OuterApply" : "CrossApply";

    public override IReadOnlyList<QueryOperator> Inputs => _inputs;
}
