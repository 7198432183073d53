using System.Globalization;
using AlnoVio.Primitives;
using AlnoVio.Storage;

namespace AlnoVio.Wal;

/// <summary>
/// The write-ahead log, as a sequence of segments.
///
/// <para>
/// Every record goes to the current segment. A segment records its own number, database and epoch
/// on its first page, so recovery can refuse a log it did not write and a stale segment left in a
/// renamed file.
/// </para>
///
/// <para>
/// When the current segment cannot take a record, a spare from the pool takes over. Spares are
/// built ahead of time, off the commit path, because a file created on the commit path is not
/// durable until somebody flushes the directory.
/// </para>
/// </summary>
public sealed class WalManager : IWalAppender, IAsyncDisposable
{
    private readonly IStorageEnvironment _environment;
    private readonly long _segmentSize;
    private readonly Guid _databaseId;
    private readonly DurabilityLevel _durability;
    private readonly int _spareTarget;

    /// <summary>
    /// How long a commit waits for a spare to appear before building one itself, in milliseconds.
    /// </summary>
    /// <remarks>
    /// Milliseconds rather than yields: on a loaded machine several yields can pass in microseconds,
    /// which is not time enough for the spare builder to run. Two seconds is far longer than
    /// building a segment takes, and a bounded wait is a finite one.
    /// </remarks>
    public const int SpareWaitMilliseconds = 2000;

    /// <summary>
    /// One lock guards the current writer, the spare queue, the writer list, the segment counter
    /// and the epoch; no storage call is ever awaited while it is held.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly Queue<WalWriter> _spares = new();
    private readonly List<WalWriter> _all = new();
    /// <summary>
    /// A fresh log starts at epoch 1; OpenAsync raises it past every epoch already on the device.
    /// </summary>
    private uint _epoch = 1;
    /// <summary>
    /// Volatile because committers in Rotate read it without taking the lock.
    /// </summary>
    private volatile bool _hasSpareBuilder;
    private long _nextSegmentNumber;
    /// <summary>
    /// Changed and read only through Interlocked, since committers waiting in Rotate increment it
    /// outside the lock.
    /// </summary>
    private long _spareWaits;

    private WalWriter _current;
    private bool _disposed;

    /// <summary>
    /// Private so that every manager comes from CreateAsync or OpenAsync, which set a current
    /// segment and fill the spare pool before returning.
    /// </summary>
    private WalManager(IStorageEnvironment environment, long segmentSize, Guid databaseId,
        DurabilityLevel durability, int spareTarget)
    {
        _environment = environment;
        _segmentSize = segmentSize;
        _databaseId = databaseId;
        _durability = durability;
        _spareTarget = spareTarget;
    }

    /// <summary>
    /// Ten zero-padded digits, so segment 42 is "wal-0000000042.log".
    /// </summary>
    public static string NameOf(long segmentNumber) => $"wal-{segmentNumber:D10}.log";

    /// <summary>The segment number behind a name, or null if the name is not a log segment.</summary>
    public static long? SegmentNumberOf(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        // Ordinal comparison keeps the culture from affecting which names match.
        if (!name.StartsWith("wal-", StringComparison.Ordinal) ||
            !name.EndsWith(".log", StringComparison.Ordinal))
        {
            return null;
        }
        // NumberStyles.None rejects signs and white space, and an empty middle ("wal-.log") fails
        // to parse, so both give null.
        return long.TryParse(name.AsSpan("wal-".Length, name.Length - "wal-".Length - ".log".Length),
            NumberStyles.None, CultureInfo.InvariantCulture, out long number) ? number : null;
    }

    public static async ValueTask<WalManager> CreateAsync(IStorageEnvironment environment, long segmentSize,
        Guid databaseId, DurabilityLevel durability = DurabilityLevel.Batch, int spareTarget = 2,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(environment);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(spareTarget);

        var manager = new WalManager(environment, segmentSize, databaseId, durability, spareTarget);
        // The current segment is built before any spare, so it takes the lowest number of this
        // run.
        manager._current = await manager.BuildSegmentAsync(cancellationToken).ConfigureAwait(false);
        await manager.EnsureSparesAsync(cancellationToken).ConfigureAwait(false);
        return manager;
    }

