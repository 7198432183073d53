using System.Diagnostics;
using AlnoVio.Paging;
using AlnoVio.Primitives;
using AlnoVio.Storage;
using AlnoVio.Transactions;
using AlnoVio.Wal;

namespace AlnoVio.Buffers;

/// <summary>
/// Records how far back crash recovery must replay.
///
/// A checkpoint stores two things: the redo LSN, the earliest point recovery has to
/// read from, and the transactions active when it ran. Those active transactions are
/// the part a record set alone does not give you — at the redo LSN nobody is in
/// flight yet, so recovery would start with an empty transaction table and finish by
/// reporting that no transaction was interrupted.
/// </summary>
/// <remarks>
/// <para>
/// The redo LSN is the oldest recovery LSN over the dirty pages, so every change not
/// yet on the data file is at or after it. A checkpoint built from anything later —
/// the most recent record, say — would be wrong the moment a concurrent transaction
/// wrote: the page it dirtied carries a recovery LSN below the checkpoint's, and
/// recovery, starting at the redo LSN, would leave that page at its pre-crash bytes
/// while the record itself sat in the log unprocessed.
/// </para>
/// <para>
/// A clean database is the case where no page is dirty. The redo LSN then has to be
/// the end of the log rather than the origin: every record is already reflected, so
/// replaying from the origin would be correct but would make startup cost grow with
/// the whole history of the file.
/// </para>
/// <para>
/// Writing the pages comes before the record because the record is what lets an older
/// checkpoint leave the log. Written the other way round, a crash in between leaves a
/// record that claims pages are on disk when they are not, and recovery — which really
/// does start from it — skips the only copy of those changes. Pages first and a crash
/// in the gap costs only the pages that were written and not yet announced, which the
/// next pass writes out again.
/// </para>
/// </remarks>
public sealed class Checkpointer : IMaintenanceTask
{
    /// <summary>
    /// A pass moves Idle, then Flushing, then Recording only when a Recorder is set, then back to
    /// Idle.
    /// </summary>
    private enum State
    {
        Idle,
        Flushing,
        Recording,
    }

    private readonly BufferPool _pool;
    private readonly IWalAppender _log;
    private readonly TransactionManager _transactions;
    private readonly TimeSpan _interval;
    private readonly double _completionTarget;
    private readonly long _walBytesThreshold;
    /// <summary>
    /// The start of the current interval. End resets it, and RequestNow zeroes it so that IsDue and
    /// PagesThisTick both treat the interval as long past.
    /// </summary>
    private long _startedAt;
    /// <summary>
    /// The log fill position when the last checkpoint ended. It is the baseline for the WAL-bytes
    /// trigger in IsDue.
    /// </summary>
    private ulong _lsnAtLastCheckpoint;
    private State _state = State.Idle;

    /// <summary>
    /// Fixed at Begin, this caps the pass: pages dirtied after Begin are left for the next
    /// checkpoint.
    /// </summary>
    private int _dirtyAtBegin;
    private int _writtenThisCheckpoint;
    private Lsn _redoLsn = Lsn.Invalid;

    // Held between appending the end record and handing the redo point to the recorder,
    // which waits until the log is durable through the end record.
    private Lsn _pendingCheckpointLsn = Lsn.Invalid;
    private Lsn _pendingRedoLsn = Lsn.Invalid;
    private Xid[] _activeAtBegin = Array.Empty<Xid>();

    /// <summary>The redo LSN of the most recent checkpoint the pool wrote, or invalid.</summary>
    public Lsn LastRedoLsn { get; private set; } = Lsn.Invalid;

    /// <summary>The redo LSN the most recent checkpoint handed to the recorder once its end
    /// record was durable, or invalid.</summary>
    public Lsn LastRecordedLsn { get; private set; } = Lsn.Invalid;

    /// <param name="completionTarget">
    /// The fraction of the interval by which the whole pass should have been written out.
    /// </param>
    public Checkpointer(
        BufferPool pool,
        IWalAppender log,
        TransactionManager transactions,
        TimeSpan interval,
        long walBytesThreshold = 64 * 1024 * 1024,
        double completionTarget = 0.5)
    {
        ArgumentNullException.ThrowIfNull(pool);
        ArgumentNullException.ThrowIfNull(log);
        ArgumentNullException.ThrowIfNull(transactions);
        // The target must lie in (0, 1]. With a 10-minute interval and 0.5, the pass aims to have
        // written every page within 5 minutes.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(completionTarget);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(completionTarget, 1.0);

        _pool = pool;
        _log = log;
        _transactions = transactions;
        _interval = interval;
        _walBytesThreshold = walBytesThreshold;
        _completionTarget = completionTarget;
        _startedAt = Stopwatch.GetTimestamp();
        // The baseline starts at the current fill point, so only log written after construction
        // counts toward the threshold.
        _lsnAtLastCheckpoint = log.FilledThrough.Value;
    }

