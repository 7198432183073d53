using System.Collections.Immutable;
using System.Text;
using AlnoVio.Diagnostics;
using AlnoVio.Primitives;
using AlnoVio.Wal;

namespace AlnoVio.Transactions;

/// <summary>
/// A transaction is not an object you take — it is an <b>index into the commit log</b>. A statement
/// checks a tuple header's two Xids against the commit log; it does not look up a transaction object.
///
/// This manager exists for the small amount of session bookkeeping that needs it:
/// <list type="bullet">
/// <item><description>the next-Xid counter;</description></item>
/// <item><description>the <b>active-transaction set</b> — a sorted list of in-progress xids, which is
/// what a <i>new</i> snapshot is built from;</description></item>
/// <item><description>the population of open <see cref="ElvitiaTransaction"/> handles and the commit /
/// abort counters.</description></item>
/// </list>
/// </summary>
public sealed class TransactionManager
{
    /// <summary>Read-only transaction skeletons parked at <see cref="ElvitiaIsolationLevel.Snapshot"/>, ready for reuse.</summary>
    public const int ReadOnlyPoolLimit = 32;

    /// <summary>Writer skeletons parked at <see cref="ElvitiaIsolationLevel.Snapshot"/>, ready for reuse.</summary>
    public const int WritePoolLimit = 32;

    private readonly IWalAppender? _log;
    private readonly DurabilityLevel _durability;

    private long _commits;
    private long _rollBacks;

    /// <summary>
    /// How far past the highest xid recovery saw the counter restarts. Recovery sees every xid up to
    /// the last record it reads — but a transaction whose only record was its abort, or that was
    /// torn mid-write, leaves no trace, and reusing one of <i>those</i> xids would resurrect it.
    /// A gap of a thousand is nothing next to a 4-billion space.
    /// </summary>
    private const ulong XidSafetyGap = 1024UL;

    /// <summary>
    /// Guards _nextXid, _active, _live and both pools.
    /// </summary>
    private readonly Lock _gate = new();

    /// <summary>Xids of transactions and subtransactions currently open (not committed or aborted), kept ascending. New snapshots are built from this list.</summary>
    private readonly List<ulong> _active = new(8);

    private readonly Dictionary<long, ElvitiaTransaction> _live = new();

    /// <summary>Spent skeletons awaiting reuse, read-only. Only ever touched under <see cref="_gate"/>.</summary>
    private readonly Stack<TransactionState> _readOnlyPool = new();

    /// <summary>Spent skeletons awaiting reuse, writers.</summary>
    private readonly Stack<TransactionState> _writePool = new();

    /// <summary>
    /// Xids below FirstNormal are never handed out by the counter.
    /// </summary>
    private ulong _nextXid = Xid.FirstNormal.Value;

    public TimeSpan SnapshotMaxAge { get; set; } = TimeSpan.FromHours(1);

    public TransactionManager(CommitLog? commitLog = null, IWalAppender? log = null,
        DurabilityLevel durability = DurabilityLevel.Batch)
    {
        CommitLog = commitLog ?? new CommitLog();
        _log = log;
        _durability = durability;
    }

    /// <summary>What an open transaction is checked against, on every version it looks at.</summary>
    /// <remarks>This is the ground truth the durable record must never disagree with.</remarks>
    public CommitLog CommitLog { get; }

    /// <summary>The xid the counter will hand out next.</summary>
    public Xid NextXid
    {
        get { lock (_gate) return new Xid(_nextXid); }
    }

    /// <summary>The xids of the open transaction handles, read under <see cref="_gate"/>.</summary>
    public IReadOnlyList<Xid> ActiveXids
    {
        get
        {
            lock (_gate)
            {
                List<Xid> xids = new();
                xids.AddRange(_live.Values.Select(static t => t.Xid));
                return new AscendingList<Xid>(xids);
            }
        }
    }

    public long Commits => Interlocked.Read(ref _commits);
    public long RollBacks => Interlocked.Read(ref _rollBacks);

    /// <summary>How many xids are in progress right now — begun by a writing transaction or a savepoint and not yet committed or aborted.</summary>
    public int ActiveCount
    {
        get { lock (_gate) return _active.Count; }
    }

    /// <summary>
    /// How long the oldest open transaction's snapshot has been held.
    /// </summary>
    /// <remarks>
    /// This takes the snapshot gate, the same exclusion <see cref="TakeSnapshot"/> takes while it
    /// reads the counter and the active set as one, so the value is not a moment stale. It is the
    /// one number that answers "why is the vacuum not reclaiming anything": a snapshot is what sets
    /// the vacuum horizon, and VACUUM cannot reclaim a version any open snapshot could still see.
    /// </remarks>
    public TimeSpan OldestSnapshotAge
    {
        get
        {
            using Lock.Scope _ = _gate.EnterScope();
            // Zero when nothing is open, including xid-less readers.
            if (_live.Count == 0) return TimeSpan.Zero;
            long oldest = _live.Values.Min(static t => t.Snapshot.TakenAtTicks);
            // Clamped so a clock step backwards reports zero rather than a negative age.
            return TimeSpan.FromTicks(Math.Max(0, DateTimeOffset.UtcNow.UtcTicks - oldest));
        }
    }