    /// <summary>
    /// Continue the log already on the device, starting a new segment after the highest one there.
    ///
    /// Every segment is read before a new one is written, so the new segment carries an epoch above
    /// the highest already there. That is what stops a segment left behind by an earlier life being
    /// mistaken for part of this one.
    /// </summary>
    public static async ValueTask<WalManager> OpenAsync(IStorageEnvironment environment, long segmentSize,
        Guid databaseId, DurabilityLevel durability = DurabilityLevel.Batch, int spareTarget = 2,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(environment);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(spareTarget);

        var manager = new WalManager(environment, segmentSize, databaseId, durability, spareTarget);
        (long Number, uint Epoch)? highest = await SurveyAsync(environment, databaseId, cancellationToken)
            .ConfigureAwait(false);
        if (highest.HasValue)
        {
            // With no segments found, numbering starts at 0 and the epoch stays at 1.
            manager._nextSegmentNumber = highest.Value.Number + 1;
            manager._epoch = highest.Value.Epoch + 1;
        }
        manager._current = await manager.BuildSegmentAsync(cancellationToken).ConfigureAwait(false);
        await manager.EnsureSparesAsync(cancellationToken).ConfigureAwait(false);
        return manager;
    }

    /// <summary>
    /// The highest segment number and epoch among those on the device, or null if there are none.
    ///
    /// A segment whose header will not read fails the open rather than being skipped: one whose
    /// header is damaged may still hold records redo needs, and writing a fresh segment over it —
    /// which is what would follow if it were treated as absent — destroys them before they have
    /// been redone.
    /// </summary>
    private static async ValueTask<(long Number, uint Epoch)?> SurveyAsync(IStorageEnvironment environment,
        Guid databaseId, CancellationToken cancellationToken)
    {
        IReadOnlyList<StorageEntry> entries = await environment.ListAsync("wal-", cancellationToken)
            .ConfigureAwait(false);

        long highestNumber = -1;
        uint highestEpoch = 0;
        foreach (StorageEntry entry in entries)
        {
            // Files under the "wal-" prefix that do not parse as segment names are passed over,
            // not failed.
            if (NumberOf(entry.Name) is not { } number)
            {
                continue;
            }
            await using IStorageDevice device = await environment.OpenAsync(entry.Name,
                StorageOpenMode.ReadOnly, cancellationToken).ConfigureAwait(false);
            // The header is read from the first 4096 bytes of the segment.
            var header = new byte[4096];
            await device.ReadExactAsync(0, header, cancellationToken).ConfigureAwait(false);
            if (!WalSegmentHeader.TryRead(header, number, databaseId, out var parsed, out string why))
            {
                throw new StorageDeviceException(StorageFaultKind.DeviceError, entry.Name,
                    $"cannot continue this log: {why}");
            }
            highestNumber = Math.Max(highestNumber, number);
            // The highest epoch is tracked apart from the highest number, because a recycled file
            // can carry a higher epoch than a segment numbered after it.
            highestEpoch = Math.Max(highestEpoch, parsed.Epoch);
        }
        return highestNumber < 0 ? null : (highestNumber, highestEpoch);
    }

    /// <summary>The number a file name carries, if it is one of this log's segments.</summary>
    public static long? NumberOf(string name) =>
        name.StartsWith("wal-", StringComparison.Ordinal) && name.EndsWith(".log", StringComparison.Ordinal) &&
        long.TryParse(name.Substring(4, name.Length - 8), System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out long number) ? number : null;

    public WalWriter Current { get { using (_gate.EnterScope()) return _current; } }
    public long SegmentSize => _segmentSize;
    public Guid DatabaseId => _databaseId;

    /// <summary>
    /// This counts the numbers handed out. That includes the numbers given to recycled files and,
    /// after OpenAsync, every number already on the device.
    /// </summary>
    public long SegmentsCreated { get { using (_gate.EnterScope()) return _nextSegmentNumber; } }
    public long Rotations { get; private set; }

    /// <summary>How far the current segment's barriers reach.</summary>
    public Lsn BarrieredThrough => Current.BarrieredThrough;
    /// <summary>
    /// Only writers still in the list are summed, so a writer that recycling or disposal removes
    /// takes its count with it.
    /// </summary>
    public long BarrierCount { get { using (_gate.EnterScope()) return _all.Sum(writer => writer.BarrierCount); } }

