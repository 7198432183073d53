using AlnoVio.Wal;

namespace AlnoVio.Transactions;

/// <summary>
/// The authoritative in-memory transaction-status oracle. Every xid's status,
/// its commit timestamp (at commit), and its parent are recorded here for
/// transaction visibility and subtransaction status propagation.
/// </summary>
/// <remarks>
/// <para>
/// <b>Commit timestamps.</b> <see cref="Commit"/> allocates the commit timestamp
/// from <c>max(now, last+1)</c>: monotonic per process and normally wall-clock-valued.
/// Subtransaction timestamps ride the parent's commit timestamp and are not
/// independently held.
/// </para>
/// <para>
/// <b>Crash durability.</b>
/// With the durable transaction maps wired (<see cref="Durable"/>),
/// <see cref="Commit"/>, <see cref="Abort"/>, <see cref="AbortSubtransaction"/>,
/// and <see cref="WriteThroughDurable"/> also record the status and commit timestamp into
/// the durable map pages, and <see cref="RegisterSubtransaction"/> records the parent link.
/// Lookups for xids the in-memory ledger does not hold fall back to those maps.
/// </para>
/// <para>
/// <b>Concurrency:</b> the store is lock-protected (<c>Lock</c>); concurrent
/// transactions commit, abort, register subtransactions, and query safely.
/// Durable writes happen outside the gate.
/// </para>
/// </remarks>
public sealed class CommitLog
{
    private const int InitialEntryCapacity = 4096;

    /// <summary>The deepest parent chain walked when resolving a subtransaction's status,
    /// commit timestamp, or top-level transaction.</summary>
    public const int MaxSubtransactionDepth = 1000;

    /// <summary>
    /// When null, the ledger is memory-only: an xid it does not hold reads as Aborted, with 0
    /// ticks, and as its own top-level.
    /// </summary>
    private readonly TransactionMaps? _durable;

    /// <summary>
    /// Keyed by the raw xid value. Nothing in this class removes entries, so every begun or
    /// recorded xid stays in the ledger.
    /// </summary>
    private readonly Dictionary<ulong, Entry> _entries = new(InitialEntryCapacity);

    // The gate: one lock around every access below. The dedicated Lock
    // type - the scope pattern reads as `using (_gate.EnterScope())`.
    private readonly System.Threading.Lock _gate = new();

    // Commit timestamp allocator head: max(now, last+1), even with the wall clock stepping backward.
    private long _lastCommitTicks;

    /// <param name="durable">The on-disk transaction maps (status + timestamp + parent); status and
    /// commit timestamp are recorded there on every transition so they survive a crash. Null in unit tests.</param>
    public CommitLog(TransactionMaps? durable = null) => _durable = durable;

    /// <summary>The durable maps behind the projections, or <c>null</c>.</summary>
    public TransactionMaps? Durable => _durable;

    /// <summary>The commit-timestamp allocator's head: the highest timestamp
    /// committed or restored this process (0 before any). Checkpoints persist it so a warm start
    /// keeps timestamps monotonic across the restart.</summary>
    public long LastCommitTicks
    {
        get
        {
            // Read under the gate so the value is never a half-updated one while a commit is
            // advancing it.
            using var _ = _gate.EnterScope();
            return _lastCommitTicks;
        }
    }

    /// <summary>Raises the timestamp-allocator head to at least
    /// <paramref name="ticks"/> (checkpoint restore; monotonic, never lowers).</summary>
    /// <param name="ticks">The watermark loaded from the checkpoint; ignored when not greater than the current head.</param>
    public void RestoreCommitWatermark(long ticks)
    {
        using var _ = _gate.EnterScope();
        // Max, not assignment: restoring an older watermark after commits in this process must
        // never let a later commit reuse or go below a timestamp already handed out.
        _lastCommitTicks = Math.Max(_lastCommitTicks, ticks);
    }

    /// <summary>Records a transaction as in-progress under an optional parent; new entries start
    /// with no commit timestamp.</summary>
    /// <param name="xid">The transaction id to start.</param>
    /// <param name="parent">The subtransaction's parent xid, or <see cref="Primitives.Xid.Invalid"/> for a top-level transaction.</param>
    public void Begin(Primitives.Xid xid, Primitives.Xid parent = default)
    {
        // Unconditionally overwrites any existing entry for this xid, including a committed or
        // aborted one.
        using (_gate.EnterScope())
            _entries[xid.Value] = new Entry(XactStatus.InProgress, CommitTicks: 0, parent);
    }

