using System.Threading;
using System.Threading.Tasks;
using AlnoVio.Paging;
using AlnoVio.Primitives;
using AlnoVio.Storage;
using AlnoVio.Transactions;
using AlnoVio.Wal;

// ReSharper disable ForCanBeConvertedToForeach

namespace AlnoVio.Recovery;

/// <summary>
/// Crash recovery: replay the write-ahead log from the last checkpoint and rebuild the commit
/// log, restoring every page and every committed transaction to a consistent state.
/// </summary>
/// <remarks>
/// <para>
/// <b>Physiological redo.</b> Every page-modifying WAL record is a redoable action against one
/// page. Recovery reads them in order, and for each one decides whether the page already carries
/// it: a page's <c>PageLsn</c> equal to or beyond the record's LSN means <i>yes</i>, so the
/// action is skipped. That test makes redo <i>idempotent</i> — replaying a record whose effect is
/// already on the page does nothing — and a <i>brand-new</i> page reads back zeroed, so a record
/// that allocates one is always applied.
/// </para>
/// <para>
/// <b>What redo carries.</b> A redoable record's <i>payload</i> is a self-contained description
/// of the change, and <see cref="RedoRegistry"/> is the single place that maps a record type to
/// its handler.
/// </para>
/// <para>
/// <b>Commit status.</b> <c>COMMIT</c>, <c>ABORT</c> and <c>COMMIT_LOG_SET</c> records decide each
/// transaction's fate; every transaction that left a record and was not found committed is
/// recorded as aborted. The commit watermark is restored from the commit timestamps.
/// </para>
/// <para>
/// <b>Where redo starts.</b> Replay starts at the latest usable checkpoint's redo point
/// (<see cref="CheckpointPayload.Parsed.RedoLsn"/>). Without a usable checkpoint, or when a
/// recovery target is named, replay starts from the first record — correct, if slower.
/// </para>
/// </remarks>
public sealed class RecoveryManager
{
    private readonly IStorageDevice _dataDevice;
    private readonly int            _pageSize;

    public RecoveryManager(IStorageDevice dataDevice, int pageSize)
    {
        _dataDevice = dataDevice ?? throw new ArgumentNullException(nameof(dataDevice));
        _pageSize   = pageSize;
    }