    /// <summary>
    /// Set a barrier on the current segment.
    /// </summary>
    public ValueTask BarrierAsync(CancellationToken cancellationToken = default) =>
        Current.BarrierAsync(cancellationToken);

    public long FlushCount { get { using (_gate.EnterScope()) return _all.Sum(writer => writer.FlushCount); } }
    public Lsn FilledThrough => Current.FilledThrough;

    /// <summary>
    /// The highest LSN a commit could wait for — the redo end of the whole log.
    ///
    /// The current segment alone is wrong by itself: when the current segment has nothing of its own
    /// to flush but a segment before it is behind, the commit this answers for still has records to wait
    /// for, and a value that stops at the current segment's flushed end is passed on as "already
    /// durable" while they are not.
    /// </summary>
    public Lsn FlushedThrough
    {
        get
        {
            List<WalWriter> chain;
            using (_gate.EnterScope())
            {
                // The list is copied under the lock and each writer is read outside it, so the
                // answer is a snapshot that later appends can overtake.
                chain = _all.OrderBy(w => w.SegmentNumber).ToList();
            }
            foreach (WalWriter writer in chain)
            {
                // The first segment, in number order, that is behind its own filled end sets the
                // answer, even when later segments are further ahead.
                if (writer.FlushedThrough != writer.FilledThrough)
                {
                    return writer.FlushedThrough;
                }
            }
            return Current.FlushedThrough;
        }
    }

    public int SpareCount { get { using (_gate.EnterScope()) return _spares.Count; } }

    public Lsn Append(WalRecordType type, Xid xid, PageId pageId, Lsn prevLsnSameXid,
        WalRecordFlags flags, ReadOnlySpan<byte> payload)
    {
        // The writer is read once, so Rotate below can tell whether another committer has already
        // replaced it.
        WalWriter writer = Current;
        Lsn lsn = writer.Append(type, xid, pageId, prevLsnSameXid, flags, payload);
        // Lsn.Invalid means the record did not fit in what is left of the segment.
        if (lsn != Lsn.Invalid)
        {
            return lsn;
        }

        // The current segment is full: a spare takes over.
        Rotate(writer);
        lsn = Current.Append(type, xid, pageId, prevLsnSameXid, flags, payload);
        // A second failure on a fresh segment means the record is larger than any segment can
        // hold, so rotating again would loop forever.
        if (lsn == Lsn.Invalid)
        {
            throw new InvalidOperationException(
                $"a {type} record of {payload.Length} bytes does not fit in a {_segmentSize}-byte segment");
        }
        return lsn;
    }

    /// <summary>
    /// Put a fresh segment in as the current one.
    ///
    /// A writer that is still current takes the spare if one is ready; otherwise it waits for the
    /// spare builder, and builds a segment here only if that wait runs out. A writer that has
    /// already been displaced, by a concurrent committer rotating first, has nothing more to do.
    ///
    /// That distinction is what keeps this deterministic. Many committers all find the current
    /// segment full in the same instant, but only one of them retires the writer; were the rest to
    /// each build their own, the result would be that count of files created on the commit path,
    /// each one not durable until the directory was flushed.
    /// </summary>
    private void Rotate(WalWriter full)
    {
        // TickCount64 counts milliseconds and does not wrap, so the deadline stays valid for the
        // whole wait.
        long deadline = Environment.TickCount64 + SpareWaitMilliseconds;
        while (true)
        {
            using (_gate.EnterScope())
            {
                // This check comes before the dequeue so that a committer whose writer was already
                // displaced never takes a second spare.
                if (!ReferenceEquals(_current, full))
                {
                    return;
                }
                if (_spares.TryDequeue(out WalWriter? spare))
                {
                    _current = spare;
                    Rotations++;
                    return;
                }
            }

            if (!_hasSpareBuilder)
            {
                // Without a builder there is nobody to wait for, and a file created here would not
                // be durable until its directory was flushed.
                throw new InvalidOperationException(
                    "the write-ahead log is full and no spare segment is ready — commits stop here rather than create a file on the commit path, which would not be durable until its directory was flushed");
            }
            if (Environment.TickCount64 >= deadline)
            {
                // The builder is behind or gone; waiting forever would stall the database on a
                // thing it can do for itself.
                break;
            }
            Interlocked.Increment(ref _spareWaits);
            // Blocking is deliberate: Append is synchronous and has no await to yield on.
            Thread.Sleep(1);
        }

        BuildHere(full);
    }