    public string Name => "checkpointer";

    public long Completed { get; private set; }

    public TimeSpan LastDuration { get; private set; }

    public TimeSpan TotalDuration { get; private set; }

    public int LastPagesWritten { get; private set; }

    /// <summary>True from when a checkpoint begins until its end record is written.</summary>
    public bool InProgress => _state != State.Idle;

    /// <summary>
    /// The superblock this checkpointer records into, or null to leave the durable anchor
    /// alone.
    /// </summary>
    /// <remarks>
    /// Null keeps the file's existing behaviour, which is what a caller that formats a
    /// scratch database wants: the checkpoint record is the anchor, and nothing
    /// is added to every checkpoint's critical path.
    /// </remarks>
    public SuperblockRecorder? Recorder { get; init; }

    public bool TryDoWork(long budgetMicroseconds)
    {
        // Idle starts a pass only when one is due. Flushing writes pages in paced slices.
        // Recording waits for the end record to become durable.
        return _state switch
        {
            State.Idle => IsDue() && Begin(),
            State.Flushing => Flush(budgetMicroseconds),
            _ => Record(),
        };
    }

    private bool Record()
    {
        // The checkpointer pushes the log once itself. If the end record is still not durable, the
        // state stays Recording and the tick reports no work, so the loop can back off.
        if (_log.FlushedThrough.Value < _pendingCheckpointLsn.Value)
        {
            DrainResidualLog();

            if (_log.FlushedThrough.Value < _pendingCheckpointLsn.Value)
            {
                return false;
            }
        }

        // The redo point is recorded strictly after the end record is durable: that is what
        // guarantees every page at or below it is durable.
        Recorder?.Record(_pendingRedoLsn);
        // This is set only here, and this method runs only when a Recorder is attached. Without a
        // Recorder, LastRecordedLsn stays invalid.
        LastRecordedLsn = _pendingRedoLsn;
        _state = State.Idle;
        return true;
    }

    /// <summary>
    /// Begins a checkpoint now if none is running, and reports success. Used by bulk
    /// maintenance that wants the log freed without waiting for the interval.
    /// </summary>
    public bool RequestNow()
    {
        // Due regardless of the interval, which is what asking for it means.
        _startedAt = 0;
        // A pass that is already flushing counts as started. Because _startedAt stays zeroed, that
        // pass's remaining pages are all released at once.
        return _state == State.Flushing || Begin();
    }

    private void DrainResidualLog()
    {
        // Pushes the log to its end, so pages waiting on it can be written back and the
        // end record becomes durable.
        if (_log.FlushedThrough >= _log.FilledThrough)
        {
            return;
        }

        _log.FlushThrough(_log.FilledThrough);
    }

    private bool IsDue()
    {
        // The second condition is what actually bounds a checkpoint: once enough log has
        // accumulated since the last one, recovery has that much more to read. An idle
        // database pays nothing for it.
        if (Stopwatch.GetElapsedTime(_startedAt) >= _interval)
        {
            return true;
        }

        // The subtraction is unsigned, then cast. Example: filled through 100 MiB with the last
        // checkpoint at 30 MiB gives 70 MiB, which meets the 64 MiB default.
        return (long)(_log.FilledThrough.Value - _lsnAtLastCheckpoint) >= _walBytesThreshold;
    }

    private bool Begin()
    {
        // The oldest recovery LSN is what makes redo correct; see the class doc.
        ulong oldest = _pool.OldestRecoveryLsn;
        // Zero means no page is dirty, so redo starts at the log end, as the class doc describes.
        _redoLsn = oldest == 0 ? _log.FilledThrough : new Lsn(oldest);

        _dirtyAtBegin = _pool.DirtyCount;
        // The active transactions are snapshotted here at Begin, not at End, so the record lists
        // what was in flight when the redo point was chosen.
        _activeAtBegin = _transactions.ActiveXids.ToArray();
        _writtenThisCheckpoint = 0;

        // The begin record carries no payload. Everything recovery needs is in the end record.
        _log.Append(
            WalRecordType.CheckpointBegin, Xid.Invalid,
            PageId.None, Lsn.Invalid, WalRecordFlags.None, default);

        _state = State.Flushing;
        return true;
    }