    /// <summary>
    /// The age of, and origin of, the oldest open transaction — what <see cref="OldestSnapshotAge"/>
    /// reports as a number, this names as a place to go look. Both read under the same gate, so an
    /// age and an origin taken together are one consistent observation.
    /// </summary>
    /// <remarks>
    /// Races with <see cref="ElvitiaTransaction.Dispose"/>: a transaction may close between this
    /// snapshot of the list and anything the caller does with the result. That is acceptable — the
    /// origin names a transaction that <i>was</i> the offender, and a long-held transaction is a slow
    /// condition, not a racy microsecond one.
    /// </remarks>
    public (TimeSpan age, string? openedAt)? OldestOpenTransaction
    {
        get
        {
            using Lock.Scope _ = _gate.EnterScope();
            if (_live.Count == 0) return null;
            // Non-null because _live was checked as non-empty above.
            ElvitiaTransaction oldest = _live.Values.MinBy(static t => t.Snapshot.TakenAtTicks)!;
            return (TimeSpan.FromTicks(Math.Max(0, DateTimeOffset.UtcNow.UtcTicks - oldest.Snapshot.TakenAtTicks)),
                    oldest.OpenedAt);
        }
    }

    /// <summary>
    /// The lowest xid anything open can still treat as running — the cheapest correct vacuum
    /// horizon. With nothing open it is just the next xid: every transaction that exists has
    /// finished, so every commit and every abort is an answer a future snapshot can trust.
    /// </summary>
    public Xid OldestVisibleXid
    {
        get
        {
            // With nothing open, the next xid is returned. Otherwise it is the smallest xmin among
            // open snapshots, time-travel ones included.
            lock (_gate)
                return _live.Count == 0 ? new Xid(_nextXid) : _live.Values.Min(static t => t.Snapshot.Xmin);
        }
    }

    /// <summary>
    /// Applied after recovery replays the log: moves the xid counter past everything recovery saw,
    /// by <see cref="XidSafetyGap"/>, and restores the commit log's commit watermark.
    /// </summary>
    public void RestoreAfterRecovery(Xid highestSeenXid, long lastCommitTicks)
    {
        // Never moves the counter backwards. Example: highest seen 5000 with counter at 3 gives
        // 6024.
        lock (_gate) _nextXid = Math.Max(_nextXid, highestSeenXid.Value + XidSafetyGap);
        CommitLog.RestoreCommitWatermark(lastCommitTicks);
    }

    /// <summary>
    /// Invoked once, immediately before a writing transaction's commit, while the transaction is still
    /// open for writes. The engine hooks this to validate the transaction's accumulated constraint
    /// work before any of it becomes committed; a throw leaves the transaction uncommitted.
    /// </summary>
    public Action<ElvitiaTransaction>? BeforeCommit { get; set; }

    /// <summary>Read-only diagnostic probe; tests use it to verify that spent skeletons really cycle.</summary>
    public int PooledTransactions
    {
        get { lock (_gate) return _readOnlyPool.Count + _writePool.Count; }
    }

    internal void RunBeforeCommit(ElvitiaTransaction transaction)
    {
        // Read-only transactions skip the hook; they have nothing to validate.
        if (!transaction.IsReadOnly) BeforeCommit?.Invoke(transaction);
    }

    // ---------------------------------------------------------------- begin

