using AlnoVio.Primitives;

namespace AlnoVio.Transactions;

/// <summary>
/// The clog-aware visibility test — the heart of snapshot isolation.
///
/// A row version is visible to a snapshot if its creator is visible to that snapshot
/// and its deleter, if any, is not.
///
/// It reads the envelope as a <see cref="VersionStamp"/> and answers "what is that
/// transaction's status now" through <see cref="CommitLog.GetStatus"/>. Both decisions
/// below are clog reads.
///
/// Under <see cref="SnapshotKind.AsOfTime"/> the same two decisions are read against the
/// commit clock instead.
/// </summary>
public static class Visibility
{
    /// <summary>
    /// Whether the version stamped by <paramref name="header"/> is visible to
    /// <paramref name="snapshot"/>. See the class summary for the algorithm; an
    /// <see cref="SnapshotKind.AsOfTime"/> snapshot runs the same test on different
    /// decisions.
    /// </summary>
    public static bool IsVisible(in VersionStamp header, in Snapshot snapshot, CommitLog commitLog)
    {
        ArgumentNullException.ThrowIfNull(commitLog);

        // The creator is checked first: if the creator is hidden, the version is hidden whatever
        // its xmax says.
        if (!IsCreatorVisible(header.Xmin, in snapshot, commitLog))
        {
            return false;
        }

        if (header.Xmax.IsInvalid)
        {
            return true;
        }

        return !IsDeleterVisible(header.Xmax, in snapshot, commitLog);
    }

    // A transaction always sees its own writes, even before it commits, unless it rolled
    // them back. Anyone else's writes count only once committed: under SnapshotKind.AsOfTime
    // when they committed no later than AsOfTicks, otherwise when they committed before
    // this snapshot was taken.
    private static bool IsCreatorVisible(Xid xmin, in Snapshot snapshot, CommitLog commitLog)
    {
        // With no transaction of our own there are no own writes to see, and the test falls
        // through to the committed-only rule.
        if (!snapshot.MyXid.IsInvalid && BelongsTo(xmin, snapshot.MyXid, commitLog))
        {
            return !commitLog.IsRolledBack(xmin);
        }

        if (commitLog.IsRolledBack(xmin) || commitLog.GetStatus(xmin) is not XactStatus.Committed)
        {
            return false;
        }

        // AsOfTime is inclusive: a commit at tick 100 is visible to AsOfTicks 100.
        return snapshot.Kind == SnapshotKind.AsOfTime
            ? commitLog.GetCommitTicks(xmin) <= snapshot.AsOfTicks
            : CommittedBeforeSnapshot(xmin, in snapshot, commitLog);
    }

    // Mirror of IsCreatorVisible: the version is gone if our own xid deleted
    // it (and we have not rolled back), or if a committed deleter is not
    // hidden from this snapshot by the same comparison on the xmax side —
    // or, under SnapshotKind.AsOfTime, by the same single-instant test on the commit clock.
    private static bool IsDeleterVisible(Xid xmax, in Snapshot snapshot, CommitLog commitLog)
    {
        // The deleter uses the same own-transaction rule as the creator, so a delete we made and
        // have not rolled back hides the row from us before we commit.
        if (!snapshot.MyXid.IsInvalid && BelongsTo(xmax, snapshot.MyXid, commitLog))
        {
            return !commitLog.IsRolledBack(xmax);
        }

        if (commitLog.IsRolledBack(xmax) || commitLog.GetStatus(xmax) is not XactStatus.Committed)
        {
            return false;
        }

        // Uses the same inclusive comparison on the commit clock as the creator side.
        return snapshot.Kind == SnapshotKind.AsOfTime
            ? commitLog.GetCommitTicks(xmax) <= snapshot.AsOfTicks
            : CommittedBeforeSnapshot(xmax, in snapshot, commitLog);
    }

    // Judged by the top-level transaction: below the snapshot's xmin it finished before
    // the snapshot, at or past its xmax it began after, and in between it counts unless
    // the snapshot saw it still running.
    private static bool CommittedBeforeSnapshot(Xid xid, in Snapshot snapshot, CommitLog commitLog)
    {
        // Subtransactions are compared through their top-level xid, which is what the snapshot's
        // range and in-progress set are checked against. For example, with Xmin 100 and Xmax 110,
        // top-level 105 counts unless the snapshot recorded it as running.
        var topLevel = commitLog.GetTopLevel(xid);
        if (topLevel < snapshot.Xmin)
        {
            return true;
        }

        if (topLevel >= snapshot.Xmax)
        {
            return false;
        }

        return !snapshot.IsInProgress(topLevel);
    }

    // True if the xid is our own transaction or one of its subtransactions.
    private static bool BelongsTo(Xid xid, Xid myXid, CommitLog commitLog) =>
        xid == myXid || commitLog.GetTopLevel(xid) == myXid;

    /// <summary>
    /// True if <paramref name="version"/> is already being deleted by
    /// <paramref name="myXid"/>'s own transaction, or one of its subtransactions, and
    /// that deletion has not been rolled back.
    /// </summary>
    public static bool IsDeletedByUs(in VersionStamp version, Xid myXid, CommitLog commitLog)
    {
        ArgumentNullException.ThrowIfNull(commitLog);
        // The invalid checks come first so that neither xid reaches a parent-chain lookup when
        // there is nothing to compare.
        return !version.Xmax.IsInvalid && !myXid.IsInvalid
            && BelongsTo(version.Xmax, myXid, commitLog) && !commitLog.IsRolledBack(version.Xmax);
    }

    /// <summary>
    /// True if another transaction has updated or deleted <paramref name="version"/> and that
    /// change is still standing — committed or not yet decided. Our own changes are never a
    /// conflict, and an aborted xmax does not count: the update it made is not standing, so
    /// the committed version stays visible.
    /// </summary>
    public static bool IsWriteConflict(in VersionStamp version, Xid myXid, CommitLog commitLog)
    {
        ArgumentNullException.ThrowIfNull(commitLog);
        if (version.Xmax.IsInvalid)
        {
            return false;
        }

        // A delete by our own transaction or one of its subtransactions never conflicts with us.
        if (!myXid.IsInvalid && BelongsTo(version.Xmax, myXid, commitLog))
        {
            return false;
        }

        // Only an aborted or rolled-back xmax clears the row; an xmax still in progress counts as a
        // conflict, just like a committed one.
        return !commitLog.IsRolledBack(version.Xmax)
            && commitLog.GetStatus(version.Xmax) is not XactStatus.Aborted;
    }
}
