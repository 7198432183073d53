using AlnoVio.Sql.Ast;
using AlnoVio.Sql.Binding;
using AlnoVio.Values;

namespace AlnoVio.Execution;

/// <summary>UNION, INTERSECT and EXCEPT, each in an ALL form and a distinct form.
/// UNION ALL streams the left child, then the right child. Every other shape streams the
/// left child. INTERSECT and EXCEPT admit or reject each left row against an occurrence
/// count of the right child's rows. The distinct forms keep the key of every emitted row
/// and skip repeats. A distinct UNION then streams the right child's rows that were not
/// already emitted. Rows are compared through <see cref="RowKey"/>. Every kept row or
/// counted key reserves memory against the query budget.</summary>
public sealed class SetOperationOperator : QueryOperator
{
    private QueryOperator _left;
    private QueryOperator _right;
    private SetOperator _op;
    private bool _all;
    private readonly QueryOperator[] _inputs;

    public SetOperationOperator(QueryOperator left, QueryOperator right, SetOperator op, bool isAll)
    {
        _left = left;
        _right = right;
        _op = op;
        _all = isAll;
        _inputs = new QueryOperator[] { _left, _right };
    }

    public override bool Execute(RowSink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        if (_op == SetOperator.Union && _all)
            return _left.Execute(sink) && _right.Execute(sink);
        // UNION needs no counts, because Admits always accepts. INTERSECT and EXCEPT drain the
        // whole right child before the left child starts.
        Dictionary<RowKey, int> counts = _op == SetOperator.Union
            ? new Dictionary<RowKey, int>()
            : Multiset(_right);
        HashSet<RowKey>? emitted = _all ? null : new HashSet<RowKey>();
        bool cont = _left.Execute(row =>
        {
            var key = new RowKey(row);
            // The key is recorded before Admits runs, so a rejected row is remembered too. In the
            // distinct forms each key reaches Admits at most once.
            if (emitted is not null && !emitted.Add(key))
                return true;
            if (emitted is not null)
                Budget?.Reserve(MemoryBudget.RowCost(row.Length));
            if (!Admits(counts, key))
                return true;
            return sink(row);
        });
        // INTERSECT and EXCEPT are done once the left child ends. A stopped sink returns false
        // without reading the right child.
        if (!cont || _op != SetOperator.Union)
            return cont;
        // The distinct union's right child: every row the left side did not already emit.
        return _right.Execute(row =>
        {
            var key = new RowKey(row);
            // emitted is never null here, because UNION ALL has already returned.
            if (!emitted!.Add(key))
                return true;
            Budget?.Reserve(MemoryBudget.RowCost(row.Length));
            return sink(row);
        });
    }

    public override string Describe(BoundPrinter printer)
    {
        return _all ? $"{_op} ALL".ToUpperInvariant() : _op.ToString().ToUpperInvariant();
    }

    /// <summary>The two set-operation children, Left then Right.</summary>
    public override IReadOnlyList<QueryOperator> Inputs => _inputs;

    // Decides one left row. UNION admits it. INTERSECT admits a row that is still counted on
    // the right. EXCEPT admits a row that is not counted there. The ALL forms consume one
    // right occurrence per match.
    private bool Admits(Dictionary<RowKey, int> counts, RowKey key)
    {
        switch (_op)
        {
            case SetOperator.Union:
                return true;
            case SetOperator.Intersect:
                if (counts.TryGetValue(key, out int left) && left > 0)
                {
                    // Only the ALL form uses up a right occurrence. Left {a,a,a} INTERSECT ALL
                    // right {a,a} emits a twice.
                    if (_all)
                        counts[key] = left - 1;
                    return true;
                }

                return false;
            default:
                // Left {a,a,a} EXCEPT ALL right {a} rejects the first a, using up the count, then
                // emits the other two.
                if (!counts.TryGetValue(key, out int right) || right == 0)
                    return true;
                if (_all)
                    counts[key] = right - 1;
                return false;
        }
    }

    // Counts the occurrences of each distinct row. Each new key reserves its row's cost.
    private Dictionary<RowKey, int> Multiset(QueryOperator source)
    {
        var counts = new Dictionary<RowKey, int>();
        source.Execute(row =>
        {
            var key = new RowKey(row);
            if (counts.TryGetValue(key, out int existing))
                counts[key] = existing + 1;
            else
            {
                counts[key] = 1;
                // Only a key's first occurrence reserves memory. Repeats just raise the count.
                Budget?.Reserve(MemoryBudget.RowCost(row.Length));
            }

            return true;
        });
        return counts;
    }
}
