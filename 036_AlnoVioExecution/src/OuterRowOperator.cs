using AlnoVio.Sql.Binding;
namespace AlnoVio.Execution;

/// <summary>
/// The correlated side of an <see cref="ApplyOperator"/> — transparent provenance,
/// exactly like <see cref="TableScanOperator"/> or <see cref="FilterOperator"/>. It reproduces
/// the rows the evaluator's OuterRow reference currently points at: during Describe those are
/// the prototype row (which is all EXPLAIN and the normalized signature ever see, so plan-cache
/// keys are statement-independent), and during execution the apply swaps in each outer row before
/// driving these inputs. Without it a correlated apply would have two uncorrelated inputs
/// and be wrongly indistinguishable from an uncorrelated one.
/// </summary>
public sealed class OuterRowOperator : QueryOperator
{
    private QueryOperator _child;
    private ExpressionEvaluator _evaluator;
    private readonly QueryOperator[] _inputs;

    public OuterRowOperator(QueryOperator child, ExpressionEvaluator evaluator)
    {
        _child = child;
        _evaluator = evaluator;
        _inputs = [_child];
    }

    public override bool Reusable => true;

    public override void Rebind(in PlanBinding binding) => _evaluator = binding.Evaluator;

    public override bool Execute(RowSink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        // Read once per Execute: the row the enclosing apply set for this iteration is used for
        // every child row.
        var outer = _evaluator.OuterRow;
        // Outer columns come first, so child columns sit after the outer row's width in the
        // combined row.
        return _child.Execute(row => sink(Row.Concat(outer, row)));
    }

    public override string Describe(BoundPrinter printer) => "Correlate";

    public override IReadOnlyList<QueryOperator> Inputs => _inputs;
}