    /// <summary>
    /// Begins a transaction. A read-write one gets its xid, is marked in flight in the commit log (so a
    /// crash before its commit record leaves it correctly "not committed"); either kind takes its snapshot.
    /// </summary>
    public ElvitiaTransaction BeginTransaction(ElvitiaIsolationLevel isolationLevel = ElvitiaIsolationLevel.Snapshot,
        bool readOnly = false)
    {
        using Lock.Scope _ = _gate.EnterScope();

        // A writer draws its xid before snapshotting, so the snapshot reads this transaction's own
        // writes. A read-only one takes no xid — its snapshot is built without one, which is what lets
        // it safely share the readers' pool below.
        Xid xid = readOnly ? Xid.Invalid : new Xid(_nextXid++);

        if (!readOnly)
        {
            // The xid goes into the active set and the commit log under the same gate hold that
            // advanced the counter. Any snapshot whose xmax is above this xid therefore lists it
            // as in progress until it completes.
            ActiveAdd(xid.Value);
            CommitLog.Begin(xid);
        }

        // A read-only transaction passes Xid.Invalid, so no xid is excluded from its in-progress
        // list.
        Snapshot snapshot = TakeSnapshotUnlocked(xid, SnapshotKind.Current);

        // A read-only transaction at the default level is the common case, and its skeleton is
        // recycled rather than rebuilt.
        if (readOnly && isolationLevel == ElvitiaIsolationLevel.Snapshot && _readOnlyPool.Count > 0)
        {
            TransactionState pooled = _readOnlyPool.Pop();
            pooled.ReuseReadOnly(snapshot);
            ElvitiaTransaction handle = new(pooled);
            // A pooled skeleton keeps the Handle it was built with, so _live reuses the same key.
            // The previous checkout's entry was removed in CompleteTransaction.
            _live[handle.Handle] = handle;
            return handle;
        }

        // The writer's skeleton cycles the same way. What makes reusing it safe is that its xid is
        // assigned above and its snapshot taken just after, under the same gate — so rebinding
        // rewrites exactly what construction writes. Anything a per-transaction change must clear is
        // cleared in ReuseWriter, which is where a forgotten field would otherwise carry one writer's
        // state into the next.
        if (!readOnly && isolationLevel == ElvitiaIsolationLevel.Snapshot && _writePool.Count > 0)
        {
            TransactionState pooled = _writePool.Pop();
            pooled.ReuseWriter(xid, snapshot);
            ElvitiaTransaction handle = new(pooled);
            _live[handle.Handle] = handle;
            return handle;
        }

        ElvitiaTransaction fresh = new(new TransactionState(this, xid, snapshot, isolationLevel, readOnly));
        _live[fresh.Handle] = fresh;
        return fresh;
    }

    /// <summary>
    /// Begins a read-only transaction that resolves visibility <b>as of a past moment</b> rather than
    /// against the current activeness picture — time travel (design/09 §4.3). Its snapshot is the
    /// pinned-<see cref="Snapshot.AsOfTicks"/> kind, and it has no xid, so it is never advanced
    /// between statements.
    /// </summary>
    public ElvitiaTransaction BeginTimeTravel(DateTimeOffset asOf)
    {
        using Lock.Scope _ = _gate.EnterScope();
        // No xid and a pinned as-of time, so SnapshotForStatement never replaces this snapshot.
        Snapshot snapshot = TakeSnapshotUnlocked(Xid.Invalid, SnapshotKind.AsOfTime, asOf.UtcTicks);
        ElvitiaTransaction handle = new(new TransactionState(this, Xid.Invalid, snapshot,
            ElvitiaIsolationLevel.Snapshot, readOnly: true));
        _live[handle.Handle] = handle;
        return handle;
    }

    /// <summary>Takes a snapshot under the gate. The returned object is immutable and needs no further guarding.</summary>
    public Snapshot TakeSnapshot(Xid myXid)
    {
        using Lock.Scope _ = _gate.EnterScope();
        return TakeSnapshotUnlocked(myXid, SnapshotKind.Current);
    }

    // ----------------------------------------------------------- active set

    /// <summary>Add (sorted, de-duplicated).</summary>
    private void ActiveAdd(ulong xid)
    {
        int at = _active.BinarySearch(xid);
        // A duplicate is ignored; otherwise ~at is the insertion point that keeps the list
        // ascending.
        if (at >= 0) return;                       // already present
        _active.Insert(~at, xid);
    }

    /// <summary>Remove if present (a committed transaction is no longer in progress).</summary>
    private void ActiveRemove(ulong xid)
    {
        int at = _active.BinarySearch(xid);
        // An absent xid is ignored, so removing twice is harmless.
        if (at >= 0) _active.RemoveAt(at);
    }

    // ------------------------------------------------------------ snapshots

