using AlnoVio.Sql.Binding;
using AlnoVio.Udf;
using AlnoVio.Values;

namespace AlnoVio.Execution;

/// <summary>
/// FROM name(args) where name is a binary TVF.
/// The host calls the plugin; the plugin writes rows
/// into the host's pin-scoped scratch.
/// </summary>
public sealed class ExternalTvfOperator : QueryOperator
{
    private readonly BoundExternalTvf _tvf;
    private readonly ExpressionEvaluator _evaluator;

    /// <summary>Initializes a new instance of the <see cref="ExternalTvfOperator"/> class.</summary>
    public ExternalTvfOperator(BoundExternalTvf tvf, ExpressionEvaluator evaluator)
    {
        _tvf = tvf;
        _evaluator = evaluator;
    }

    /// <summary>Gets the number of rows produced by the evaluated table-valued function.</summary>
    public long RowsProduced { get; private set; }

    /// <inheritdoc />
    public override IReadOnlyList<QueryOperator> Inputs => Array.Empty<QueryOperator>();

    /// <inheritdoc />
    public override bool Execute(RowSink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);

        if (_tvf.Function.External is not IElvitiaTableValuedUdf instance)
        {
            throw new InvalidOperationException(
                $"binary TVF '{_tvf.Function.QualifiedName}' has no table-valued plugin instance");
        }

        // The arguments are evaluated once, against an empty row, before the plugin is called.
        // With no arguments the array is empty.
        ElvitiaValue[] arguments = new ElvitiaValue[_tvf.Arguments.Count];
        for (int i = 0; i < _tvf.Arguments.Count; i++)
        {
            arguments[i] = _evaluator.Evaluate(_tvf.Arguments[i], Row.Empty);
        }

        long produced = 0;
        bool keepGoing = true;
        instance.Execute(arguments, values =>
        {
            // Once the sink has refused a row, any rows the plugin still offers are dropped
            // without reaching the sink. Returning false asks the plugin to stop.
            if (!keepGoing)
            {
                return false;
            }

            // The column count is checked on every row. A mismatch throws out of the plugin's
            // callback, and RowsProduced then keeps its earlier value.
            if (values.Length != _tvf.Function.ReturnTableColumns.Count)
            {
                throw new InvalidOperationException(
                    $"binary TVF '{_tvf.Function.QualifiedName}' produced {values.Length} " +
                    $"column(s); declared {_tvf.Function.ReturnTableColumns.Count}");
            }

            // Each row is owned by whatever the sink does with it. A later
            // LEFT JOIN row outlives this pin, so it is copied out before the
            // sink sees it.
            ElvitiaValue[] owned = new ElvitiaValue[values.Length];
            values.CopyTo(owned);

            // This counts every row handed to the sink, including the one it refused.
            produced++;
            if (!sink(new Row(owned)))
            {
                keepGoing = false;
                return false;
            }

            return true;
        });

        RowsProduced = produced;
        // This is false only when the sink stopped the scan early.
        return keepGoing;
    }

    /// <inheritdoc />
    public override string ToString() => "ExternalTvf " + _tvf.Function.QualifiedName;
}
