using AlnoVio.Sql.Binding;
using AlnoVio.Sql.Types;
using AlnoVio.Values;
using AlnoVio.Primitives;
namespace AlnoVio.Execution;

/// <summary>Evaluates the expression list for every row of the child, producing one new row per input row.</summary>
public sealed class ProjectOperator : QueryOperator
{
    private QueryOperator _child;
    private IReadOnlyList<BoundExpression> _outputs;
    private ExpressionEvaluator _evaluator;
    private RowSink? _activeSink;
    private RowSink? _projectSink;
    private bool _emitCell;
    private ElvitiaValue _emittedCell;
    private bool _hasEmittedCell;
    private readonly QueryOperator[] _inputs;

    public ProjectOperator(QueryOperator child, IReadOnlyList<BoundExpression> outputs, ExpressionEvaluator evaluator)
    {
        _child = child;
        _outputs = outputs;
        _evaluator = evaluator;
        _inputs = [_child];
    }

    /// <summary>The projected output expressions, one per output column. Used by the explicit-
    /// parallel path to clone the projection per worker; not part of the normal pull path.</summary>
    public IReadOnlyList<BoundExpression> Outputs => _outputs;

    /// <summary>The evaluator this projection's output expressions are interpreted against. The
    /// parallel-exchange clone keys on it as the scope that decides which sub-plans to duplicate per
    /// worker — see <c>ParallelDoKeyLookupOperator</c>'s clone logic for why that scope correlates
    /// only within one statement. Not part of the normal pull path.</summary>
    public ExpressionEvaluator Evaluator => _evaluator;

    public override bool Reusable => true;

    public override void Rebind(in PlanBinding binding) => _evaluator = binding.Evaluator;

    public override QueryResult MaterializeResult(IReadOnlyList<string> columns, IReadOnlyList<SqlType>? columnTypes = null)
    {
        // The single-cell path applies only to one output column over a SingleRowOperator child;
        // anything else goes through the general row materialization.
        if (_outputs.Count != 1 || _child is not SingleRowOperator)
        {
            return base.MaterializeResult(columns, columnTypes);
        }

        // Emit mode makes ProjectRow keep the cell instead of building a row. The finally block
        // clears it so later Execute calls produce rows normally.
        _emitCell = true;
        _hasEmittedCell = false;
        try
        {
            // In emit mode this sink is never reached, because ProjectRow stops after storing the
            // first cell.
            Execute(_ => true);
            // No stored cell means the child produced no row, so the result is empty rather than a
            // single NULL cell.
            return !_hasEmittedCell ? QueryResult.Empty(columns, columnTypes) : QueryResult.FromCell(columns, _emittedCell, Rid.None, columnTypes);
        }
        finally
        {
            _emitCell = false;
            _hasEmittedCell = false;
        }
    }

    public override bool TryMaterializeScalar(out ElvitiaValue? value)
    {
        if (_outputs.Count != 1 || _child is not SingleRowOperator)
        {
            return base.TryMaterializeScalar(out value);
        }

        _emitCell = true;
        _hasEmittedCell = false;
        try
        {
            Execute(_ => true);
            // Returns true even when no row came back; a null value means "no row", not a failure.
            value = _hasEmittedCell ? _emittedCell : null;
            return true;
        }
        finally
        {
            _emitCell = false;
            _hasEmittedCell = false;
        }
    }

    public override bool Execute(RowSink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        _activeSink = sink;
        // The delegate is created once and reused across executions. It reads the current sink
        // from _activeSink.
        _projectSink ??= ProjectRow;
        try
        {
            return _child.Execute(_projectSink);
        }
        finally
        {
            // Cleared even on exception, so the caller's sink is not kept past the run.
            _activeSink = null;
        }
    }

    private bool ProjectRow(Row row)
    {
        // One output column skips the array allocation and wraps the cell directly.
        if (_outputs.Count == 1)
        {
            var cell = _evaluator.Evaluate(_outputs[0], row);
            if (_emitCell)
            {
                _emittedCell = cell;
                _hasEmittedCell = true;
                // False stops the child after its first row, so only the first cell is kept.
                return false;
            }

            return _activeSink!(Row.Single(cell));
        }

        var values = new ElvitiaValue[_outputs.Count];
        for (var i = 0; i < _outputs.Count; i++)
        {
            values[i] = _evaluator.Evaluate(_outputs[i], row);
        }

        return _activeSink!(new Row(values));
    }

    public override string Describe(BoundPrinter printer)
    {
        ArgumentNullException.ThrowIfNull(printer);
        return "Project " + string.Join(", ", _outputs.Select(printer.Print));
    }

    public override IReadOnlyList<QueryOperator> Inputs => _inputs;
}