    /// <summary>
    /// Build a segment synchronously, in use because the background was not able to in time.
    ///
    /// Its directory flush runs on the commit path — the kind of flush a group commit exists to
    /// avoid.
    /// </summary>
    private void BuildHere(WalWriter full)
    {
        // This blocks the committing thread through the file creation, the header write and the
        // directory flush.
        WalWriter built = BuildSegmentAsync(CancellationToken.None).AsTask().GetAwaiter().GetResult();
        using (_gate.EnterScope())
        {
            if (!ReferenceEquals(_current, full))
            {
                // Another rotation beat us; keep the extra for a later one.
                _spares.Enqueue(built);
                return;
            }
            _current = built;
            Rotations++;
            // Counted only when the built segment actually becomes current; one that lost the race
            // is counted as neither a rotation nor a commit-path build.
            SegmentsBuiltOnTheCommitPath++;
        }
    }

    /// <summary>How many segments were built synchronously, on a commit.</summary>
    public long SegmentsBuiltOnTheCommitPath { get; private set; }

    /// <summary>
    /// Tell the manager that it has a builder behind it, so that a full segment waits for a spare.
    /// </summary>
    /// <remarks>
    /// Without a builder, a full segment with no spare ready stops the commit with an error.
    /// </remarks>
    public void AttachSpareBuilder() => _hasSpareBuilder = true;

    public long SpareWaits => Interlocked.Read(ref _spareWaits);

    /// <summary>
    /// Bring the spare pool up to its target and make sure a spare exists before one is needed.
    /// </summary>
    public async ValueTask EnsureSparesAsync(CancellationToken cancellationToken = default)
    {
        while (true)
        {
            bool needed;
            using (_gate.EnterScope())
            {
                // Once disposed, the manager stops building, so a builder still running after
                // disposal ends its loop.
                needed = !_disposed && _spares.Count < _spareTarget;
            }
            if (!needed)
            {
                break;
            }
            // Built outside the lock: building awaits the device, and committers must still be
            // able to rotate meanwhile.
            WalWriter built = await BuildSegmentAsync(cancellationToken).ConfigureAwait(false);
            using (_gate.EnterScope())
            {
                _spares.Enqueue(built);
            }
        }
    }

    /// <summary>
    /// Create a segment file and give it a fresh header.
    ///
    /// Its directory flush runs on the calling thread — on the commit path only when
    /// <see cref="BuildHere"/> is the caller.
    /// </summary>
    private async ValueTask<WalWriter> BuildSegmentAsync(CancellationToken cancellationToken)
    {
        long number;
        using (_gate.EnterScope())
        {
            // The number is taken under the lock, so concurrent builders always get distinct file
            // names.
            number = _nextSegmentNumber++;
        }
        IStorageDevice device = await _environment.OpenAsync(NameOf(number), StorageOpenMode.OpenOrCreate,
            cancellationToken).ConfigureAwait(false);
        uint epoch;
        using (_gate.EnterScope())
        {
            epoch = _epoch;
        }
        var writer = new WalWriter(device, number, _segmentSize, epoch, _durability);
        // The header is written before the directory flush, so a name that survives a crash always
        // belongs to a segment that was given a header.
        await writer.InitialiseSegmentAsync(_databaseId, cancellationToken).ConfigureAwait(false);
        // Do not return until the file's name is durable: a segment whose create was lost while
        // later ones survived is a sequence hole at the segment level, with the same effect as the
        // torn-tail case recovery deliberately does not turn into an error.
        await _environment.FlushDirectoryAsync(cancellationToken).ConfigureAwait(false);
        using (_gate.EnterScope())
        {
            // The writer joins the list only once it is durable, so flushes, counters and
            // recycling never see a half-built segment.
            _all.Add(writer);
        }
        return writer;
    }