    private bool Flush(long budgetMicroseconds)
    {
        // This converts microseconds to Stopwatch ticks. Example: 5,000 µs at a 10 MHz frequency
        // is 50,000 ticks.
        long deadline = Stopwatch.GetTimestamp()
            + (long)(budgetMicroseconds * (Stopwatch.Frequency / 1_000_000.0));

        // A page can only be written back once the log is durable through its LSN.
        DrainResidualLog();

        // The durable point is read once per tick, after the drain. Pages whose LSN lies beyond it
        // wait for a later tick.
        Lsn durableLsn = _log.FlushedThrough;
        int pagesThisTick = PagesThisTick();
        // The loop stops on the pass quota, on this tick's paced allowance, or when the pool has
        // nothing it can write.
        while (_writtenThisCheckpoint < _dirtyAtBegin
            && pagesThisTick-- > 0
            && _pool.TryWriteBackOldest(durableLsn))
        {
            _writtenThisCheckpoint++;
            if (Stopwatch.GetTimestamp() >= deadline)
            {
                // When the budget is spent, the pass stays open and the tick counts as work.
                return true;
            }
        }

        if (_writtenThisCheckpoint < _dirtyAtBegin && _pool.DirtyCount > 0)
        {
            // Nothing more could be written back this tick, so the pass stays open. The
            // tick counts as worked only once the pass has written something, and not when this
            // tick's paced allowance is spent, so the loop waits before the next tick.
            return pagesThisTick >= 0 && _writtenThisCheckpoint > 0;
        }

        End();
        return true;
    }

    /// <summary>How many pages this tick is allowed to write, so a checkpoint is spread
    /// across its interval rather than taken as one unbounded burst.</summary>
    private int PagesThisTick()
    {
        // With no dirty pages at Begin, nothing is scheduled, and the first Flush tick goes
        // straight to End.
        if (_dirtyAtBegin <= 0)
        {
            return 0;
        }

        TimeSpan elapsed = Stopwatch.GetElapsedTime(_startedAt);
        TimeSpan target = _interval * _completionTarget;

        // Past the target, or with a zero interval, every remaining page is allowed in one tick.
        if (target <= TimeSpan.Zero || elapsed >= target)
        {
            return _dirtyAtBegin;
        }

        // Example: 1,000 dirty pages at 30% of the target gives 300 scheduled. With 250 already
        // written, 50 are allowed. Max keeps at least one page moving when the pass is ahead of
        // schedule.
        int scheduled = (int)Math.Ceiling(_dirtyAtBegin * (elapsed / target));
        return Math.Max(1, scheduled - _writtenThisCheckpoint);
    }

    private void End()
    {
        // The payload size depends on how many transactions were active at Begin.
        byte[] payload = new byte[CheckpointPayload.SizeFor(_activeAtBegin.Length)];

        CheckpointPayload.Write(
            payload,
            _redoLsn,
            _dirtyAtBegin,
            _activeAtBegin,
            _transactions.NextXid,
            _transactions.CommitLog.LastCommitTicks);

        _log.Append(
            WalRecordType.CheckpointEnd, Xid.Invalid,
            PageId.None, Lsn.Invalid, WalRecordFlags.None, payload);

        LastRedoLsn = _redoLsn;
        Completed++;
        LastDuration = Stopwatch.GetElapsedTime(_startedAt);
        TotalDuration += LastDuration;
        LastPagesWritten = _writtenThisCheckpoint;
        // The interval and the byte baseline both restart from End, not from Begin.
        _startedAt = Stopwatch.GetTimestamp();
        _lsnAtLastCheckpoint = _log.FilledThrough.Value;

        // Without a recorder there is nothing to wait for; with one, the superblock is
        // updated once the log is durable through the end record.
        if (Recorder is null)
        {
            _state = State.Idle;
            return;
        }

        // FilledThrough read right after the append is taken as covering the end record. Record
        // waits until FlushedThrough reaches it.
        _pendingCheckpointLsn = _log.FilledThrough;
        _pendingRedoLsn = _redoLsn;
        _state = State.Recording;
    }

    /// <summary>
    /// Finds the checkpoint recovery should start from: the most recent valid one in the
    /// log.
    /// </summary>
    public static async ValueTask<CheckpointPayload.Parsed?> FindLastAsync(
        IStorageEnvironment environment,
        long segmentSize,
        Guid databaseId,
        CancellationToken cancellationToken = default)
    {
        return await FindLastAsync(
            environment,
            segmentSize,
            databaseId,
            new Lsn(4096),
            cancellationToken).ConfigureAwait(false);
    }

    public static async ValueTask<CheckpointPayload.Parsed?> FindLastAsync(
        IStorageEnvironment environment,
        long segmentSize,
        Guid databaseId,
        Lsn from,
        CancellationToken cancellationToken = default)
    {
        CheckpointPayload.Parsed? last = null;

        await WalLogReader.ScanAsync(
            environment,
            segmentSize,
            databaseId,
            from,
            (in WalRecordView record) =>
            {
                if (record.Header.Type == WalRecordType.CheckpointEnd)
                {
                    // Every end record overwrites the previous result, so the last one in scan
                    // order wins. A begin record with no end record after it is never chosen. If
                    // no end record exists, the result is null.
                    last = CheckpointPayload.Read(record.Payload);
                }

                // Returning true always continues the scan to the end of the log.
                return true;
            },
            cancellationToken).ConfigureAwait(false);

        return last;
    }
}