    /// <summary>
    /// Builds a snapshot from the counter and the active set. Caller must hold <see cref="_gate"/>.
    /// <paramref name="myXid"/> is left out of the in-progress set so the snapshot always sees the
    /// caller's own writes; pass <see cref="Xid.Invalid"/> if there is no writable transaction in scope.
    /// </summary>
    private Snapshot TakeSnapshotUnlocked(Xid myXid, SnapshotKind kind, long asOfTicks = 0)
    {
        // Every in-progress xid below the next one, other than the caller's own, is listed as
        // in progress so the snapshot does not see its writes.
        Xid xmax = new(_nextXid);                                    // first xid not yet handed out
        // _active is kept ascending, so its first entry is the smallest in-progress xid. The
        // caller's own xid is included here even though it is left out of the in-progress list.
        // Example: counter 10, active {4, 7, 9}, myXid 9 gives xmin 4, xmax 10 and in-progress [4,
        // 7].
        Xid xmin = _active.Count > 0 ? new Xid(_active[0]) : xmax;   // smallest in-progress xid

        int forced = 0;
        foreach (ulong v in _active)
            if (v < xmax.Value && v != myXid.Value) forced++;

        ImmutableArray<Xid> inProgress = ImmutableArray<Xid>.Empty;
        // With nothing to exclude, the shared empty array is used and nothing is allocated.
        if (forced > 0)
        {
            // MoveToImmutable requires the builder's count to equal its capacity exactly, so the
            // first loop counts the matching xids and this builder is sized to that count; both
            // loops must use the same filter.
            var b = ImmutableArray.CreateBuilder<Xid>(forced);
            foreach (ulong v in _active)
                if (v < xmax.Value && v != myXid.Value) b.Add(new Xid(v));
            inProgress = b.MoveToImmutable();
        }

        return new Snapshot(xmin, xmax, inProgress, myXid,
            kind, asOfTicks, DateTimeOffset.UtcNow.UtcTicks);
    }

    // ------------------------------------------------------ lifecycle hooks

    /// <summary>
    /// Allocates a subtransaction xid under <paramref name="parent"/>, with the same in-flight
    /// bookkeeping <see cref="BeginTransaction"/> does for a top-level one: out of the counter, into
    /// the active set, and registered with the commit log. Existing snapshots are unchanged.
    /// </summary>
    internal Xid AllocateSubtransaction(Xid parent)
    {
        using Lock.Scope _ = _gate.EnterScope();
        // This comes from the same counter as top-level xids. A snapshot taken earlier has an xmax
        // at or below it, so it treats the subtransaction as not yet started.
        Xid xid = new(_nextXid++);
        ActiveAdd(xid.Value);
        CommitLog.RegisterSubtransaction(xid, parent);
        return xid;
    }

    internal void CompleteTransaction(ElvitiaTransaction transaction, bool committed)
    {
        lock (_gate)
        {
            // The handle leaves _live before the xid check, so xid-less readers also stop counting
            // toward the oldest-snapshot figures.
            _live.Remove(transaction.Handle);

            Xid xid = transaction.Xid;
            // Returning here means xid-less transactions are never counted in Commits or RollBacks
            // and never produce a WAL record.
            if (xid.IsInvalid) return;                  // a transaction without an xid wrote nothing

            // The outcome is decided in the in-memory commit log first; the WAL record that announces
            // it (design/09 §5.3) is written afterwards, outside the gate.
            if (committed) transaction.CommitTicks = CommitLog.CommitInMemory(xid, transaction.SubtransactionIds);
            else CommitLog.Abort(xid, transaction.SubtransactionIds);

            // This also clears subtransactions aborted by RollbackTo: _subtransactions keeps every
            // one ever allocated, and they stay in the active set until this point.
            ActiveRemove(xid.Value);
            foreach (Xid sub in transaction.SubtransactionIds) ActiveRemove(sub.Value);
        }

        // The counters use Interlocked outside the gate, so readers never take the lock for them.
        if (committed) Interlocked.Increment(ref _commits);
        else Interlocked.Increment(ref _rollBacks);

        // Runs outside the gate, so the WAL append and flush do not block other begins. New
        // snapshots already see the in-memory outcome before the record is durable.
        Announce(transaction, committed);
    }

    /// <summary>
    /// Takes a spent skeleton back, if it is a kind the pool carries and there is room for it — called
    /// by <see cref="ElvitiaTransaction.Dispose"/> after the skeleton has itself left the live set. A
    /// skeleton at any other isolation level than <see cref="ElvitiaIsolationLevel.Snapshot"/> is
    /// dropped rather than parked.
    /// </summary>
    internal void ReturnToPool(TransactionState state)
    {
        // Read without the gate because IsolationLevel is only rewritten while the skeleton is
        // checked out. Skeletons past the limit are dropped.
        if (state.IsolationLevel != ElvitiaIsolationLevel.Snapshot) return;
        using Lock.Scope _ = _gate.EnterScope();
        if (state.IsReadOnly)
        {
            if (_readOnlyPool.Count < ReadOnlyPoolLimit) _readOnlyPool.Push(state);
        }
        else if (_writePool.Count < WritePoolLimit)
        {
            _writePool.Push(state);
        }
    }

