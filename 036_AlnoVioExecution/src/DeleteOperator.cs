using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using AlnoVio.Heap;
using AlnoVio.Primitives;
using AlnoVio.Security;
using AlnoVio.Sql.Binding;
using AlnoVio.Sql.Catalog;
using AlnoVio.Transactions;

namespace AlnoVio.Execution;

/// <summary>
/// Tombstones every heap row its input yields, enforcing foreign-key parents
/// first when a target table, commit log and reference set are supplied.
/// </summary>
public sealed class DeleteOperator : QueryOperator
{
    // One budget tick per spooled victim RID — the delete buffers its whole
    // input before tombstoning.
    private static readonly long RidCost = Unsafe.SizeOf<Rid>();

    private HeapFile _heap;
    private readonly QueryOperator _rows;
    private readonly QueryOperator[] _inputs;
    private CatalogTable? _target;
    private CommitLog? _commitLog;
    private ForeignKeys? _references;
    private ElvitiaTransaction _transaction;
    private AccessToken _token;

    public DeleteOperator(HeapFile heap, ElvitiaTransaction transaction, QueryOperator rows, AccessToken token,
        CatalogTable? target = null, CommitLog? commitLog = null, ForeignKeys? references = null)
    {
        _heap = heap;
        _rows = rows;
        _target = target;
        _commitLog = commitLog;
        _references = references;
        _transaction = transaction;
        _token = token;
        _inputs = [_rows];
    }

    /// <summary>Rows deleted by the last execution.</summary>
    public long RowsWritten { get; private set; }

    /// <summary>
    /// A cached DELETE is a tombstone-by-RID stream replayed under the new
    /// transaction and token. <see cref="RowsWritten"/> resets per run.
    /// </summary>
    public override bool Reusable => true;

    public override void Rebind(in PlanBinding binding)
    {
        // Only the transaction and token are swapped; heap, target, commit log and foreign-key set
        // stay as constructed and are reused by every run.
        _transaction = binding.Transaction;
        _token = binding.Token;
        RowsWritten = 0;
    }

    public override bool Execute(RowSink sink)
    {
        // Evaluate the full input before tombstoning, so the input never
        // re-reads rows this delete has already removed (the Halloween hazard).
        ArgumentNullException.ThrowIfNull(sink);
        // Reset before reading input, so a run that throws part-way reports only the rows it
        // deleted.
        RowsWritten = 0;
        var pending = new List<Rid>();
        _rows.Execute(row =>
        {
            // Budget is reserved before each RID is kept. If the reservation throws, no row has
            // been tombstoned yet.
            Budget?.Reserve(RidCost);
            pending.Add(row.Rid);
            return true;
        });
        foreach (var rid in pending)
        {
            var refs = _references;
            // Parent references are checked only when target, commit log and reference set are all
            // supplied and the row is still visible under this snapshot. Otherwise the row is
            // deleted unchecked.
            if (refs is not null && _target is not null && _commitLog is not null &&
                _heap.TryReadVisible(ref _token, rid, _transaction.Snapshot, _commitLog, out var old))
            {
                // Runs before this RID's delete, so a throw leaves it in place. RIDs earlier in
                // the list are already tombstoned by then.
                refs.EnforceParent(_target, old, _transaction, rid);
            }
            // RIDs for which Delete returns false are not counted.
            if (_heap.Delete(ref _token, _transaction, rid))
                RowsWritten++;
        }
        return true;
    }

    public override string Describe(BoundPrinter printer) => "Delete";

    public override IReadOnlyList<QueryOperator> Inputs => _inputs;
}