    /// <summary>Recovers from a single WAL device to its last intact record.</summary>
    public async ValueTask<RecoveryResult> RecoverAsync(
        IStorageDevice walDevice, long segmentNumber, Guid databaseId,
        TransactionManager transactions, CancellationToken cancellationToken = default)
        => await RecoverAsync(walDevice, segmentNumber, databaseId, transactions,
            RecoveryTarget.Latest, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Recovers from a single WAL device, optionally stopping at a recovery target.
    /// </summary>
    public async ValueTask<RecoveryResult> RecoverAsync(
        IStorageDevice walDevice, long segmentNumber, Guid databaseId,
        TransactionManager transactions, RecoveryTarget target,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(walDevice);
        ArgumentNullException.ThrowIfNull(transactions);

        var reader = await WalReader.OpenAsync(walDevice, segmentNumber, databaseId,
            cancellationToken).ConfigureAwait(false);

        // This path passes no checkpoint, so replay always starts at the reader's first record.
        return await RecoverAsync(
            (from, handler, token) => reader.ScanAsync(from, handler, token),
            reader.FirstRecordLsn, transactions, target, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Recovers from the log of a whole environment, resuming from the last usable checkpoint.
    /// </summary>
    public async ValueTask<RecoveryResult> RecoverAsync(
        IStorageEnvironment environment, long segmentSize, Guid databaseId,
        TransactionManager transactions, RecoveryTarget target,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(environment);
        ArgumentNullException.ThrowIfNull(transactions);

        // The superblock names the last checkpoint as a hint; the log search falls back to the
        // newest checkpoint, and without a usable one replay starts from the first record.
        var hint = await ReadCheckpointHintAsync(databaseId, cancellationToken)
            .ConfigureAwait(false);
        var checkpoint = await FindResumePointAsync(
            environment, segmentSize, databaseId, transactions, target, hint, cancellationToken)
            .ConfigureAwait(false);

        // With no usable checkpoint, the scan starts at LSN 4096.
        return await RecoverAsync(
            (from, handler, token) => WalLogReader.ScanAsync(environment, segmentSize, databaseId,
                from, handler, token),
            checkpoint?.RedoLsn ?? new Lsn(4096), transactions, target, checkpoint,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The checkpoint the log pass resumes from, or <c>null</c> when replay must start from the
    /// first record.
    /// </summary>
    private static async ValueTask<CheckpointPayload.Parsed?> FindResumePointAsync(
        IStorageEnvironment environment, long segmentSize, Guid databaseId,
        TransactionManager transactions, RecoveryTarget target, Lsn hint,
        CancellationToken cancellationToken)
    {
        // No durable commit log, or a recovery target other than the latest state: replay
        // every record from the start so the target is judged against the whole history.
        if (transactions.CommitLog.Durable is null || target.Kind != RecoveryTargetKind.Latest)
            return null;

        var checkpoint = await FindCheckpointAsync(environment, segmentSize, databaseId, hint,
            cancellationToken).ConfigureAwait(false);

        // Resuming needs a valid redo point and next transaction id, and a redo point no lower
        // than the default start position; otherwise replay runs from the first record.
        return checkpoint is { RedoLsn.IsInvalid: false, NextXid.IsInvalid: false }
            && checkpoint.Value.RedoLsn.Value >= 4096
                ? checkpoint
                : null;
    }

    /// <summary>The checkpoint the log holds, by the cheap path when the superblock named one.</summary>
    private static async ValueTask<CheckpointPayload.Parsed?> FindCheckpointAsync(
        IStorageEnvironment environment, long segmentSize, Guid databaseId,
        Lsn hint, CancellationToken cancellationToken)
    {
        // The hint is tried only when it is valid and not below the default start position. If
        // nothing is found near it, the full search runs.
        if (!hint.IsInvalid && hint.Value >= 4096)
        {
            var near = await Buffers.Checkpointer.FindLastAsync(environment, segmentSize, databaseId,
                hint, cancellationToken).ConfigureAwait(false);

            if (near.HasValue) return near;
        }

        return await Buffers.Checkpointer.FindLastAsync(environment, segmentSize, databaseId,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The LSN the superblock names as its last checkpoint, or invalid when the superblock cannot
    /// be read — in that case the backwards log search is the fallback.
    /// </summary>
    private async ValueTask<Lsn> ReadCheckpointHintAsync(Guid databaseId, CancellationToken cancellationToken)
    {
        Paging.Superblock superblock;

        try
        {
            superblock = await Paging.Superblock
                .ReadAsync(_dataDevice, cancellationToken).ConfigureAwait(false);
        }
        catch (StorageDeviceException)
        {
            // Only storage failures fall back to the log search; any other exception from reading
            // the superblock propagates.
            return Lsn.Invalid;
        }

        // Recovery runs before the buffer pool opens, so the pool's guard does not: the page is
        // read straight off the device and checked against the open database's own geometry.
        var geometry = new DatabaseGeometry
        {
            DatabaseId = superblock.DatabaseId, PageSize = superblock.PageSize,
            Timeline = superblock.Timeline, MapLayout = superblock.MapLayout,
        };
        geometry.EnsureBelongsTo(databaseId);
        return superblock.LastCheckpointLsn;
    }

    /// <summary>A scan over the log from a given position.</summary>
    private delegate ValueTask<WalScanResult> LogScan(Lsn from, WalRecordHandler handler,
        CancellationToken cancellationToken);

    /// <summary>
    /// Recovery's two passes over an already-positioned log scan: collect transaction outcomes up
    /// to the target, replay page changes, and rebuild the commit log.
    /// </summary>
    private async ValueTask<RecoveryResult> RecoverAsync(
        LogScan scan, Lsn firstRecordLsn, TransactionManager transactions,
        RecoveryTarget target, CancellationToken cancellationToken = default)
        => await RecoverAsync(scan, firstRecordLsn, transactions, target, null, cancellationToken)
            .ConfigureAwait(false);

    private async ValueTask<RecoveryResult> RecoverAsync(
        LogScan scan, Lsn firstRecordLsn, TransactionManager transactions,
        RecoveryTarget target, CheckpointPayload.Parsed? checkpoint,
        CancellationToken cancellationToken)
    {
        var committed = new HashSet<ulong>();
        var aborted   = new HashSet<ulong>();
        var seen      = new HashSet<ulong>();

        // Commit timestamps seen during the scan; the highest one becomes the commit watermark.
        var commitTicks  = new Dictionary<ulong, long>();
        var highestXid   = Xid.Invalid;
        var scanned      = 0L;
        var stopBeforeLsn = Lsn.Invalid;
        var lastCommitTicks = 0L;

        // A checkpoint names the transactions open when it was taken, its commit watermark and
        // the next transaction id; they seed the state the pass below continues from.
        if (checkpoint is { } resume)
        {
            // Transactions open at the checkpoint are marked seen, so they end up aborted unless a
            // commit for them turns up later in the scan.
            foreach (var xid in resume.Active) seen.Add(xid.Value);

            lastCommitTicks = resume.LastCommitTicks;

            // The checkpoint's next id is a lower bound for the restored id counter, even when no
            // later record carries a higher one.
            if (resume.NextXid > highestXid) highestXid = resume.NextXid;
        }

        var result = await scan(firstRecordLsn, (in WalRecordView record) =>
        {
            // Check target before applying (for LSN, time and restore-point targets)
            if (ReachesTarget(record, target, lastCommitTicks))
            {
                // The target record's own LSN is the exclusive bound, so neither this record nor
                // anything after it is redone.
                stopBeforeLsn = record.Header.Lsn;
                return false;
            }

            // Only records before the target are counted.
            scanned++;

            if (!record.Header.Xid.IsInvalid)
            {
                seen.Add(record.Header.Xid.Value);
                if (record.Header.Xid > highestXid)
                    highestXid = record.Header.Xid;
            }

            switch (record.Header.Type)
            {
                case WalRecordType.XactCommit:
                {
                    committed.Add(record.Header.Xid.Value);

                    var committedAt = XactCommitPayload.ReadCommitTicks(record.Payload);

                    // A zero timestamp is treated as absent and leaves the watermark unchanged.
                    if (committedAt > 0)
                    {
                        commitTicks[record.Header.Xid.Value] = committedAt;
                        lastCommitTicks = Math.Max(lastCommitTicks, committedAt);
                    }

                    // Subtransactions listed in the commit record commit with it.
                    foreach (var openXid in XactCommitPayload.ReadSubXids(record.Payload))
                    {
                        committed.Add(openXid.Value);
                        seen.Add(openXid.Value);
                    }

                    // Check for Xid target immediately after this commit
                    if (target.Kind == RecoveryTargetKind.Xid && record.Header.Xid == target.Xid)
                    {
                        var endOfCommit = record.Header.Lsn;
                        // The cut-off is the byte just past the commit record, so the commit
                        // itself is redone. For example, a commit at LSN 10000 with length 64
                        // stops at 10064, and 10000 < 10064.
                        stopBeforeLsn = endOfCommit.Advance(record.Header.TotalLength);
                        return false;
                    }
                    break;
                }

                case WalRecordType.XactAbort:
                    aborted.Add(record.Header.Xid.Value);
                    break;

                case WalRecordType.CommitLogSet:
                {
                    // A commit-log update records a transaction's status directly; the later
                    // record in the scan decides.
                    var (set, status) = CommitLogSetPayload.Read(record.Payload);
                    seen.Add(set.Value);
                    if (set > highestXid) highestXid = set;

                    if (status == XactStatus.Committed)   { committed.Add(set.Value); aborted.Remove(set.Value); }
                    else if (status == XactStatus.Aborted) { aborted.Add(set.Value); committed.Remove(set.Value); }
                    break;
                }
            }

            return true;
        }, cancellationToken).ConfigureAwait(false);

        // A stop at the target replaces the scan's own end, so redo uses the same cut-off as the
        // outcome pass.
        if (!stopBeforeLsn.IsInvalid)
            result = result with { EndOfLog = stopBeforeLsn };

        transactions.CommitLog.RestoreCommitWatermark(lastCommitTicks);

        // Redo is a second scan because its cut-off is known only after the first pass has found
        // the target.
        var redone = await RedoAsync(scan, firstRecordLsn, result.EndOfLog, cancellationToken).ConfigureAwait(false);

        // The redone pages are flushed before the commit log is loaded and the statuses below are
        // written over it.
        await _dataDevice.FlushAsync(cancellationToken).ConfigureAwait(false);

        // Load the durable commit log, if there is one, now that redo has written its pages.
        transactions.CommitLog.Durable?.Load();

        // Every transaction that left records gets a status: committed when a commit was found,
        // aborted otherwise, so nothing is left reading as in progress after recovery.
        foreach (var xid in seen)
        {
            // Committed is checked first, so a transaction found in both sets is written as
            // committed. Every seen transaction gets a final status, and the inferred ones also
            // count towards the aborted total.
            if (committed.Contains(xid))
            {
                transactions.CommitLog.Begin(new Xid(xid), default);
                transactions.CommitLog.Commit(new Xid(xid));
            }
            else
            {
                aborted.Add(xid);
                transactions.CommitLog.Begin(new Xid(xid), default);
                transactions.CommitLog.Abort(new Xid(xid));
            }
        }

        // The watermark passed here comes from the commit log after the statuses above were
        // replayed into it.
        transactions.RestoreAfterRecovery(highestXid, transactions.CommitLog.LastCommitTicks);

        return new RecoveryResult(
            result.EndOfLog,
            result.StopReason,
            scanned,
            redone,
            committed.Count,
            aborted.Count,
            highestXid);
    }

    /// <summary>Whether a record reaches a target that lies before it, so nothing at or past it applies.</summary>
    private static bool ReachesTarget(in WalRecordView record, RecoveryTarget target, long lastCommitTicks)
    {
        switch (target.Kind)
        {
            case RecoveryTargetKind.Lsn:
                // The target LSN is exclusive, so a record sitting exactly at it is not applied.
                return record.Header.Lsn >= target.Lsn;

            case RecoveryTargetKind.Time:
            {
                if (record.Header.Type != WalRecordType.XactCommit)
                    return false;
                var committedAt = XactCommitPayload.ReadCommitTicks(record.Payload);
                // Only commit records with a timestamp can reach a time target. A zero timestamp
                // never stops the scan, and a commit exactly at the target time is still applied.
                return committedAt > 0 && committedAt > target.Ticks;
            }

            case RecoveryTargetKind.RestorePoint:
                // The first restore point with the same name, compared ordinally, stops the scan
                // before itself.
                return record.Header.Type == WalRecordType.RestorePoint
                    && string.Equals(RestorePointPayload.Read(record.Payload).Item1, target.Name,
                        StringComparison.Ordinal);

            // A named commit stops in recovery's own loop, where the position *after* the commit
            // is what is written out; here the record that names it is still being judged.
            case RecoveryTargetKind.Xid:
            default:
                return false;
        }
    }

    /// <summary>
    /// Phase 2: redo every redoable record before the end of the recovered log — unless the page
    /// already carries the action.
    /// </summary>
    /// <remarks>
    /// Records whose type <see cref="RedoRegistry"/> has no handler for are bookkeeping and are
    /// skipped. A record type marked <c>RedoRegistry.IsUnconditional</c> is applied whatever the
    /// page's LSN; any other is skipped when the initialised page already carries its LSN.
    /// </remarks>
    /// <returns>The number of records redone.</returns>
    private async ValueTask<long> RedoAsync(
        LogScan scan, Lsn firstRecordLsn, Lsn endOfLog, CancellationToken cancellationToken)
    {
        // Everything strictly before endOfLog belongs to the recovered history (exclusive bound,
        // so a record whose LSN equals the cutoff is excluded).
        //
        // Pending actions are buffered rather than applied inline, and each payload is copied
        // because the scanner's view aliases its own record buffer. Actions are then applied
        // strictly in LSN order.
        var pending = new List<(PageId PageId, WalRecordType Type, byte[] Payload, Lsn Lsn)>();

        await scan(firstRecordLsn, (in WalRecordView record) =>
        {
            if (record.Header.Lsn >= endOfLog)
                return false; // stop recovery at the cut-off point

            // Only record types that have a redo handler are buffered, so the handler lookup in
            // the apply loop never comes back empty.
            if (RedoRegistry.For(record.Header.Type) is null)
                return true; // bookkeeping record — nothing to redo

            pending.Add((record.Header.PageId, record.Header.Type,
                record.Payload.ToArray(), record.Header.Lsn));
            return true;
        }, cancellationToken).ConfigureAwait(false);

        var redone = 0L;
        var pageBuffer = new byte[_pageSize];

        // Pending actions are kept in scan order, which is LSN order, so changes to one page land
        // in the order they were logged.
        foreach (var (pageId, type, payload, lsn) in pending)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The page's byte offset on the data device: with a page size of 8192, page 3 starts
            // at 3 × 8192 = 24576.
            var offset = pageId.Value * _pageSize;

            // The length is read again for every action because an earlier action in this loop may
            // already have grown the device.
            var length = await _dataDevice.GetLengthAsync(cancellationToken).ConfigureAwait(false);
            if (offset + _pageSize > length)
            {
                await _dataDevice.SetLengthAsync(offset + _pageSize, cancellationToken).ConfigureAwait(false);

                // A page the device did not yet have is fresh: no prior version to compare against,
                // so the redo below applies unconditionally.
                Array.Clear(pageBuffer);
            }
            else
            {
                await _dataDevice.ReadExactAsync(offset, pageBuffer, cancellationToken).ConfigureAwait(false);
            }

            var preHeader = new PageHeader(pageBuffer);

            // Skip only when the initialised page already carries this LSN, unless the record
            // type is applied unconditionally.
            if (!RedoRegistry.IsUnconditional(type)
                && preHeader.PageType != PageType.Uninitialised
                && preHeader.PageLsn >= lsn)
            {
                continue;
            }

            try
            {
                RedoRegistry.For(type).Apply(payload, pageBuffer);
            }
            catch (Exception ex)
            {
                // The original exception is kept as the inner exception. The message adds the
                // page's state before the change and where redo began.
                throw new InvalidOperationException(
                    $"redo failed applying {type} at LSN {lsn.Value} to page {pageId.Value}: the page " +
                    $"is {preHeader.PageType} at LSN {preHeader.PageLsn.Value} owned by object " +
                    $"{preHeader.ObjectId.Value}, and redo began at LSN {firstRecordLsn.Value}" +
                    $"{(RedoRegistry.IsUnconditional(type) ? ", applied unconditionally" : string.Empty)}. {ex.Message}",
                    ex);
            }

            // The page is stamped with the record's LSN so a later replay skips it. The checksum
            // is computed after the stamp, so it covers the new LSN.
            var postHeader = new PageHeader(pageBuffer) { PageLsn = lsn };
            postHeader.UpdateChecksum();

            await _dataDevice.WriteAsync(offset, pageBuffer, cancellationToken).ConfigureAwait(false);
            redone++;
        }

        return redone;
    }
}