    /// <summary>Records a committed transaction: stamps one engine-wide
    /// commit timestamp on the transaction and all of its subtransactions and - with
    /// durability wired - records the status, timestamp, and commit LSN in the durable maps.
    /// Paths that must write the commit record first call <see cref="CommitInMemory"/> and
    /// <see cref="WriteThroughDurable"/> separately.</summary>
    /// <param name="xid">The transaction id to commit.</param>
    /// <param name="subXids">The transaction's subtransaction ids, committed alongside it under the same timestamp (ignored if null).</param>
    /// <param name="commitLsn">The commit record's LSN, persisted in the durable maps.</param>
    /// <returns>The allocated commit timestamp.</returns>
    public long Commit(Primitives.Xid xid, IReadOnlyList<Primitives.Xid>? subXids = null, Primitives.Lsn commitLsn = default)
    {
        // The in-memory commit happens first, so readers of this ledger can see the commit before
        // the durable records are written.
        var commitTicks = CommitInMemory(xid, subXids);
        WriteThroughDurable(xid, commitTicks, subXids, commitLsn);
        return commitTicks;
    }

    /// <summary>Updates the in-memory ledger for a commit without touching durable maps.
    /// Commit orchestration appends and flushes the commit record first, then calls
    /// <see cref="WriteThroughDurable"/>.</summary>
    /// <param name="xid">The transaction id to commit.</param>
    /// <param name="subXids">The transaction's subtransaction ids, committed alongside it under the same timestamp (ignored if null).</param>
    /// <returns>The allocated commit timestamp.</returns>
    public long CommitInMemory(Primitives.Xid xid, IReadOnlyList<Primitives.Xid>? subXids = null)
    {
        using var _ = _gate.EnterScope();
        // Allocated inside the gate, so no two commits share a timestamp, and timestamp order
        // matches the order in which commits enter the gate.
        var ts = AllocateCommitTicksUnlocked();

        // The top keeps whatever parent link it already had.
        _entries.TryGetValue(xid.Value, out var currentTop);
        // An xid that was never begun gets the default parent, the same value Begin assigns to a
        // top-level transaction.
        _entries[xid.Value] = new Entry(XactStatus.Committed, ts, currentTop.Parent);

        // Subtransactions share the top's commit timestamp.
        if (subXids is not null)
            foreach (var sub in subXids)
            {
                _entries.TryGetValue(sub.Value, out var current);
                // A subtransaction aborted earlier by AbortSubtransaction stays aborted. Every
                // other one is re-parented directly to xid, so nested chains become one level
                // deep.
                if (current.Status != XactStatus.Aborted) // preserve explicitly aborted subxids
                    _entries[sub.Value] = new Entry(XactStatus.Committed, ts, xid);
            }

        return ts;
    }

    /// <summary>Writes the durable side of a commit that was first applied by
    /// <see cref="CommitInMemory"/>; does nothing without durable maps.</summary>
    public void WriteThroughDurable(
        Primitives.Xid xid,
        long ticks,
        IReadOnlyList<Primitives.Xid>? subXids = null,
        Primitives.Lsn commitLsn = default)
    {
        if (_durable is null)
            return;

        // All records in this commit are logged with the top-level xid as writer, including the
        // subtransactions' records.
        _durable.Record(xid, xid, XactStatus.Committed, ticks, commitLsn);
        if (subXids is not null)
            foreach (var sub in subXids)
            {
                XactStatus status;
                // Reads the status CommitInMemory left behind, so this must run after it. The gate
                // is held only for the read; the durable write runs without it.
                using (_gate.EnterScope())
                    status = _entries.TryGetValue(sub.Value, out var entry) ? entry.Status : XactStatus.InProgress;

                // Don't clobber explicitly aborted subxids durably.
                if (status != XactStatus.Aborted)
                    _durable.Record(xid, sub, XactStatus.Committed, ticks, commitLsn);
            }
    }

