using AlnoVio.Primitives;

namespace AlnoVio.Transactions;

/// <summary>
/// One version's lifetime on the commit clock.
///
/// A half-open interval: the start is inside it, the end is not. A version with no end
/// reports <see cref="long.MaxValue"/> rather than some bound nobody wrote.
/// </summary>
public readonly record struct VersionLifetime(long StartTicks, long EndTicks)
{
    /// <summary>True if nothing has updated or deleted this version.</summary>
    public bool IsOpen => EndTicks == long.MaxValue;

    /// <summary>True if <paramref name="ticks"/> falls inside this lifetime.</summary>
    public bool Covers(long ticks) => StartTicks <= ticks && ticks < EndTicks;
}

/// <summary>
/// Computes the timestamps of a version's lifetime, and whether that lifetime falls inside
/// a slice of history.
///
/// It has no storage to touch and writes nothing; it only reports. A caller needs both
/// endpoints of a version's lifetime, which <see cref="LifetimeOf"/> gathers through one
/// set of reads rather than two that could disagree.
/// </summary>
public static class VersionHistory
{
    /// <summary>
    /// The lifetime of the version <paramref name="header"/> stamps, on the commit clock
    /// <paramref name="commitLog"/> remembers — or <see langword="null"/> when the version
    /// never became part of committed data.
    ///
    /// That is the case unless the version was created by something that committed and
    /// did not roll back: an uncommitted creator, or a committed one a rollback undid,
    /// leaves the version nobody's.
    ///
    /// The end is the commit time of whoever supersedes it, never earlier than the start;
    /// a version with nobody superseding it is open (<see cref="long.MaxValue"/>). An xmax
    /// that was never committed (an update whose transaction is still running), or one a
    /// rollback undid, changes nothing: the version is still open as far as committed data goes.
    /// </summary>
    public static VersionLifetime? LifetimeOf(in VersionStamp header, CommitLog commitLog)
    {
        ArgumentNullException.ThrowIfNull(commitLog);

        // Both tests must pass: the creator has to read as committed and nothing on its chain may
        // have rolled back, or the version belongs to no committed state.
        if (commitLog.GetStatus(header.Xmin) is not XactStatus.Committed
            || commitLog.IsRolledBack(header.Xmin))
        {
            return null;
        }

        var startTicks = commitLog.GetCommitTicks(header.Xmin);

        // A missing, undecided or rolled-back deleter leaves the version open.
        if (header.Xmax.IsInvalid
            || commitLog.GetStatus(header.Xmax) is not XactStatus.Committed
            || commitLog.IsRolledBack(header.Xmax))
        {
            return new VersionLifetime(startTicks, long.MaxValue);
        }

        var endTicks = commitLog.GetCommitTicks(header.Xmax);
        // Clamped so that the end is never before the start. For example, start 500 and end 480
        // give [500, 500), an empty lifetime that Covers no tick.
        return new VersionLifetime(startTicks, Math.Max(startTicks, endTicks));
    }

    /// <summary>
    /// Whether <paramref name="lifetime"/> falls inside a <paramref name="slice"/>'s window
    /// from <paramref name="fromTicks"/> to <paramref name="toTicks"/>.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="slice"/> is not one of the four slices.
    /// </exception>
    public static bool IsIn(in VersionLifetime lifetime, HistorySlice slice, long fromTicks, long toTicks) =>
        slice switch
        {
            HistorySlice.All => true,
            // A version that starts exactly at the window's end is outside it.
            HistorySlice.FromTo => lifetime.StartTicks < toTicks && lifetime.EndTicks > fromTicks,
            HistorySlice.Between => lifetime.StartTicks <= toTicks && lifetime.EndTicks > fromTicks,
            HistorySlice.ContainedIn => lifetime.StartTicks >= fromTicks && !lifetime.IsOpen && lifetime.EndTicks <= toTicks,
            _ => throw new ArgumentOutOfRangeException(nameof(slice)),
        };
}