    private void Announce(ElvitiaTransaction transaction, bool committed)
    {
        if (_log is null) return;

        // Any written subtransactions' xids ride on the record, or recovery would commit only the
        // top-level xid and silently re-hide the subtransaction's writes.
        IReadOnlyList<Xid> sub = transaction.SubtransactionIds;
        Span<byte> payload = new byte[XactCommitPayload.SizeFor(sub.Count)];
        // An abort record carries zero ticks.
        XactCommitPayload.Write(payload, committed ? transaction.CommitTicks : 0L, sub);

        Lsn end = _log.Append(
            committed ? WalRecordType.XactCommit : WalRecordType.XactAbort,
            transaction.Xid, PageId.None, Lsn.Invalid, WalRecordFlags.None, payload);

        if (committed)
        {
            // Only a commit's status is written through to the durable commit log: a transaction
            // whose commit never reached it is recovered as not committed anyway.
            CommitLog.WriteThroughDurable(transaction.Xid, transaction.CommitTicks, transaction.SubtransactionIds, end);

            // Only a commit waits for the flush; an abort returns once its record is appended.
            WaitForDurability();
        }
    }

    public void DrainPendingMaps() { }

    private void WaitForDurability()
    {
        if (_log is null || _durability == DurabilityLevel.None) return;
        // This flushes everything filled so far, not just this record. Any level other than None
        // waits here.
        _log.FlushThrough(_log.FilledThrough);
    }
}

/// <summary>
/// A handle to one checkout of a transaction: the operations a caller runs against it.
/// A transaction is not an object you take — it is an index into the commit log (design/00 §5.4).
/// <see cref="Dispose"/> is the always-run half of the handle/dispose contract: every dropped
/// checkout is rolled back.
/// </summary>
public sealed class ElvitiaTransaction : IDisposable
{
    /// <summary>The pooled skeleton this handle was checked out of — mutable and shared, so a stale handle
    /// is caught by <see cref="_generation"/> rather than self-describing.</summary>
    private readonly TransactionState _state;

    /// <summary>The generation this handle was checked out at; the skeleton's current generation is
    /// higher once this handle has been disposed.</summary>
    private readonly int _generation;

    private bool _disposed;

    internal ElvitiaTransaction(TransactionState state)
    {
        _state = state;
        // Captured once; any later bump to the skeleton's generation makes this handle stale.
        _generation = state.Generation;
    }

    /// <summary>The skeleton this handle was checked out of.</summary>
    internal TransactionState State => _state;

    /// <summary>Whether this handle's checkout is still the skeleton's current one. The skeleton outlives
    /// this handle and is reused, so a disposed handle and the transaction now reusing the same skeleton
    /// are otherwise indistinguishable. Snapshots (<see cref="SnapshotForStatement"/>) and savepoints apply
    /// to the <em>current</em> transaction and must not run through a stale handle.</summary>
    private bool Current => Volatile.Read(ref _state.Generation) == _generation;

    /// <summary>The transaction's handle.</summary>
    public long Handle => _state.Handle;

    /// <summary>The transaction's xid.</summary>
    public Xid Xid => _state.Xid;

    /// <summary>The snapshot this transaction should be reading at right now.</summary>
    public Snapshot Snapshot => _state.Snapshot;

    /// <summary>What open versions are checked against.</summary>
    public CommitLog CommitLog => _state.CommitLog;

    /// <summary>The interrupt this transaction's statements are checked against.</summary>
    public StatementInterrupt Interrupt => _state.Interrupt;

    /// <summary>Isolation level.</summary>
    public ElvitiaIsolationLevel IsolationLevel => _state.IsolationLevel;

    /// <summary>Whether no statement of this transaction will ever write.</summary>
    public bool IsReadOnly => _state.IsReadOnly;

    /// <summary>Whether this transaction has committed or rolled back, or this handle is stale.</summary>
    public bool IsCompleted => !Current || _state.IsCompleted;

    /// <summary>The commit timestamp, set at commit.</summary>
    public long CommitTicks { get => _state.CommitTicks; internal set => _state.CommitTicks = value; }

    /// <summary>Subtransaction xids, in creation order.</summary>
    public IReadOnlyList<Xid> SubtransactionIds => _state.SubtransactionIds;

    /// <summary>
    /// The xid a versions-write should stamp as creator: the innermost open savepoint's subtransaction
    /// xid, or the transaction's own xid if there is none.
    /// </summary>
    public Xid WriteXid => _state.WriteXid;

    /// <summary>
    /// Where this transaction was opened, when recording was on at the time; null when it was not.
    /// </summary>
    public string? OpenedAt => _state.OpenedAt;

    /// <summary>
    /// Returns the snapshot a statement should read at, taking a fresh one first for a writing
    /// transaction at <see cref="ElvitiaIsolationLevel.Snapshot"/>; other transactions keep the snapshot
    /// they were given.
    /// </summary>
    public Snapshot SnapshotForStatement()
    {
        // Holding Sync across the stale check and the call keeps Dispose from bumping the
        // generation partway through.
        using var _ = _state.Sync.EnterScope();
        ThrowIfStale();
        return _state.SnapshotForStatement();
    }