    /// <summary>Records a transaction as aborted, and - with durability wired - records the status in
    /// the durable status map so an aborted transaction reads as aborted after recovery.</summary>
    /// <param name="xid">The transaction id to abort.</param>
    /// <param name="subXids">The transaction's subtransaction ids, recorded as aborted alongside it (ignored if null).</param>
    public void Abort(Primitives.Xid xid, IReadOnlyList<Primitives.Xid>? subXids = null)
    {
        using (_gate.EnterScope())
        {
            _entries.TryGetValue(xid.Value, out var current);
            // Ticks go back to 0, but the parent link is kept, so GetTopLevel still resolves an
            // aborted subtransaction.
            _entries[xid.Value] = new Entry(XactStatus.Aborted, 0, current.Parent);
            if (subXids is not null)
                foreach (var s in subXids)
                {
                    _entries.TryGetValue(s.Value, out var currentSub);
                    // Each listed subtransaction is marked aborted itself, although IsRolledBack
                    // would already find the aborted top by walking its chain.
                    _entries[s.Value] = new Entry(XactStatus.Aborted, 0, currentSub.Parent);
                }
        } // Durable status-map writes below stay outside the gate.

        if (_durable is null)
            return;
        // An abort has no commit record, so the durable entry carries 0 ticks and an invalid LSN.
        _durable.Record(xid, xid, XactStatus.Aborted, 0, Primitives.Lsn.Invalid);
        if (subXids is not null)
            foreach (var s in subXids)
                _durable.Record(xid, s, XactStatus.Aborted, 0, Primitives.Lsn.Invalid);
    }

    /// <summary>Aborts a single subtransaction. Invisible from this point forward; the other
    /// subtransactions of the top-level transaction are unaffected, so sibling subtransactions
    /// may still commit.</summary>
    /// <param name="subXid">The subtransaction id to abort (its parent link is preserved).</param>
    public void AbortSubtransaction(Primitives.Xid subXid)
    {
        using (_gate.EnterScope())
        {
            _entries.TryGetValue(subXid.Value, out var current);
            _entries[subXid.Value] = new Entry(XactStatus.Aborted, 0, current.Parent);
        }

        // Here the subtransaction is logged with itself as writer.
        _durable?.Record(subXid, subXid, XactStatus.Aborted, 0, Primitives.Lsn.Invalid);
    }

    /// <summary>Registers a subtransaction with its parent.
    /// Called at subtransaction creation so GetTopLevel can walk the tree. With durability wired, the parent
    /// linkage is recorded in the durable maps so the subtransaction tree survives a crash.</summary>
    public void RegisterSubtransaction(Primitives.Xid subXid, Primitives.Xid parent)
    {
        using (_gate.EnterScope())
            _entries[subXid.Value] = new Entry(XactStatus.InProgress, 0, parent);
        _durable?.RecordParent(subXid, subXid, parent);
    }

    /// <summary>The effective status of <paramref name="xid"/>.</summary>
    /// <remarks>Unknown → Aborted; bootstrap → Committed with no lookup.</remarks>
    public XactStatus GetStatus(Primitives.Xid xid)
    {
        // Checked before taking the gate; the bootstrap xid needs no ledger entry.
        if (xid == Primitives.Xid.Bootstrap)
            return XactStatus.Committed;

        // The in-memory ledger first; an xid it does not hold is looked up in the durable store.
        using (_gate.EnterScope())
        {
            // A null result means the chain left the ledger or ran too deep. Only then is the
            // durable store consulted.
            if (GetStatusUnlocked(xid) is { } fast)
                return fast;
        }

        if (_durable is null)
            return XactStatus.Aborted; // unknown xid -> treat as aborted (safe default)
        var durable = _durable.GetStatus(xid);
        // A durable InProgress is mapped to Aborted, so an xid missing from memory never reads as
        // in progress.
        return durable != XactStatus.InProgress
            ? durable
            : XactStatus.Aborted; // unknown xid -> treat as aborted (safe default)
    }

    /// <summary>The commit timestamp of a committed xid (its
    /// top's commit timestamp for subtransactions), or 0 when not committed/known here.</summary>
    public long GetCommitTicks(Primitives.Xid xid)
    {
        // As in GetStatus: an xid the ledger does not hold is read from the durable store.
        using (_gate.EnterScope())
        {
            // A ledger top-level entry with 0 ticks yields 0 here, and that 0 is final; the
            // durable store is not consulted.
            if (GetCommitTicksUnlocked(xid) is { } fast)
                return fast;
        }

        return _durable?.GetCommitTicks(xid) ?? 0;
    }

