/*
 * Forwards only the child rows for which ExpressionEvaluator.IsTrue accepts the predicate's value,
 * unchanged. Rebind swaps in the binding's evaluator so a reused plan evaluates against the
 * current statement.
 */
using AlnoVio.Sql.Binding;

namespace AlnoVio.Execution;

/// <summary>Passes through rows whose predicate evaluates to true.</summary>
public sealed class FilterOperator : QueryOperator
{
    private QueryOperator _child;
    private BoundExpression _predicate;
    private ExpressionEvaluator _evaluator;
    private readonly QueryOperator[] _inputs;

    public FilterOperator(QueryOperator child, BoundExpression predicate, ExpressionEvaluator evaluator)
    {
        _child = child;
        _predicate = predicate;
        _evaluator = evaluator;
        _inputs = [_child];
    }

    public override bool Reusable => true;

    public override void Rebind(in PlanBinding binding) => _evaluator = binding.Evaluator;

    public override bool Execute(RowSink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        // Read once per execution, so the closure keeps the evaluator that was bound when Execute
        // started.
        var evaluator = _evaluator;
        // A rejected row returns true so the child keeps scanning; only the sink can stop it.
        return _child.Execute(row =>
            !ExpressionEvaluator.IsTrue(evaluator.Evaluate(_predicate, row)) || sink(row));
    }

    public override string Describe(BoundPrinter printer)
    {
        ArgumentNullException.ThrowIfNull(printer);
        return "Filter " + printer.Print(_predicate);
    }

    public override IReadOnlyList<QueryOperator> Inputs => _inputs;
}