    /// <summary>Open a savepoint.</summary>
    public void Savepoint(string name)
    {
        using var _ = _state.Sync.EnterScope();
        ThrowIfStale();
        _state.Savepoint(name);
    }

    /// <summary>Resume at a savepoint, abandoning the writes made after it.</summary>
    public void RollbackTo(string name)
    {
        using var _ = _state.Sync.EnterScope();
        ThrowIfStale();
        _state.RollbackTo(name);
    }

    /// <summary>Keep work to date and stop tracking a savepoint.</summary>
    public void ReleaseSavepoint(string name)
    {
        using var _ = _state.Sync.EnterScope();
        ThrowIfStale();
        _state.ReleaseSavepoint(name);
    }

    /// <summary>
    /// Commits: runs the manager's <see cref="TransactionManager.BeforeCommit"/> hook (unless read-only),
    /// hands the outcome to the commit log, which makes it visible to new snapshots, and writes the
    /// commit record.
    /// </summary>
    public void Commit()
    {
        using var _ = _state.Sync.EnterScope();
        ThrowIfStale();
        // The hook runs before the commit status is written, so a validation failure leaves the Xid
        // in-flight — and invisible — for the caller's Rollback to abort.
        _state.Commit(this);
    }

    /// <summary>Rolls back: marks the Xid aborted in the commit log, which makes its writes invisible
    /// (design/09 §5.3). Idempotent.</summary>
    public void Rollback()
    {
        using var _ = _state.Sync.EnterScope();
        // A stale handle's Rollback is a no-op: it must not mark the current, still-running transaction aborted.
        if (Current) _state.Rollback(this);
    }

    /// <summary>Rolls back a still-open transaction, if it has one. Always safe to call.</summary>
    public void Dispose()
    {
        // Sync is held while Rollback reaches CompleteTransaction, which takes the manager's gate,
        // so the lock order is skeleton Sync first, then manager gate. Nothing may take them the
        // other way round.
        lock (_state.Sync)
        {
            // A stale handle must not roll back whatever transaction the skeleton is now carrying — and
            // neither may a second Dispose on this one, which would return the same skeleton twice.
            if (_disposed || !Current) return;
            _disposed = true;

            _state.Rollback(this);

            // This checkout is over: revoke the handle before the skeleton can be reissued, so a caller
            // still holding it sees a stale-handle error rather than the next transaction's state.
            _state.Generation++;
        }
        // This runs after Sync is released and after the generation bump, so the skeleton is
        // parked only once every handle from this checkout is already stale.
        _state.Manager.ReturnToPool(_state);
    }

    private void ThrowIfStale()
    {
        if (!Current) throw new StaleTransactionHandleException();
    }
}

/// <summary>Raised when an operation runs through a handle whose checkout has ended.</summary>
public sealed class StaleTransactionHandleException : InvalidOperationException
{
    public StaleTransactionHandleException()
        : base("this transaction handle is no longer current: its transaction has finished and been disposed") { }
}

/// <summary>
/// The mutable half of a transaction, recycled through the transaction manager's pool rather than
/// reallocated — the handle around it is a thin wrapper constructed per checkout and carries the
/// generation, while this does the actual work.
/// </summary>
/// <remarks>
/// <para>
/// The handle's generation is what keeps that recycling from being dangerous: a handle has to fail
/// cleanly once the checkout behind it ended and a caller still holds it.
/// </para>
/// <para>
/// Everything a checkout sets is mutable here and cleared on reuse: the commit ticks, the snapshot,
/// the isolation level, and the subtransaction and savepoint lists.
/// </para>
/// </remarks>
internal sealed class TransactionState
{
    /// <summary>Bumped when a checkout of this skeleton is disposed; a handle compares it with its own.</summary>
    internal int Generation;

    /// <summary>
    /// Static, so handles are unique across every manager in the process.
    /// </summary>
    private static long _nextHandle;

    private readonly TransactionManager _manager;
    private readonly string? _openedAt;

    private bool _completed;

    /// <summary>This skeleton's own gate. It lives on the skeleton, not the handle, so every handle
    /// checked out of the same skeleton serialises on the same lock.</summary>
    internal readonly Lock Sync = new();

    private readonly List<Xid> _subtransactions = new();
    private readonly List<SavepointFrame> _savepoints = new();

    /// <summary>
    /// The skeleton's interrupt, created with the state so no path can reach the transaction without
    /// one, and reset whenever the skeleton is reused.
    /// </summary>
    public StatementInterrupt Interrupt { get; } = new();