    /// <summary>The top-level transaction of a possibly-subtransaction
    /// xid, walking the parent chain.</summary>
    public Primitives.Xid GetTopLevel(Primitives.Xid xid)
    {
        using (_gate.EnterScope())
        {
            // The chain is walked in memory only when the xid itself has a ledger row; otherwise
            // the durable map answers.
            if (_entries.ContainsKey(xid.Value))
            {
                var cur = xid;
                for (var depth = 0; depth < MaxSubtransactionDepth; depth++)
                {
                    // An ancestor missing from the ledger ends the walk at the last known xid; the
                    // durable parent map is not consulted mid-chain.
                    if (!_entries.TryGetValue(cur.Value, out var entry))
                        return cur;
                    var parent = entry.Parent;
                    if (parent.IsInvalid)
                        return cur;
                    cur = parent;
                }

                // After MaxSubtransactionDepth steps the ancestor reached so far is returned,
                // which bounds the walk if parent links form a cycle.
                return cur;
            }
        }

        // The ledger has no row: fall back to the durable parent map.
        return _durable?.GetTopLevel(xid) ?? xid;
    }

    /// <summary>Whether the xid or any ancestor on its parent chain is aborted,
    /// so children are treated as aborted without per-child records.</summary>
    public bool IsRolledBack(Primitives.Xid xid)
    {
        using (_gate.EnterScope())
        {
            if (_entries.ContainsKey(xid.Value))
            {
                var cur = xid;
                for (var depth = 0; depth < MaxSubtransactionDepth; depth++)
                {
                    // A missing ancestor, or a chain longer than the depth limit, falls through to
                    // the durable check for the original xid.
                    if (!_entries.TryGetValue(cur.Value, out var entry))
                        break;
                    if (entry.Status == XactStatus.Aborted)
                        return true;
                    if (entry.Parent.IsInvalid)
                        return false;
                    cur = entry.Parent;
                }
            }
        }

        // Ledger first, then the durable maps.
        return _durable?.IsRolledBack(xid) ?? false;
    }

    /// <summary>Allocates a wall-clock-derived (UTC ticks),
    /// monotonicity-clamped commit timestamp. Caller holds the log's gate.</summary>
    private long AllocateCommitTicksUnlocked()
    {
        var wall = DateTimeOffset.UtcNow.UtcTicks;
        // Strictly increasing even if the clock steps back. For example, with last = 1000: wall
        // 990 gives 1001, and wall 1500 gives 1500.
        _lastCommitTicks = wall > _lastCommitTicks ? wall : _lastCommitTicks + 1;
        return _lastCommitTicks;
    }

    /// <summary>Caller holds the log's gate. Aborted itself ⇒ aborted; otherwise a
    /// subtransaction takes its top's status; <c>null</c> when the chain is not known here.</summary>
    private XactStatus? GetStatusUnlocked(Primitives.Xid xid, int depth = 0)
    {
        // Past the depth limit the answer is null ("unknown here"), not a guess, so GetStatus
        // falls back to the durable store.
        if (depth > MaxSubtransactionDepth || !_entries.TryGetValue(xid.Value, out var entry))
            return null;
        // An aborted entry is aborted regardless of its ancestors.
        if (entry.Status == XactStatus.Aborted)
            return XactStatus.Aborted;
        if (entry.Parent.IsInvalid)
            return entry.Status; // top-level

        // A non-aborted subtransaction takes its ancestor's resolved status. For example, an
        // InProgress subtransaction under a committed top reads Committed.
        var topStatus = GetStatusUnlocked(entry.Parent, depth + 1);
        return topStatus is null
            ? null
            : topStatus == XactStatus.Committed && entry.Status != XactStatus.Aborted
                ? XactStatus.Committed
                : topStatus;
    }

    /// <summary>Caller holds the log's gate.</summary>
    private long? GetCommitTicksUnlocked(Primitives.Xid xid, int depth = 0)
    {
        if (depth > MaxSubtransactionDepth || !_entries.TryGetValue(xid.Value, out var entry))
            return null;
        // An aborted entry has no commit timestamp, whatever its ancestors did.
        if (entry.Status == XactStatus.Aborted)
            return 0L;
        // Non-zero ticks mean committed. Subtransactions committed through CommitInMemory carry
        // the top's ticks directly.
        if (entry.CommitTicks != 0)
            return entry.CommitTicks;
        // A top-level entry with 0 ticks reports 0; a subtransaction with 0 inherits its parent's
        // ticks.
        return entry.Parent.IsInvalid ? 0L : GetCommitTicksUnlocked(entry.Parent, depth + 1);
    }

    /// <summary>{ Status; CommitTicks; Parent } - the status,
    /// commit timestamp (0 until committed), and parent (Invalid for a top-level transaction).</summary>
    private readonly record struct Entry(
        XactStatus Status,
        long CommitTicks,
        Primitives.Xid Parent);
}