    /// <summary>
    /// Recycle segments whose records the checkpoint has moved past.
    ///
    /// A segment is eligible when it is numbered before the current one, is not a spare, and the
    /// redo point (<paramref name="redoLsn"/>) is at or past its end. Enough of them are left alone
    /// that <paramref name="retention"/>.MinSegments remain. Under archiving, only segments already
    /// archived are recycled.
    ///
    /// A recycled segment keeps its file: it is renamed to a fresh segment number, given a new
    /// epoch and header, and joins the spare pool.
    /// </summary>
    /// <returns>How many segments were freed, by any route.</returns>
    public async ValueTask<int> RecycleAsync(Lsn redoLsn, WalRetention retention,
        Func<long, bool>? isArchived = null, CancellationToken cancellationToken = default)
    {
        List<WalWriter> retiring;
        int reused;
        using (_gate.EnterScope())
        {
            // The spares are copied to a set for quick lookup; spares always carry numbers above
            // the current one, and they are excluded explicitly as well.
            HashSet<WalWriter> spares = _spares.ToHashSet();
            long currentNumber = _current.SegmentNumber;
            retiring = _all
                .Where(w => w.SegmentNumber < currentNumber && !spares.Contains(w))
                .Where(w => (ulong)(w.SegmentNumber + 1) * (ulong)_segmentSize <= redoLsn.Value)
                .OrderBy(w => w.SegmentNumber)
                .ToList();

            // Leave enough of the oldest eligible segments alone that MinSegments remain.
            int keep = Math.Max(0, retention.MinSegments - (_all.Count - retiring.Count));
            // Example: MinSegments 4, six writers and three eligible gives keep = 4 − (6 − 3) = 1,
            // so the oldest eligible segment stays and two are recycled.
            if (keep > 0)
            {
                retiring = retiring.Skip(keep).ToList();
            }
        }

        // The archive filter runs outside the lock, so a slow isArchived callback never holds up
        // committers.
        if (retention.ArchiveMode == ArchiveMode.Archive)
        {
            // Under archiving a segment is recyclable only once it is archived; with nobody to ask,
            // none is.
            retiring = isArchived is null
                ? new List<WalWriter>()
                : retiring.Where(w => isArchived(w.SegmentNumber)).ToList();
        }

        reused = 0;
        foreach (WalWriter writer in retiring)
        {
            // A false result means the rename did not happen; that segment is not counted, and the
            // loop moves on to the next one.
            if (await TryRecycleAsync(writer, cancellationToken).ConfigureAwait(false))
            {
                reused++;
            }
        }

        // Then delete, straight from the device, segment files no writer holds that redo has
        // moved past.
        int purged = await PurgeDeadSegmentsFromDiskAsync(redoLsn, retention, isArchived,
            cancellationToken).ConfigureAwait(false);
        // The two counts never overlap: the purge skips every number a writer still holds, and
        // recycled files have already been renamed.
        return reused + purged;
    }

