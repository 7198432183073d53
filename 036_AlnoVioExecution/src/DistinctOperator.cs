using AlnoVio.Sql.Binding;
using AlnoVio.Values;

namespace AlnoVio.Execution;

/// <summary>Removes duplicate rows, keyed on the whole row; each row that passes reserves its cost against the memory budget.</summary>
public sealed class DistinctOperator : QueryOperator
{
    public DistinctOperator(QueryOperator child)
    {
        _child = child;
        _inputs = new QueryOperator[] { _child };
    }
    private QueryOperator _child;

    public override bool Reusable => true;

    public override bool Execute(RowSink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        // A new set for each run, so a reused operator never carries rows over from an earlier
        // execution.
        var seen = new HashSet<RowKey>();
        return _child.Execute(row =>
        {
            // Returning true for a duplicate skips it but keeps the child producing rows. Only the
            // first copy of a row reserves memory and reaches the sink.
            if (!seen.Add(new RowKey(row))) return true;
            Budget?.Reserve(MemoryBudget.RowCost(row.Length));
            return sink(row);
        });
    }

    public override string Describe(BoundPrinter printer) => "Distinct";

    private readonly QueryOperator[] _inputs;

    public override IReadOnlyList<QueryOperator> Inputs => _inputs;
}
