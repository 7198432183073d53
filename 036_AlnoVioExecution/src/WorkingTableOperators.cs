using AlnoVio.Sql.Binding;

namespace AlnoVio.Execution;

/// <summary>A recursive CTE: the anchors seed the working table, then the recursive arms are run
/// against it pass after pass until a pass produces no rows, deduplicating across passes unless the
/// CTE is ALL. Charges every working-set row through the memory budget and stops with an error past
/// the iteration limit.</summary>
public sealed class RecursiveCteOperator : QueryOperator
{
    private readonly IReadOnlyList<QueryOperator> _anchors;
    private readonly IReadOnlyList<QueryOperator> _recursiveArms;
    private readonly List<Row> _workingTable;
    private readonly bool _isAll;
    private readonly int _width;
    private readonly int _maxIterations;

    public RecursiveCteOperator(
        IReadOnlyList<QueryOperator> anchors,
        IReadOnlyList<QueryOperator> recursiveArms,
        List<Row> workingTable,
        bool isAll,
        int width,
        int maxIterations = 10000)
    {
        _anchors = anchors;
        _recursiveArms = recursiveArms;
        _workingTable = workingTable;
        _isAll = isAll;
        _width = width;
        _maxIterations = maxIterations;
    }

    /// <summary>How many expansion passes the working table took — the iteration count a non-terminating
    /// definition dies at.</summary>
    public int Iterations { get; private set; }

    public override IReadOnlyList<QueryOperator> Inputs => [.. _anchors, .. _recursiveArms];

    public override bool Execute(RowSink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        // These are reset on each run, so a reused operator starts from zero passes and an empty
        // working table.
        Iterations = 0;
        _workingTable.Clear();

        var result = new List<Row>();
        // Null under ALL turns dedup off. Under UNION the set also holds the anchor rows, so later
        // passes drop repeats of them.
        var seen = _isAll ? null : new HashSet<RowKey>();

        foreach (var anchor in _anchors)
        {
            // Rows are buffered in result, so an early stop here returns before the sink has seen
            // anything.
            if (!anchor.Execute(row =>
            {
                Budget?.Reserve(MemoryBudget.RowCost(_width));
                var copy = Copy(row, _width);
                _workingTable.Add(copy);
                result.Add(copy);
                seen?.Add(new RowKey(copy));
                return true;
            })) return false;
        }

        while (_workingTable.Count > 0)
        {
            // The check comes before counting. With a limit of 10000, a definition still producing
            // rows after pass 10000 throws, and with no anchor rows the loop never runs.
            if (Iterations >= _maxIterations)
                throw new InvalidOperationException(
                    $"recursive CTE exceeded {_maxIterations} iterations — add a tighter filter or " +
                    "raise the limit only if the expansion is known to be finite");
            Iterations++;

            // New rows collect apart from the working table, so every arm in a pass reads only the
            // previous pass's rows.
            var next = new List<Row>();
            foreach (var arm in _recursiveArms)
            {
                if (!arm.Execute(row =>
                {
                    // The row is charged before the dedup check, so rows dropped as duplicates
                    // still count against the budget.
                    Budget?.Reserve(MemoryBudget.RowCost(_width));
                    var copy = Copy(row, _width);
                    // Dedup is the fixed-point's own guard under UNION (not ALL): a fringe that stops
                    // producing new values converges instead of looping.
                    if (seen is not null && !seen.Add(new RowKey(copy))) return true;
                    next.Add(copy);
                    result.Add(copy);
                    return true;
                })) return false;
            }

            _workingTable.Clear();
            _workingTable.AddRange(next);
        }

        // Output starts only at the fixed point, so when the limit throws, the sink has received
        // nothing.
        foreach (var row in result)
            if (!sink(row)) return false;
        return true;
    }

    /// <summary>An owned copy at the table's width — an operator may reuse its scratch row, and the
    /// rows are kept past that reuse.</summary>
    private static Row Copy(Row row, int width)
    {
        var values = new AlnoVio.Values.ElvitiaValue[width];
        // Narrower rows are padded with default values and wider ones are cut to the width; the
        // Rid carries over.
        row.Values.AsSpan(0, Math.Min(width, row.Length)).CopyTo(values);
        return new Row(values) { Rid = row.Rid };
    }

    public override string Describe(BoundPrinter printer)
        => $"RecursiveCte iterations≤{_maxIterations}";

    private readonly struct RowKey : IEquatable<RowKey>
    {
        private readonly Row _row;

        public RowKey(Row row)
            => _row = row;

        public bool Equals(RowKey other)
        {
            if (_row.Length != other._row.Length) return false;
            for (var i = 0; i < _row.Length; i++)
                if (_row[i].CompareTo(other._row[i]) != 0) return false;
            return true;
        }

        public override bool Equals(object? obj) => obj is RowKey other && Equals(other);

        public override int GetHashCode()
        {
            var h = new HashCode();
            for (var i = 0; i < _row.Length; i++) h.Add(_row[i]);
            return h.ToHashCode();
        }
    }
}

/// <summary>Scans a recursive CTE's working table, which the fixed-point loop refills between
/// expansion passes.</summary>
public sealed class WorkingTableScanOperator : QueryOperator
{
    private readonly List<Row> _workingTable;
    private readonly int _width;

    public WorkingTableScanOperator(List<Row> workingTable, int width)
    {
        _workingTable = workingTable;
        _width = width;
    }

    public override IReadOnlyList<QueryOperator> Inputs => Array.Empty<QueryOperator>();

    public override bool Execute(RowSink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        foreach (var row in _workingTable)
        {
            // Full-width rows pass through as-is; any other row is passed on as a fresh
            // full-width copy.
            if (row.Length == _width)
            {
                if (!sink(row)) return false;
            }
            else
            {
                var values = new AlnoVio.Values.ElvitiaValue[_width];
                row.Values.AsSpan(0, Math.Min(_width, row.Length)).CopyTo(values);
                if (!sink(new Row(values) { Rid = row.Rid })) return false;
            }
        }
        return true;
    }

    public override string Describe(BoundPrinter printer) => "WorkingTableScan";
}
