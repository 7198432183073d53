using System.Diagnostics.Tracing;

namespace AlnoVio.Execution.Diagnostics;

/// <summary>
/// The ETW/EventPipe provider "AlnoVio". It writes a snapshot event each time statistics are
/// published. It also exposes a polled counter set: commits, rollbacks, open transactions, rows
/// inserted, log bytes, buffer page hits, misses and hit rate, pages allocated, checkpoints, last
/// checkpoint duration, heap free backlog and versions pruned in place. The counters are created
/// once a listener enables the source.
/// </summary>
[EventSource(Name = "AlnoVio")]
public sealed class AlnoVioEventSource : EventSource
{
    /// <summary>
    /// The constructor is private, so every publisher and every listener shares this one provider
    /// instance.
    /// </summary>
    public static readonly AlnoVioEventSource Log = new AlnoVioEventSource();

    private PollingCounter? _commits;
    private PollingCounter? _rollbacks;
    private PollingCounter? _openTransactions;
    private PollingCounter? _rowsInserted;
    private PollingCounter? _logBytes;
    private PollingCounter? _pageHits;
    private PollingCounter? _pageMisses;
    private PollingCounter? _pageHitRate;
    private PollingCounter? _pagesAllocated;
    private PollingCounter? _checkpoints;
    private PollingCounter? _lastCheckpointMs;
    private PollingCounter? _pendingFreeRatio;
    private PollingCounter? _heapPagesPendingFree;
    private PollingCounter? _versionsPruned;
    /// <summary>
    /// The counters read whatever was last published. Before the first Publish they read this
    /// field's default value.
    /// </summary>
    private DatabaseStatistics _latest;

    private AlnoVioEventSource() { }

    /// <summary>Stores the latest statistics for the polled counters and writes a snapshot event when the source is enabled.</summary>
    public void Publish(in DatabaseStatistics statistics)
    {
        // Stored even when no listener is attached, so counters created by a later Enable start
        // from the latest values.
        _latest = statistics;
        // The check skips building the event payload when no session listens.
        if (IsEnabled())
            SnapshotPublished(statistics.Commits, statistics.PageHitRate, statistics.LastCheckpointDuration.TotalMilliseconds);
    }

    protected override void OnEventCommand(EventCommandEventArgs command)
    {
        // Only Enable creates counters. Disable and other commands leave any existing counters in
        // place.
        if (command.Command != EventCommand.Enable)
            return;
        // ??= makes a repeated Enable, from another session or a re-enable, reuse the existing
        // counters. Counter names must stay unique within this source.
        _commits ??= new PollingCounter("commits-total", this, () => _latest.Commits) { DisplayName = "Commits" };
        _rollbacks ??= new PollingCounter("rollbacks-total", this, () => _latest.RollBacks) { DisplayName = "Rollbacks" };
        _openTransactions ??= new PollingCounter("open-transactions", this, () => _latest.OpenTransactions) { DisplayName = "Open transactions" };
        _rowsInserted ??= new PollingCounter("rows-inserted-total", this, () => _latest.RowsInserted) { DisplayName = "Rows inserted (versions)" };
        _logBytes ??= new PollingCounter("log-bytes-total", this, () => _latest.LogBytesWritten) { DisplayName = "Log bytes written", DisplayUnits = "B" };
        _pageHits ??= new PollingCounter("page-hits-total", this, () => _latest.PageHits) { DisplayName = "Buffer page hits" };
        _pageMisses ??= new PollingCounter("page-misses-total", this, () => _latest.PageMisses) { DisplayName = "Buffer page misses" };
        _pageHitRate ??= new PollingCounter("page-hit-rate", this, () => _latest.PageHitRate) { DisplayName = "Buffer page hit rate" };
        _pagesAllocated ??= new PollingCounter("pages-allocated", this, () => _latest.PagesAllocated) { DisplayName = "Pages allocated" };
        _checkpoints ??= new PollingCounter("checkpoints-total", this, () => _latest.CheckpointsCompleted) { DisplayName = "Checkpoints completed" };
        _lastCheckpointMs ??= new PollingCounter("last-checkpoint-ms", this, () => _latest.LastCheckpointDuration.TotalMilliseconds) { DisplayName = "Last checkpoint duration", DisplayUnits = "ms" };
        _pendingFreeRatio ??= new PollingCounter("pending-free-ratio", this, () => _latest.PendingFreeRatio) { DisplayName = "Heap free backlog ratio" };
        _heapPagesPendingFree ??= new PollingCounter("heap-pages-pending-free", this, () => _latest.HeapPagesPendingFree) { DisplayName = "Heap pages pending free" };
        _versionsPruned ??= new PollingCounter("versions-pruned-in-place", this, () => _latest.VersionsPrunedInPlace) { DisplayName = "Versions pruned in place" };
    }

    /// <summary>
    /// The event id must equal the id passed to WriteEvent. The argument order must match the
    /// parameters, which the Message placeholders {0} to {2} index.
    /// </summary>
    [Event(1, Level = EventLevel.Informational, Message = "stats commits={0} hitRate={1:F3} lastCheckpointMs={2:F1}")]
    private void SnapshotPublished(long commits, double hitRate, double lastCheckpointMs) =>
        WriteEvent(1, commits, hitRate, lastCheckpointMs);
}
