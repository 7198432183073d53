using System.Text.Json;

namespace AlnoVio.Recovery;

/// <summary>
/// Everything a restore needs to know about a backup that is not in its data or WAL objects:
/// which database it was, how big its pages are, the WAL segment it ended in, and when it was
/// taken, so the backup can be located by its moment in time.
/// </summary>
public readonly record struct BackupManifest(
    Guid DatabaseId,
    int TimelineId,
    int PageSize,
    long PageCount,
    long SegmentNumber,
    long ConsistentAtTicks,
    long FirstCommitTicks,
    long LastCommitTicks,
    long TakenAtTicks,
    long BaseTakenAtTicks = 0,
    ulong SinceLsn = 0)
{
    /// <summary>
    /// True if this backup is an increment on a previous one, named by
    /// <see cref="BaseTakenAtTicks"/>.
    /// </summary>
    public bool IsIncremental => BaseTakenAtTicks != 0;

    /// <summary>
    /// Returns whether <paramref name="ticks"/> lies between <see cref="ConsistentAtTicks"/> and
    /// <see cref="LastCommitTicks"/>, both inclusive.
    /// </summary>
    public bool Covers(long ticks)
    {
        // For example, with ConsistentAtTicks 100 and LastCommitTicks 250, ticks 100 and 250 are
        // covered and 99 is not. If LastCommitTicks is below ConsistentAtTicks, no tick is
        // covered.
        return ticks >= ConsistentAtTicks && ticks <= LastCommitTicks;
    }
}