    internal TransactionState(TransactionManager manager, Xid xid, Snapshot snapshot,
        ElvitiaIsolationLevel isolationLevel, bool readOnly)
    {
        _manager = manager;
        Xid = xid;
        Snapshot = snapshot;
        IsolationLevel = isolationLevel;
        IsReadOnly = readOnly;
        Handle = Interlocked.Increment(ref _nextHandle);
        _openedAt = CaptureOrigin();
    }

    public long Handle { get; }
    public Xid Xid { get; private set; }
    public Snapshot Snapshot { get; private set; }
    public CommitLog CommitLog => _manager.CommitLog;
    public ElvitiaIsolationLevel IsolationLevel { get; private set; }
    public bool IsReadOnly { get; }
    public bool IsCompleted => _completed;
    public long CommitTicks { get; internal set; }
    public IReadOnlyList<Xid> SubtransactionIds => _subtransactions;

    // ------------------------------------------------------------- snapshots

    /// <summary>
    /// Returns the snapshot a statement of this transaction should read at, taking a fresh one first
    /// if the transaction has an xid and is at <see cref="ElvitiaIsolationLevel.Snapshot"/>. Any other
    /// transaction keeps its snapshot for the whole transaction.
    /// </summary>
    public Snapshot SnapshotForStatement()
    {
        ThrowIfCompleted();
        // The age limit is checked against the snapshot held before this call replaces it.
        ThrowIfSnapshotTooOld();
        // Read-only and time-travel transactions have no xid, so they keep their snapshot. A
        // writer at Snapshot level takes a fresh one for every statement.
        if (IsolationLevel != ElvitiaIsolationLevel.Snapshot || Xid.IsInvalid) return Snapshot;
        Snapshot = _manager.TakeSnapshot(Xid);
        return Snapshot;
    }

    /// <summary>The xid a write should be stamped with right now: the innermost open savepoint's, or the transaction's own xid if there is none.</summary>
    public Xid WriteXid => _savepoints.Count > 0 ? _savepoints[^1].SubXid : Xid;

    /// <summary>
    /// Where this transaction was opened, when recording was on at the time. Taken at construction —
    /// not on demand — because the question it answers, "who is still holding this open", is asked
    /// after the fact, where nothing can recover the location.
    /// </summary>
    public string? OpenedAt => _openedAt;

    internal void ThrowIfCompleted()
    {
        if (_completed) throw new InvalidOperationException("this transaction has already been committed or rolled back");
    }

    /// <summary>
    /// Refuses to hand out a snapshot on a transaction held past
    /// <see cref="TransactionManager.SnapshotMaxAge"/>. Checked once per statement, so this is the
    /// first moment a transaction that has been left open can announce the fact instead of pinning
    /// history silently. See design/09.md §3.5.
    /// </summary>
    private void ThrowIfSnapshotTooOld()
    {
        Snapshot snapshot = Snapshot;
        if (snapshot.Age <= _manager.SnapshotMaxAge) return;

        var message = new StringBuilder();
        message.Append("this snapshot has been held for ");
        message.Append(snapshot.Age.ToString("g"));
        message.Append(", beyond the ");
        message.Append(_manager.SnapshotMaxAge.ToString("g"));
        message.Append(" limit, ");
        message.Append("and has been pinning the vacuum horizon for that whole time");
        // The origin is added only when one was recorded; CaptureOrigin always returns null here.
        message.Append(_openedAt is null ? "." : ". It was opened at:" + Environment.NewLine + _openedAt);
        throw new SnapshotTooOldException(message.ToString());
    }

    /// <summary>
    /// Records where this transaction was opened; this build records nothing and returns
    /// <see langword="null"/>.
    /// </summary>
    private static string? CaptureOrigin() => null;

    /// <summary>A checkpoint inside a transaction to roll back to without abandoning the transaction.</summary>
    /// <remarks>
    /// <paramref name="SubXid"/> is the subtransaction's own Xid (design/09.md §4.2): the child
    /// transaction a <c>SAVEPOINT</c> allocates, so that the writes made after the savepoint can be
    /// abandoned without undoing what was done before it.
    /// </remarks>
    private readonly record struct SavepointFrame(string Name, Xid SubXid);

    public void Savepoint(string name)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        ThrowIfCompleted();
        if (IsReadOnly)
            throw new InvalidOperationException("a read-only transaction cannot open a savepoint");
        // Caps open nesting depth only; RollbackTo can still grow _subtransactions beyond this.
        if (_savepoints.Count >= 1000)
            throw new InvalidOperationException("savepoints may not nest more than 1000 deep");