    /// <summary>
    /// Delete, from the device directly, any <c>wal-NNNNNNNNNN.log</c> segment that no writer
    /// in this manager still holds and that the redo point has moved fully past.
    /// </summary>
    /// <remarks>
    /// A file is a candidate only if (a) no writer of this manager holds it, (b) it is numbered
    /// before the current writer's, (c) its whole end is at or below <paramref name="redoLsn"/>,
    /// and (d) under archiving, it has been archived. The newest
    /// <see cref="WalRetention.MinSegments"/> candidates are kept; the older ones are deleted.
    /// </remarks>
    /// <returns>How many files were deleted this pass.</returns>
    public async ValueTask<int> PurgeDeadSegmentsFromDiskAsync(Lsn redoLsn, WalRetention retention,
        Func<long, bool>? isArchived = null, CancellationToken cancellationToken = default)
    {
        // Without a valid redo point, nothing is known to be past, so nothing is deleted.
        if (redoLsn.IsInvalid)
        {
            return 0;
        }

        HashSet<long> liveNumbers;
        long currentNumber;
        List<(string Name, long Number)> candidates;
        lock (_gate)
        {
            currentNumber = _current.SegmentNumber;
            liveNumbers = _all.Select(static w => w.SegmentNumber).ToHashSet();
        }

        IReadOnlyList<StorageEntry> entries = await _environment.ListAsync("wal-", cancellationToken)
            .ConfigureAwait(false);
        candidates = new List<(string Name, long Number)>();
        foreach (StorageEntry entry in entries)
        {
            if (NumberOf(entry.Name) is not { } number)
            {
                continue;
            }
            // Files a writer holds open belong to recycling, not to deletion, and nothing at or
            // beyond the current number is ever touched.
            if (liveNumbers.Contains(number) || number >= currentNumber)
            {
                continue;
            }
            if ((ulong)(number + 1) * (ulong)_segmentSize > redoLsn.Value)
            {
                continue;
            }
            // Continuous archiving: a segment may be deleted only once it has been archived. With
            // nobody to ask, nothing passes, so the log simply stops being deleted — the safe
            // direction to fail in.
            if (retention.ArchiveMode == ArchiveMode.Archive && (isArchived?.Invoke(number) != true))
            {
                continue;
            }
            candidates.Add((entry.Name, number));
        }

        // Keep the newest MinSegments of the candidates.
        candidates.Sort((a, b) => a.Number.CompareTo(b.Number));
        // A negative MinSegments counts as zero. Example: five candidates with MinSegments 2
        // deletes the three lowest-numbered.
        int kept = Math.Max(0, retention.MinSegments);
        if (candidates.Count <= kept)
        {
            return 0;
        }
        candidates = candidates.Take(candidates.Count - kept).ToList();

        int purged = 0;
        foreach ((string name, _) in candidates)
        {
            try
            {
                await _environment.DeleteAsync(name, cancellationToken).ConfigureAwait(false);
                // Only successful deletes are counted; a failed one is left for a later pass to
                // find again.
                purged++;
            }
            catch (StorageDeviceException)
            {
                // Fine: another handle may still be using it; the next pass will see the file
                // again and delete it once no one holds it open.
            }
            catch (IOException)
            {
                // A transient in-use failure: the next pass will see the file again and delete it
                // once no one holds it open.
            }
        }
        if (purged > 0)
        {
            PurgedFromDisk += purged;
        }
        return purged;
    }

    /// <summary>How many segment files <see cref="PurgeDeadSegmentsFromDiskAsync"/> has ever deleted.</summary>
    public long PurgedFromDisk { get; private set; }

    private async ValueTask<bool> TryRecycleAsync(WalWriter retired, CancellationToken cancellationToken)
    {
        long number;
        uint epoch;
        lock (_gate)
        {
            // The number and the epoch are reserved together under the lock; the pre-increment
            // makes this epoch higher than any handed out before.
            number = _nextSegmentNumber++;
            // A new life for this file, so its former contents are recognisably not this segment's.
            epoch = ++_epoch;
        }

        // Off the list first, so no new flush or append can reach the old writer once its file has
        // been renamed.
        lock (_gate)
        {
            _all.Remove(retired);
        }
        // The old writer is retired before the rename, so its handle is no longer in use when the
        // file's name changes.
        await retired.RetireAsync().ConfigureAwait(false);

        // If the rename fails — another handle may still have the file open — leave the name alone.
        if (!await _environment.TryAtomicRenameAsync(NameOf(retired.SegmentNumber), NameOf(number),
            cancellationToken).ConfigureAwait(false))
        {
            return false;
        }

        // The file is opened under its new name, and a new writer writes the header over the old
        // one, with the new number and epoch.
        IStorageDevice device = await _environment.OpenAsync(NameOf(number), StorageOpenMode.OpenOrCreate,
            cancellationToken).ConfigureAwait(false);
        var reused = new WalWriter(device, number, _segmentSize, epoch, _durability);
        await reused.InitialiseSegmentAsync(_databaseId, cancellationToken).ConfigureAwait(false);
        // The new name must be durable before the segment can become current and take commits.
        await _environment.FlushDirectoryAsync(cancellationToken).ConfigureAwait(false);

        lock (_gate)
        {
            _all.Add(reused);
            // A recycled segment rejoins as a spare, never as the current segment, so rotation
            // uses it exactly like a freshly built one.
            _spares.Enqueue(reused);
            Recycled++;
        }
        return true;
    }

    /// <summary>How many segments have been recycled rather than created.</summary>
    public long Recycled { get; private set; }

    public ValueTask FlushThroughAsync(Lsn throughLsn, CancellationToken cancellationToken = default) =>
        FlushThroughAsync(throughLsn, force: false, cancellationToken);

