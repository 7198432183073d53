/*
 * Feeds the sink one empty row and passes back the sink's answer; it keeps no state.
 */
using AlnoVio.Values;

namespace AlnoVio.Execution;

/// <summary>Produces exactly one zero-width row, no side effects.</summary>
public sealed class SingleRowOperator : QueryOperator
{
    /// <summary>
    /// Each run repeats the same single row, so the operator can be run again.
    /// </summary>
    public override bool Reusable => true;

    public override bool Execute(RowSink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        return sink(Row.Empty);
    }

    public override string Describe(AlnoVio.Sql.Binding.BoundPrinter printer) => "OneRow";
}