        // Each savepoint's subtransaction is parented on the innermost open one, forming a chain
        // back to the top-level xid.
        Xid parent = _savepoints.Count > 0 ? _savepoints[^1].SubXid : Xid;
        Xid sub = _manager.AllocateSubtransaction(parent);
        _savepoints.Add(new SavepointFrame(name, sub));
        _subtransactions.Add(sub);
    }

    public void RollbackTo(string name)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        ThrowIfCompleted();
        // Names may repeat; the most recently opened frame with the name wins. Matching is ordinal
        // and case-sensitive.
        int index = _savepoints.FindLastIndex(f => string.Equals(f.Name, name, StringComparison.Ordinal));
        if (index < 0) throw new InvalidOperationException($"no savepoint named '{name}' is open");

        // Abort the subtransaction of the named savepoint and of every savepoint opened after it,
        // which makes their writes invisible.
        for (int i = _savepoints.Count - 1; i >= index; i--)
            _manager.CommitLog.AbortSubtransaction(_savepoints[i].SubXid);

        _savepoints.RemoveRange(index, _savepoints.Count - index);

        // The savepoint stays open: start a fresh subtransaction for the work that follows.
        Xid parent = _savepoints.Count > 0 ? _savepoints[^1].SubXid : Xid;
        Xid sub = _manager.AllocateSubtransaction(parent);
        _savepoints.Add(new SavepointFrame(name, sub));
        _subtransactions.Add(sub);
    }

    /// <summary>
    /// Releases the named savepoint and every savepoint opened after it. Their subtransactions stay
    /// in the transaction's subxid set and commit or abort with it (design/09.md §4.2).
    /// </summary>
    public void ReleaseSavepoint(string name)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        ThrowIfCompleted();
        int index = _savepoints.FindLastIndex(f => string.Equals(f.Name, name, StringComparison.Ordinal));
        if (index < 0) throw new InvalidOperationException($"no savepoint named '{name}' is open");
        // Nothing is written to the commit log here. The released subtransactions stay in
        // _subtransactions and share the top-level outcome.
        _savepoints.RemoveRange(index, _savepoints.Count - index);
    }

    public void Commit(ElvitiaTransaction owner)
    {
        ThrowIfCompleted();
        // The hook runs before _completed is set, so a throw leaves the transaction open and
        // Rollback can still abort it.
        _manager.RunBeforeCommit(owner);
        _completed = true;
        _manager.CompleteTransaction(owner, committed: true);
    }

    public void Rollback(ElvitiaTransaction owner)
    {
        // A second Rollback, or a Rollback after Commit, is a no-op; Dispose relies on this.
        if (_completed) return;
        _completed = true;
        _manager.CompleteTransaction(owner, committed: false);
    }

    internal TransactionManager Manager => _manager;

    /// <summary>Rebinds a pooled read-only skeleton for a new checkout with a freshly taken
    /// snapshot — everything <see cref="TransactionManager.BeginTransaction"/>'s construction would
    /// have set. A read-only transaction never takes an xid, which is what makes it safe to recycle
    /// without touching it.</summary>
    internal void ReuseReadOnly(Snapshot snapshot)
    {
        Snapshot = snapshot;
        // Handle and Xid are left as they were; a read-only skeleton's Xid is always invalid.
        IsolationLevel = ElvitiaIsolationLevel.Snapshot;
        _completed = false;
        CommitTicks = 0;
        _subtransactions.Clear();
        _savepoints.Clear();
        Interrupt.Reset();
    }

    /// <summary>Rebinds a pooled writer skeleton for a new checkout with a freshly drawn xid and a
    /// snapshot taken immediately after it — both under the gate, the order
    /// <see cref="TransactionManager.BeginTransaction"/> requires so the snapshot reads its own writes.
    /// Rebinding is safe for the same reason a read-only skeleton's is: it rewrites exactly what
    /// construction writes.</summary>
    internal void ReuseWriter(Xid xid, Snapshot snapshot)
    {
        // The writer pool is only fed non-read-only skeletons, so reaching this throw means the
        // pools were mixed up.
        if (IsReadOnly)
            throw new ElvitiaEngineFaultException("a read-only transaction cannot be reused as a writer");
        Xid = xid;
        Snapshot = snapshot;
        IsolationLevel = ElvitiaIsolationLevel.Snapshot;
        _completed = false;
        CommitTicks = 0;
        _subtransactions.Clear();
        _savepoints.Clear();
        Interrupt.Reset();
    }
}

/// <summary>
/// Raised when a transaction's snapshot is older than
/// <see cref="TransactionManager.SnapshotMaxAge"/>. The transaction must be committed or rolled
/// back — a snapshot held open keeps past versions from being reclaimed. See design/09.md §3.5.
/// </summary>
public sealed class SnapshotTooOldException : InvalidOperationException
{
    public SnapshotTooOldException(string message) : base(message) { }
}
