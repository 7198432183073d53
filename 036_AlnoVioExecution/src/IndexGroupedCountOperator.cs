using AlnoVio.Heap;
using AlnoVio.Indexing;
using AlnoVio.Security;
using AlnoVio.Sql.Binding;
using AlnoVio.Sql.Catalog;
using AlnoVio.Transactions;
using AlnoVio.Values;

namespace AlnoVio.Execution;

/// <summary>
/// GROUP BY COUNT(*) driven by one scan of an int64 index -- the same
/// group-count as <see cref="GroupedCountOperator"/>, minus the heap record
/// walk: on an all-visible table with an int64 key index it reads only the
/// leaf chain.
///
/// The index carries no version data, so its run sums are used only when
/// every heap page is all-visible to the transaction; otherwise the operator
/// falls back to the heap walk.
/// </summary>
public sealed class IndexGroupedCountOperator : QueryOperator
{
    private HeapFile heap;
    private PathIndex index;
    private CatalogTable table;
    private CatalogColumn groupColumn;
    private CommitLog commitLog;
    private ElvitiaTransaction _transaction;
    private AccessToken _token;
    private int width;
    private bool compact;

    public IndexGroupedCountOperator(
        HeapFile heap, PathIndex index, CatalogTable table, CatalogColumn groupColumn,
        ElvitiaTransaction transaction, CommitLog commitLog, AccessToken token,
        int inputWidth, bool compactOutput = false)
    {
        this.heap = heap;
        this.index = index;
        this.table = table;
        this.groupColumn = groupColumn;
        this.commitLog = commitLog;
        width = inputWidth;
        compact = compactOutput;

        _transaction = transaction;
        _token = token;
    }

    /// <summary>Whether the operator emits the two output columns only.</summary>
    public bool CompactOutput => compact;

    /// <summary>Rows counted.</summary>
    public long RowsSeen { get; private set; }

    /// <summary>Emitted groups.</summary>
    public long GroupCount { get; private set; }

    /// <summary>Graph-stable by construction -- the same index, heap, table.</summary>
    public override bool Reusable => true;

    /// <summary>Re-routes to the running transaction; counters zero.</summary>
    public override void Rebind(in PlanBinding binding)
    {
        // Only the transaction and token change; the heap, index and table stay bound.
        _transaction = binding.Transaction;
        _token = binding.Token;
        RowsSeen = 0;
        GroupCount = 0;
    }

    public override bool Execute(RowSink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        RowsSeen = 0;
        GroupCount = 0;

        // The index's runs stand for the rows only when every heap page is
        // all-visible; otherwise, or when the runs cannot be collected, the
        // heap walk runs instead.
        if (!heap.IsFullyAllVisible(in _token, _transaction.Snapshot)
            || !index.TryCollectInt64GroupRuns(out long[]? keys, out int[]? counts, out int groups, out long total))
        {
            return FallbackHeap(sink);
        }
        // When there is nothing to count, no rows are emitted and the result still reports
        // success.
        if (total == 0 || groups == 0)
        {
            return true;
        }

        int key = groupColumn.Ordinal;
        // RowsSeen holds the index total even if the sink stops early or empty runs are skipped.
        RowsSeen = total;
        for (int index = 0; index < groups; index++)
        {
            // The interrupt is checked every 16 groups: at 0, 16, 32 and so on.
            if ((index & 15) == 0)
            {
                _transaction.Interrupt.ThrowIfRequested();
            }
            int count = counts![index];
            // A run with a zero count emits no row and does not add to GroupCount.
            if (count == 0)
            {
                continue;
            }
            GroupCount++;
            // Compact output carries only key and count; otherwise the row
            // keeps the input width with the key in place and the count
            // appended.
            ElvitiaValue value = ElvitiaValue.FromInt64(keys![index]);
            if (compact)
            {
                // A false from the sink ends the scan, and the false is passed back to the caller.
                if (!sink(new Row([value, ElvitiaValue.FromInt64(count)])))
                {
                    return false;
                }
                continue;
            }
            // For example, with width 3 and key ordinal 1 the row is [Undefined, key, Undefined,
            // count].
            ElvitiaValue[] output = new ElvitiaValue[width + 1];
            for (int i = 0; i < width; i++)
            {
                output[i] = ElvitiaValue.Undefined;
            }
            // The unsigned compare rejects negative and too-large ordinals in one test; either way
            // the key columns stay Undefined.
            if ((uint)key < (uint)width)
            {
                output[key] = value;
            }
            output[width] = ElvitiaValue.FromInt64(count);
            if (!sink(new Row(output)))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The heap walk of the <see cref="GroupedCountOperator"/> twin, copying
    /// its counters.
    /// </summary>
    private bool FallbackHeap(RowSink sink)
    {
        // A fresh heap-walk operator is built on every fallback and uses the currently bound
        // transaction and token.
        GroupedCountOperator fallback = new(heap, table, groupColumn, _transaction, commitLog, _token, width, compact);
        bool proceed = fallback.Execute(sink);
        RowsSeen = fallback.RowsSeen;
        GroupCount = fallback.GroupCount;
        return proceed;
    }

    public override string Describe(BoundPrinter printer)
    {
        string text = $"Count {table.QualifiedName} by {groupColumn.Name} via index";
        return compact ? text + "; Project key, count" : text;
    }

    public override IReadOnlyList<QueryOperator> Inputs => [];
}
