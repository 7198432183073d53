using AlnoVio.Buffers;
using AlnoVio.Indexing;
using AlnoVio.Primitives;
using AlnoVio.Recovery;

namespace AlnoVio.Transactions;

/// <summary>
/// The three transaction maps — the commit map, the timestamp map, the sub-transaction map —
/// as one unit, with the three checkpoint roots beside them.
///
/// The reason they are one unit is atomicity: the commit record a transaction writes carries a
/// change to <em>each</em> of them, and a commit that landed in the map but not the timestamps,
/// or the reverse, is a commit the database could not honestly describe afterwards. One
/// <see cref="PageMutator"/> takes them all — every change they make travels with the commit
/// record's own redo and undo, so it either all happens or none of it does.
///
/// The roots — three pages, beside the three maps — are the heads of the three directories,
/// and they move when a directory grows, as every other root in the database does: fixed
/// locations recovery reads to find where each directory starts, rewritten at a checkpoint.
/// </summary>
public sealed class TransactionMaps
{
    // How far up a parent chain any lookup walks before giving up.
    private const int MaximumParentChainLength = 1000;

    /// <summary>
    /// Where the transaction maps sit in the file: three root pages, then one long run for
    /// each directory to grow down. Written into the control file, so a reader that wants to
    /// know which pages are the maps' does not have to find them.
    /// </summary>
    /// <param name="Status">The head of the commit map's directory.</param>
    /// <param name="Timestamps">The head of the commit timestamp map's directory.</param>
    /// <param name="Parents">The head of the sub-transaction parent map's directory.</param>
    public readonly record struct Layout(PageId Status, PageId Timestamps, PageId Parents)
    {
        /// <summary>How many pages the three directory heads occupy, from <see cref="Status"/>.</summary>
        public const int RootPages = 3;

        /// <summary>
        /// The three roots laid out from <paramref name="first"/> — what
        /// <see cref="Create"/> allocates when it writes them fresh, so a caller sizing a file
        /// for this does not have to know that they are adjacent.
        /// </summary>
        public static Layout AtHead(PageId first) =>
            new(first, new PageId(first.Value + 1), new PageId(first.Value + 2));

        /// <summary>
        /// The page the overflow pages may begin at — one past the last root page, so the head
        /// pages and the first run can never be confused.
        /// </summary>
        public PageId End => new(Status.Value + RootPages);

        /// <summary>True once <see cref="Create"/> has written the roots.</summary>
        public bool IsAllocated =>
            !Status.IsNone && !Timestamps.IsNone && !Parents.IsNone;
    }

    /// <summary>
    /// Holds the same three directories the stores wrap, in status, timestamps, parents order, so
    /// that Load and PagesUsed can reach every page the maps own.
    /// </summary>
    private readonly MapDirectory[] _directories;

    private TransactionMaps(
        CommitLogStore status,
        CommitTimestampStore timestamps,
        SubTransactionStore parents,
        Layout layout,
        MapDirectory[] directories)
    {
        Status = status;
        Timestamps = timestamps;
        Parents = parents;
        MapLayout = layout;
        _directories = directories;
    }

    /// <summary>The commit map — the status byte every version visibility test reads.</summary>
    public CommitLogStore Status { get; }

    /// <summary>The commit timestamp map — when each transaction committed.</summary>
    public CommitTimestampStore Timestamps { get; }

    /// <summary>The sub-transaction parent map — where each committed subxact's status is.</summary>
    public SubTransactionStore Parents { get; }

    /// <summary>Where the maps sit, as the control file records it.</summary>
    public Layout MapLayout { get; }

    /// <summary>
    /// Allocates the three root pages and makes empty directories of them. Run once, when a
    /// database is created; a database opened later finds them with <see cref="Load"/>.
    /// </summary>
    public static TransactionMaps Create(
        BufferPool pool,
        PageMutator mutator,
        IPageAllocator allocator,
        Layout layout,
        int pageSize)
    {
        // Each directory grows from its own root in the layout, and all three share one mutator,
        // so a change to any map goes into the same commit record.
        var status = new MapDirectory(pool, mutator, allocator, layout.Status, pageSize);
        var timestamps = new MapDirectory(pool, mutator, allocator, layout.Timestamps, pageSize);
        var parents = new MapDirectory(pool, mutator, allocator, layout.Parents, pageSize);
        // The stores and the directory array are built from the same three directory objects, so a
        // Load through the array refreshes what the stores read.
        return new TransactionMaps(
            new CommitLogStore(pool, mutator, status, pageSize),
            new CommitTimestampStore(pool, mutator, timestamps, pageSize),
            new SubTransactionStore(pool, mutator, parents, pageSize),
            layout,
            [status, timestamps, parents]);
    }

    /// <summary>Reads in the roots a previous run left — the warm start.</summary>
    public void Load()
    {
        // Loads in creation order; nothing here depends on which map comes first.
        foreach (var directory in _directories)
        {
            directory.Load();
        }
    }

    /// <summary>
    /// Every page the three directories have written so far — heads and overflow pages
    /// alike. A footprint figure: it can only count what a directory genuinely wrote.
    /// </summary>
    public int PagesUsed => _directories.Sum(directory => directory.Pages().Count());

