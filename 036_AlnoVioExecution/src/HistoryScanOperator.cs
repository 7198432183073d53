/*
 * Reads every stored version of a history table and emits those whose commit-log lifetime lies
 * within the requested slice. Each emitted row holds the table's columns decoded from the version
 * image, followed by the period start and end as UTC timestamps. Each row also carries the
 * version's Rid. The scan stops early when the sink returns false, which Execute reports as its
 * result.
 */
using System.Globalization;
using AlnoVio.Sql.Catalog;
using AlnoVio.Heap;
using AlnoVio.Records;
using AlnoVio.Security;
using AlnoVio.Transactions;
using AlnoVio.Values;

namespace AlnoVio.Execution;

/// <summary>
/// Temporal history access for a HISTORY table: walks EVERY heap version in place,
/// stamps each with its lifetime from the commit log, and returns the user
/// columns plus the two period columns (start, end) for every version whose
/// lifetime falls in the slice.  Each returned row carries the version's Rid.
/// </summary>
public sealed class HistoryScanOperator : QueryOperator
{
    private readonly HeapFile _heap;
    private readonly CatalogTable _table;
    private readonly ElvitiaTransaction _transaction;
    private readonly CommitLog _commitLog;
    private readonly AccessToken _token;
    private readonly HistorySlice _slice;
    private readonly long _fromTicks, _toTicks;
    public HistoryScanOperator(
        HeapFile heap, CatalogTable table, ElvitiaTransaction transaction, CommitLog commitLog,
        AccessToken token, HistorySlice slice, long fromTicks, long toTicks)
    {
        _heap = heap; _table = table; _transaction = transaction; _commitLog = commitLog;
        _token = token; _slice = slice; _fromTicks = fromTicks; _toTicks = toTicks;
    }
    public long VersionsWalked { get; private set; }
    public long RowsRead { get; private set; }
    /// <summary>Members read while filling the returned rows.</summary>
    public long MembersRead { get; private set; }

    public override bool Execute(RowSink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        var columns = _table.Columns;
        var schema = _heap.Schema;
        bool stopped = false;
        _heap.ScanEveryVersion(_token, (rid, record) =>
        {
            _transaction.Interrupt.ThrowIfRequested();
            VersionsWalked++;
            if (record.Length < 16) return true;   // runt image - no stamp
            var stamp = VersionStamp.From(record);
            // Versions with no lifetime from the commit log, or with one outside the slice and its
            // bounds, are skipped without counting in RowsRead.
            var lifetime = VersionHistory.LifetimeOf(stamp, _commitLog);
            if (lifetime is null || !VersionHistory.IsIn(lifetime.Value, _slice, _fromTicks, _toTicks)) return true;
            var result = new ElvitiaValue[columns.Count + 2];
            // A property cannot be passed by ref, so the counter is copied to a local, advanced by
            // Fill and then written back.
            long membersRead = MembersRead;
            SeekRow.Fill(result, record, schema, _table, _heap, true, null, ref membersRead);
            MembersRead = membersRead;
            result[columns.Count] = ElvitiaValue.FromDateTimeOffset(
                new DateTimeOffset(lifetime.Value.StartTicks, TimeSpan.Zero));
            // A still-open lifetime has no end tick, so its end column gets PeriodColumns.Never
            // instead.
            result[columns.Count + 1] = ElvitiaValue.FromDateTimeOffset(
                lifetime.Value.IsOpen
                    ? PeriodColumns.Never
                    : new DateTimeOffset(lifetime.Value.EndTicks, TimeSpan.Zero));
            RowsRead++;
            // A sink refusal is recorded in stopped so that Execute can return false once the scan
            // returns.
            if (!sink(new Row(result) { Rid = rid })) { stopped = true; return false; }
            return true;
        });
        return !stopped;
    }

    public override string Describe(Sql.Binding.BoundPrinter printer) =>
        $"History scan {_table.QualifiedName} ({Spelling()})";

    /// <summary>
    /// Any slice value other than the three named ones is spelled as FROM … TO, and instants print
    /// in round-trip ISO 8601 form at UTC.
    /// </summary>
    private string Spelling() => _slice switch
    {
        HistorySlice.All => "ALL",
        HistorySlice.ContainedIn => $"CONTAINED IN ({Instant(_fromTicks)}, {Instant(_toTicks)})",
        HistorySlice.Between => $"BETWEEN {Instant(_fromTicks)} AND {Instant(_toTicks)}",
        _ => $"FROM {Instant(_fromTicks)} TO {Instant(_toTicks)}",
    };
    private static string Instant(long ticks) => new
        DateTimeOffset(ticks, TimeSpan.Zero).ToString("O", CultureInfo.InvariantCulture);
}
