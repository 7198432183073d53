using System.Runtime.CompilerServices;
using AlnoVio.Sql.Binding;
using AlnoVio.Sql.Types;
using AlnoVio.Transactions;
using AlnoVio.Values;

namespace AlnoVio.Execution;

/// <summary>
/// A physical plan node in pull mode. <see cref="Execute"/> produces the operator's
/// rows in output order into the consumer's callback and stops as soon as the callback
/// returns false — so a SELECT that only needs a few rows never evaluates the rest of
/// its input.
///
/// Operators carry their plan-time state only: the same instance can run once per
/// outer row when a subquery is correlated (the executor rebinds the correlated
/// expressions and executes again).
/// </summary>
public abstract class QueryOperator
{
    /// <summary>
    /// The flag is per thread, so a Drain running on one thread never switches other threads'
    /// executions into count-only mode.
    /// </summary>
    [ThreadStatic]
    internal static bool DrainCountOnly;     // set while Drain runs: only the count survives

    /// <summary>
    /// Produces this operator's rows into <paramref name="sink"/> until the rows run
    /// out or the sink returns false. The return says whether the source was fully
    /// drained: a false return means the sink stopped it.
    /// </summary>
    public abstract bool Execute(RowSink sink);

    /// <summary>
    /// A one-line description for EXPLAIN — this operator alone, its inputs shown as
    /// their own lines in the printed tree.
    /// </summary>
    public virtual string Describe(BoundPrinter printer) =>
        GetType().Name.Replace("Operator", string.Empty, StringComparison.Ordinal);

    /// <summary>
    /// The operators this one pulls its rows from — the tree EXPLAIN prints and the
    /// tree walks below follow. Leaves have none.
    /// </summary>
    public virtual IReadOnlyList<QueryOperator> Inputs => Array.Empty<QueryOperator>();

    /// <summary>
    /// Whether this operator can be executed again under a fresh binding by
    /// <see cref="RebindTree"/>.
    /// </summary>
    public virtual bool Reusable => false;

