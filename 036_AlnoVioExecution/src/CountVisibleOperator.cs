/*
 * Counts the rows of a table's heap file visible under the current transaction's snapshot and
 * emits them as one row, whose last slot holds the count after the input-width slots. Rebind swaps
 * in a new transaction and token and clears Count, so a cached plan can run again.
 */
using AlnoVio.Heap;
using AlnoVio.Security;
using AlnoVio.Sql;
using AlnoVio.Sql.Binding;
using AlnoVio.Sql.Catalog;
using AlnoVio.Transactions;
using AlnoVio.Values;

namespace AlnoVio.Execution;

/// <summary>
/// Produces one row carrying the number of visible rows in a table.
/// </summary>
public sealed class CountVisibleOperator : QueryOperator
{
    private readonly HeapFile heap;
    private readonly CatalogTable table;
    private readonly CommitLog commitLog;
    private readonly int inputWidth;
    /// <summary>
    /// Not readonly because Rebind replaces these for each reuse.
    /// </summary>
    private ElvitiaTransaction _transaction;
    private AccessToken _token;

    public CountVisibleOperator(HeapFile heap, CatalogTable table, ElvitiaTransaction transaction, CommitLog commitLog, AccessToken token, int inputWidth)
    {
        this.heap = heap;
        this.table = table;
        this.commitLog = commitLog;
        this.inputWidth = inputWidth;
        _transaction = transaction;
        _token = token;
    }

    public long Count { get; private set; }

    public override bool Reusable => true;

    public override void Rebind(in PlanBinding binding)
    {
        _transaction = binding.Transaction;
        _token = binding.Token;
        Count = 0;
    }

    public override bool Execute(RowSink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);

        // Copied to a local because CountVisible takes the snapshot by ref. The token field is
        // passed by ref directly.
        Snapshot snapshot = _transaction.Snapshot;
        Count = heap.CountVisible(ref _token, ref snapshot, commitLog, _transaction.Interrupt);
        // With inputWidth 2 the row is [Undefined, Undefined, count].
        ElvitiaValue[] row = new ElvitiaValue[inputWidth + 1];
        for (int i = 0; i < inputWidth; i++)
        {
            row[i] = ElvitiaValue.Undefined;
        }

        row[inputWidth] = ElvitiaValue.FromInt64(Count);
        // Returns whatever the sink returns.
        return sink(new Row(row));
    }

    public override string Describe(BoundPrinter printer) => "Count visible " + table.QualifiedName;

    public override IReadOnlyList<QueryOperator> Inputs => Array.Empty<QueryOperator>();
}
