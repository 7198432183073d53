using System.Collections.Immutable;
using AlnoVio.Primitives;

namespace AlnoVio.Transactions;

/// <summary>
/// A transaction snapshot: the range of transaction identifiers it sees and the
/// ones that were still in flight when it was taken.
/// </summary>
public readonly struct Snapshot
{
    internal Snapshot(Xid xmin, Xid xmax, ImmutableArray<Xid> inProgress, Xid myXid, SnapshotKind kind, long asOfTicks, long takenAtTicks)
    {
        Xmin = xmin;
        Xmax = xmax;
        InProgress = inProgress;
        MyXid = myXid;
        Kind = kind;
        AsOfTicks = asOfTicks;
        TakenAtTicks = takenAtTicks;
    }

    /// <summary>The lowest transaction identifier still in flight at the moment this snapshot was taken.</summary>
    public Xid Xmin { get; }

    /// <summary>The transaction identifier that will be assigned next.</summary>
    public Xid Xmax { get; }

    /// <summary>Concurrent transaction identifiers, in ascending order for binary search.</summary>
    public ImmutableArray<Xid> InProgress { get; }

    /// <summary>The snapshot's own transaction identifier, or <see cref="Xid.Invalid"/> if none.</summary>
    public Xid MyXid { get; }

    public SnapshotKind Kind { get; }

    /// <summary>For an as-of-instant snapshot: the wall-clock instant the past state was resolved at. Zero otherwise.</summary>
    public long AsOfTicks { get; }

    /// <summary>UTC ticks at which this snapshot was taken — from <see cref="DateTimeOffset.UtcTicks"/>.</summary>
    public long TakenAtTicks { get; }

    /// <summary>How long ago this snapshot was taken, measured against <see cref="DateTimeOffset.UtcNow"/> at the moment this is read.</summary>
    public TimeSpan Age => TimeSpan.FromTicks(Math.Max(0, DateTimeOffset.UtcNow.UtcTicks - TakenAtTicks));

    /// <summary>Is <paramref name="xid"/> in flight as seen by this snapshot?</summary>
    public bool IsInProgress(Xid xid)
    {
        // Binary search into the sorted array
        var span = InProgress;
        // This relies on InProgress being ascending. If it were out of order, an identifier that
        // is present could be reported as absent.
        var lo = 0;
        var hi = span.Length - 1;
        while (lo <= hi)
        {
            // lo and hi stay within the array bounds, so their sum cannot overflow an int. With an
            // empty array hi is -1 and the loop never runs.
            var mid = (lo + hi) >> 1;
            var value = span[mid].Value;
            if (value == xid.Value) return true;
            if (value < xid.Value) lo = mid + 1;
            else hi = mid - 1;
        }
        return false;
    }

    /// <summary>
    /// As-of-time snapshots print only the resolved instant, reading AsOfTicks as UTC.
    /// </summary>
    public override string ToString() => Kind == SnapshotKind.AsOfTime
        ? $"Snapshot(as of {new DateTimeOffset(AsOfTicks, TimeSpan.Zero):O})"
        : $"Snapshot(xmin={Xmin.Value}, xmax={Xmax.Value}, {InProgress.Length} in flight)";
}