    /// <summary>
    /// Whether this operator and every operator below it are <see cref="Reusable"/>.
    /// </summary>
    public bool TreeReusable
    {
        get
        {
            // A non-reusable node answers without walking its inputs.
            if (!Reusable)
            {
                return false;
            }
            foreach (var input in Inputs)
            {
                if (!input.TreeReusable)
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Re-points this operator's bound state at a fresh execution context. Does nothing
    /// by default.
    /// </summary>
    public virtual void Rebind(in PlanBinding binding) { }

    /// <summary>
    /// Rebinds the whole tree — this operator and every input below it — through the
    /// <see cref="Inputs"/> EXPLAIN already walks, so every node overrides one method
    /// instead of reaching through its inputs' fields.
    /// </summary>
    public void RebindTree(in PlanBinding binding)
    {
        // Parent first, then its inputs depth-first, following the same Inputs tree EXPLAIN
        // prints.
        Rebind(binding);
        foreach (var input in Inputs)
        {
            input.RebindTree(binding);
        }
    }

    /// <summary>
    /// The memory budget of the statement this operator runs in.
    /// </summary>
    public MemoryBudget Budget { get; set; }

    /// <summary>
    /// The statement's interrupt (cancellation and deadline).
    /// </summary>
    public StatementInterrupt Interrupt { get; set; }

    /// <summary>
    /// Sets the execution context on this operator and every operator below it; callers
    /// use this rather than visiting the tree themselves, so a future operator is covered
    /// where it is added.
    /// </summary>
    public void UseExecution(MemoryBudget budget, StatementInterrupt interrupt)
    {
        Budget = budget;
        Interrupt = interrupt;
        foreach (var input in Inputs)
        {
            input.UseExecution(budget, interrupt);
        }
    }

    /// <summary>
    /// Drains the operator without accumulating the rows and returns how many rows it
    /// produced.
    /// </summary>
    public long Drain()
    {
        // The finally block clears the flag even if Execute throws, so later executions on this
        // thread go back to keeping rows.
        DrainCountOnly = true;
        try
        {
            long count = 0;
            // The sink always returns true, so the whole source is pulled and Execute's return is
            // not needed.
            Execute(_ => { count++; return true; });
            return count;
        }
        finally
        {
            DrainCountOnly = false;
        }
    }

    /// <summary>Collects the operator's rows into a list (EXPLAIN, tests, the sort's drain).</summary>
    public List<Row> ToList()
    {
        var rows = new List<Row>(1);
        Execute(row => { rows.Add(row); return true; });
        return rows;
    }

    /// <summary>
    /// Materializes the operator's rows plain — what an operator drains its input into
    /// (sort, DISTINCT, window, merge-join build). Collects through the pooled collector.
    /// </summary>
    public IReadOnlyList<Row> Materialize()
    {
        var collector = RowCollector.Rent();
        try
        {
            Execute(collector.Sink);
            // The list is taken before the finally block's Return, which drops the collector's
            // references. After that the list belongs only to the caller.
            return collector.TakeList();
        }
        finally
        {
            collector.Return();
        }
    }

    /// <summary>Collects an operator's full output into the terminal (<see cref="QueryResult"/>), and the SELECT path's materialization.</summary>
    public virtual QueryResult MaterializeResult(
        IReadOnlyList<string> columns,
        IReadOnlyList<SqlType>? columnTypes = null)
    {
        var collector = RowCollector.Rent();
        try
        {
            Execute(collector.Sink);
            // As in Materialize, the result is built before Return clears the collector.
            return collector.TakeQueryResult(columns, columnTypes);
        }
        finally
        {
            collector.Return();
        }
    }

    /// <summary>
    /// A scalar pull: an operator whose whole output is one value can return it here
    /// without materializing a result. Declines by default.
    /// </summary>
    public virtual bool TryMaterializeScalar(out ElvitiaValue? value)
    {
        value = null;
        return false;
    }

    /// <summary>
    /// The thread's collector, rented instead of allocated per query. The sink references
    /// its collector's own Accept; the collector is returned in the caller's finally, so a
    /// sink can never outlive the point where its buffers are recycled. An in-use collector
    /// (nested use) falls back to a fresh allocation.
    /// </summary>
    private sealed class RowCollector
    {
        [ThreadStatic]
        private static RowCollector? t_current;

        private Row? _first;
        private List<Row>? _many;
        private int _count;
        private bool _inUse;

        private RowCollector()
        {
            Sink = new RowSink(Accept);
        }

        public RowSink Sink { get; }

        public static RowCollector Rent()
        {
            // One collector is created lazily per thread and reused by later statements on that
            // thread.
            var collector = t_current ?? (t_current = new RowCollector());
            if (collector._inUse)
            {
                // A nested rent gets a private collector that never enters t_current, so the outer
                // use keeps its buffers untouched.
                collector = new RowCollector();
            }
            collector._inUse = true;
            // State is reset on every rent because the previous use may have ended with a throw
            // before the caller took its rows.
            collector._first = null;
            collector._many = null;
            collector._count = 0;
            return collector;
        }

        public void Return()
        {
            _first = null;        // the rows now belong to the caller (or are being dropped with a throw)
            _many = null;
            _count = 0;
            // Cleared last, so the collector becomes rentable only after its references are
            // dropped.
            _inUse = false;
        }

        private bool Accept(Row row)
        {
            if (_count == 0)
            {
                // First row is held without a list — empty and single results never allocate.
                _first = row;
                _count = 1;
                return true;
            }
            if (_count == 1)
            {
                // The second row promotes the held row into a list. After three rows, _count is 3
                // and _many holds all three in arrival order.
                _many = new List<Row>(8) { _first! };
                _count = 2;
            }
            _many!.Add(row);
            _count++;
            // It never returns false, so collecting never cuts a source short.
            return true;
        }

        public IReadOnlyList<Row> TakeList()
        {
            if (_count == 0)
            {
                return Array.Empty<Row>();
            }
            return _count == 1
                ? new Row[] { _first! }
                : _many!;
        }

        public QueryResult TakeQueryResult(IReadOnlyList<string> columns, IReadOnlyList<SqlType>? columnTypes)
        {
            if (_count == 0)
            {
                // An empty result passes neither a row nor a list. One row goes in the single-row
                // argument, more rows in the list argument.
                return new QueryResult(columns, null, null, 0, columnTypes);
            }
            return _count == 1
                ? new QueryResult(columns, _first, null, 0, columnTypes)
                : new QueryResult(columns, null, _many, 0, columnTypes);
        }
    }
}