    /// <summary>
    /// Records a transaction's outcome in all three maps. Timestamps are recorded only for a
    /// commit that made one — a read-only transaction reaches this with no ticks, and recording
    /// zero would just be a write saying <see cref="CommitTimestampStore.InProgress"/>.
    /// </summary>
    public void Record(Xid writer, Xid xid, XactStatus status, long commitTicks, Lsn commitLsn)
    {
        Status.Set(writer, xid, status);
        // Zero ticks is how the timestamp map reads as in progress, so a commit without ticks is
        // left unstamped rather than stamped with zero.
        if (status == XactStatus.Committed && commitTicks != 0)
        {
            Timestamps.Set(writer, xid, commitTicks, commitLsn);
        }
    }

    /// <summary>
    /// Records a subtransaction's parent. Only worth recording for one that has a parent at
    /// all — a top-level xid is its own answer and has nothing to look up — so an invalid
    /// parent is skipped rather than stored as "no parent," which <c>Get</c> would report as
    /// what it already reports.
    /// </summary>
    public void RecordParent(Xid writer, Xid subXid, Xid parent)
    {
        // An invalid parent is never stored, so a missing entry and "top level" read the same way
        // to GetParent.
        if (!parent.IsInvalid)
        {
            Parents.Set(writer, subXid, parent);
        }
    }

    /// <summary>
    /// A transaction's status, with the subtransaction rule applied: one that rolled back
    /// holds its own aborted bit, so the answer short-circuits whether or not
    /// <see cref="RecordParent"/> was ever called for it. A committed one is committed only as
    /// far as its ancestors are, so when the parent has been recorded the status comes back
    /// from up the parent chain rather than being the local value; any other status is checked
    /// against the ancestors, one of which may have rolled back.
    /// </summary>
    public XactStatus GetStatus(Xid xid)
    {
        var current = xid;
        // The bound stops a cyclic or runaway chain: after 1000 steps the walk gives up and
        // reports InProgress instead of looping.
        for (var depth = 0; depth < MaximumParentChainLength; depth++)
        {
            var status = Status.Get(current);
            // Aborted is tested before the parent lookup, so a rolled-back subtransaction reads
            // aborted even when no parent was ever recorded.
            if (status == XactStatus.Aborted)
            {
                return XactStatus.Aborted;
            }

            var parent = Parents.GetParent(current);
            // With no recorded parent the local status is final, which is always the case for a
            // top-level xid.
            if (parent.IsInvalid)
            {
                return status;
            }

            // An undecided subtransaction is resolved by its ancestors; depth is passed on so both
            // loops together stay within the same bound.
            if (status != XactStatus.Committed)
            {
                return GetStatusOfAncestors(parent, status, depth);
            }

            // A committed subtransaction defers upward. For example, a sub committed under a
            // top-level still in progress reads InProgress on the next step.
            current = parent;
        }

        // Reached only when the chain is too long to resolve, so nothing is claimed as committed.
        return XactStatus.InProgress;
    }

    /// <summary>
    /// When a transaction committed, or zero. A subtransaction that made no timestamp of its
    /// own reads its parent's, up the chain — a subtransaction's writes are not visible ahead of
    /// its parent's outcome, so they committed when the parent did.
    /// </summary>
    public long GetCommitTicks(Xid xid)
    {
        var current = xid;
        for (var depth = 0; depth < MaximumParentChainLength; depth++)
        {
            var ticks = Timestamps.Get(current).Ticks;
            // The first nonzero stamp on the way up wins, so a subtransaction's own timestamp
            // takes precedence over its parent's.
            if (ticks != 0)
            {
                return ticks;
            }

            var parent = Parents.GetParent(current);
            if (parent.IsInvalid)
            {
                // The chain ended without any stamp, so the xid never committed with a time.
                return 0;
            }

            current = parent;
        }

        return 0;
    }

    /// <summary>The transaction at the top of <paramref name="xid"/>'s parent chain.</summary>
    public Xid GetTopLevel(Xid xid) => Parents.GetTopLevel(xid);

    /// <summary>
    /// True if <paramref name="xid"/> or any of its ancestors rolled back — a subtransaction
    /// whose parent rolled back is rolled back with it.
    /// </summary>
    public bool IsRolledBack(Xid xid)
    {
        // Same walk as GetStatus, but it only asks whether any level aborted; an exhausted chain
        // reports false.
        var current = xid;
        for (var depth = 0; depth < MaximumParentChainLength; depth++)
        {
            if (Status.Get(current) == XactStatus.Aborted)
            {
                return true;
            }

            var parent = Parents.GetParent(current);
            if (parent.IsInvalid)
            {
                return false;
            }

            current = parent;
        }

        return false;
    }

    // Walks the ancestors of a subtransaction whose own status was not final on its own.
    // (Aborted short-circuits in GetStatus before reaching here.) An aborted ancestor at any
    // level makes the whole subtree read aborted; otherwise the top-level ancestor's status
    // stands, unless that ancestor committed, in which case the subtransaction's own does.
    private XactStatus GetStatusOfAncestors(Xid parent, XactStatus own, int depth)
    {
        var current = parent;
        // Continues counting from the caller's depth rather than from zero.
        for (; depth < MaximumParentChainLength; depth++)
        {
            var status = Status.Get(current);
            if (status == XactStatus.Aborted)
            {
                return XactStatus.Aborted;
            }

            var grandparent = Parents.GetParent(current);
            if (grandparent.IsInvalid)
            {
                // A committed top-level hands the answer back to the subtransaction's own status.
                // For example, a sub still in progress under a committed parent stays InProgress.
                return status == XactStatus.Committed ? own : status;
            }

            current = grandparent;
        }

        // At the bound the subtransaction's own status is returned, which is never Committed or
        // Aborted here.
        return own;
    }
}
