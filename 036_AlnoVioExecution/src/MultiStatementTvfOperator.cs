using AlnoVio.Sql.Binding;
using AlnoVio.Sql.Catalog;
using AlnoVio.Values;

namespace AlnoVio.Execution;

/// <summary>
/// A multi-statement table function's materialised row stream as a leaf query operator.
/// The arguments are evaluated without an input row, and the function's rows are produced
/// on every <see cref="Execute"/>.
/// </summary>
public sealed class MultiStatementTvfOperator : QueryOperator
{
    private BoundMultiStatementTvf _tvf;
    private ExpressionEvaluator _evaluator;
    private Func<IReadOnlyDictionary<string, ElvitiaValue>, IReadOnlyList<Row>> _run;

    /// <summary>Wires the operator to the bound TVF, the evaluator, and the executor's body runner.</summary>
    public MultiStatementTvfOperator(
        BoundMultiStatementTvf tvf,
        ExpressionEvaluator evaluator,
        Func<IReadOnlyDictionary<string, ElvitiaValue>, IReadOnlyList<Row>> run)
    {
        _tvf = tvf;
        _evaluator = evaluator;
        _run = run;
    }

    /// <summary>Rows emitted so far — drives `EXPLAIN ANALYZE`'s actual-rows figure.</summary>
    public long RowsProduced { get; private set; }

    /// <inheritdoc />
    public override IReadOnlyList<QueryOperator> Inputs => Array.Empty<QueryOperator>();

    /// <inheritdoc />
    public override bool Execute(RowSink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);

        // Parameter names are matched case-insensitively.
        var parameters = new Dictionary<string, ElvitiaValue>(
            _tvf.Function.Parameters.Count, StringComparer.OrdinalIgnoreCase);

        // Arguments are matched to parameters by position and evaluated against an empty row, so
        // they cannot read columns of any input.
        for (int i = 0; i < _tvf.Function.Parameters.Count; i++)
            parameters[_tvf.Function.Parameters[i].Name] = _evaluator.Evaluate(_tvf.Arguments[i], Row.Empty);

        // The body runs in full on every Execute, and all its rows exist before the first one is
        // emitted.
        IReadOnlyList<Row> produced = _run(parameters);
        // This is set to the function's full row count before emission, so it includes rows a sink
        // never receives after stopping early.
        RowsProduced = produced.Count;

        foreach (Row row in produced)
            if (!sink(row)) return false;

        return true;
    }

    /// <inheritdoc />
    public override string ToString() => "MultiStatementTvf " + _tvf.Function.QualifiedName;
}