    /// <summary>
    /// Force the log to the device through <paramref name="throughLsn"/>.
    ///
    /// When only the current segment has anything to flush, it flushes alone. Otherwise every
    /// segment up to the one holding <paramref name="throughLsn"/> is flushed in order: earlier
    /// segments through what they hold, the last one through <paramref name="throughLsn"/>.
    /// </summary>
    public async ValueTask FlushThroughAsync(Lsn throughLsn, bool force,
        CancellationToken cancellationToken = default)
    {
        if (TryFlushCurrentOnly(throughLsn, force, async: true, cancellationToken) is { } done)
        {
            await done.ConfigureAwait(false);
            return;
        }

        // The through is spread across more than one segment — sort the chain out first.
        List<WalWriter> chain = WritersThrough(throughLsn);
        foreach (WalWriter writer in chain)
        {
            // The segment holding an LSN is its value divided by the segment size: with
            // 16,777,216-byte segments, LSN 50,000,000 falls in segment 2.
            Lsn thisThrough = writer.SegmentNumber == (long)(throughLsn.Value / (ulong)_segmentSize)
                ? throughLsn
                : writer.FilledThrough;
            // Each flush is awaited before the next one starts, so lower-numbered segments are
            // flushed first.
            await writer.FlushThroughAsync(thisThrough, force, cancellationToken).ConfigureAwait(false);
        }
    }

    public void FlushThrough(Lsn throughLsn) => FlushThrough(throughLsn, force: false);

    /// <summary>
    /// The synchronous form of <see cref="FlushThroughAsync(Lsn, bool, CancellationToken)"/>, for
    /// callers that cannot await.
    /// </summary>
    public void FlushThrough(Lsn throughLsn, bool force)
    {
        // The synchronous fast path returns a completed task, not null, so a non-null result here
        // means the work is already done.
        if (TryFlushCurrentOnly(throughLsn, force, async: false, default) is not null)
        {
            return;
        }
        foreach (WalWriter writer in WritersThrough(throughLsn))
        {
            Lsn thisThrough = writer.SegmentNumber == (long)(throughLsn.Value / (ulong)_segmentSize)
                ? throughLsn
                : writer.FilledThrough;
            writer.FlushThrough(thisThrough, force);
        }
    }

    /// <summary>
    /// The one-segment fast path both flush flavours take, or null when the redo end has to be
    /// spread across more than one segment and the chain needs sorting out first.
    /// </summary>
    private ValueTask? TryFlushCurrentOnly(Lsn throughLsn, bool force, bool async, CancellationToken cancellationToken)
    {
        long throughNumber = (long)(throughLsn.Value / (ulong)_segmentSize);
        WalWriter current;
        lock (_gate)
        {
            current = _current;
            // The fast path applies only when the target LSN lies in the current segment and no
            // earlier segment is behind.
            if (current.SegmentNumber != throughNumber)
            {
                return null;
            }
            for (int i = 0; i < _all.Count; i++)
            {
                WalWriter writer = _all[i];
                if (writer.SegmentNumber < throughNumber
                    && writer.FlushedThrough.Value < writer.FilledThrough.Value)
                {
                    return null;
                }
            }
        }
        if (async)
        {
            return current.FlushThroughAsync(throughLsn, force, cancellationToken);
        }
        current.FlushThrough(throughLsn, force);
        return ValueTask.CompletedTask;
    }

    private List<WalWriter> WritersThrough(Lsn throughLsn)
    {
        long throughNumber = (long)(throughLsn.Value / (ulong)_segmentSize);
        lock (_gate)
        {
            var chain = new List<WalWriter>(_all.Count);
            for (int i = 0; i < _all.Count; i++)
            {
                // Spares are numbered above the current segment, so they fall outside this chain
                // unless the target LSN reaches past the current segment.
                if (_all[i].SegmentNumber <= throughNumber)
                {
                    chain.Add(_all[i]);
                }
            }
            chain.Sort((a, b) => a.SegmentNumber.CompareTo(b.SegmentNumber));
            return chain;
        }
    }

    public async ValueTask DisposeAsync()
    {
        List<WalWriter> all;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            // The flag is set under the lock, so a second call returns at once and never retires a
            // writer twice.
            _disposed = true;
            all = _all.ToList();
            _all.Clear();
            _spares.Clear();
        }
        foreach (WalWriter writer in all)
        {
            // Writers are retired outside the lock because retiring is awaited.
            await writer.RetireAsync().ConfigureAwait(false);
        }
    }
}
