/*
 * Holds one immutable snapshot of a database's transaction, log, buffer-pool, checkpoint and
 * version-heap counters, and derives ratios from them each time they are read. Only the first
 * eleven constructor parameters are required, and the rest default to zero. Every ratio returns 0
 * instead of dividing by a zero or negative total. Deconstruct and ToString read the same stored
 * values, so the struct has no state beyond its properties, and as a record struct it compares by
 * value.
 */
using System;

namespace AlnoVio.Execution;

/// <summary>
/// One reading of a database's counters, with a few ratios derived from them.
/// <c>OpenTransactions</c> counts a population, not a history.
/// </summary>
public readonly record struct DatabaseStatistics : System.IEquatable<DatabaseStatistics>
{
    /// <summary>
    /// Parameters share the property names, so the body needs this. to assign each one; an omitted
    /// LastCheckpointDuration becomes TimeSpan.Zero.
    /// </summary>
    public DatabaseStatistics(long Commits, long RollBacks, int OpenTransactions, ulong OldestVisibleXid,
        long RowsInserted, ulong LogBytesWritten, long LogBarriers,
        long PageHits, long PageMisses, long PageEvictions, int PagesAllocated,
        ulong TransactionsUsed = 0, int MapPagesUsed = 0,
        long MisstampedWriteBacks = 0, long UnchecksummedWriteBacks = 0,
        long CheckpointsCompleted = 0, TimeSpan LastCheckpointDuration = default, int LastCheckpointPagesWritten = 0,
        long HeapPagesFreed = 0, long HeapPagesPendingFree = 0, long VersionsPrunedInPlace = 0)
    {
        this.Commits = Commits;
        this.RollBacks = RollBacks;
        this.OpenTransactions = OpenTransactions;
        this.OldestVisibleXid = OldestVisibleXid;
        this.RowsInserted = RowsInserted;
        this.LogBytesWritten = LogBytesWritten;
        this.LogBarriers = LogBarriers;
        this.PageHits = PageHits;
        this.PageMisses = PageMisses;
        this.PageEvictions = PageEvictions;
        this.PagesAllocated = PagesAllocated;
        this.TransactionsUsed = TransactionsUsed;
        this.MapPagesUsed = MapPagesUsed;
        this.MisstampedWriteBacks = MisstampedWriteBacks;
        this.UnchecksummedWriteBacks = UnchecksummedWriteBacks;
        this.CheckpointsCompleted = CheckpointsCompleted;
        this.LastCheckpointDuration = LastCheckpointDuration;
        this.LastCheckpointPagesWritten = LastCheckpointPagesWritten;
        this.HeapPagesFreed = HeapPagesFreed;
        this.HeapPagesPendingFree = HeapPagesPendingFree;
        this.VersionsPrunedInPlace = VersionsPrunedInPlace;
    }

    public long Commits { get; init; }
    public long RollBacks { get; init; }
    public int OpenTransactions { get; init; }
    public ulong OldestVisibleXid { get; init; }
    /// <summary>Versions pushed — not tables touched.</summary>
    public long RowsInserted { get; init; }
    /// <summary>
    /// Unsigned, unlike most counters here; LogBytesPerRow converts it to double before dividing.
    /// </summary>
    public ulong LogBytesWritten { get; init; }
    public long LogBarriers { get; init; }

    public long PageHits { get; init; }
    public long PageMisses { get; init; }
    public long PageEvictions { get; init; }
    public int PagesAllocated { get; init; }

    /// <summary>
    /// Unsigned like OldestVisibleXid, and ToString prints it with N0 group separators.
    /// </summary>
    public ulong TransactionsUsed { get; init; }
    public int MapPagesUsed { get; init; }

    /// <summary>
    /// A nonzero value alone makes PagesAgreeWithTheirHeaders false.
    /// </summary>
    public long MisstampedWriteBacks { get; init; }

    /// <summary>Pages written back with no checksum.</summary>
    public long UnchecksummedWriteBacks { get; init; }

    /// <summary>Completed checkpoint passes.</summary>
    public long CheckpointsCompleted { get; init; }
    /// <summary>Wall-clock length of the most recent
    /// <see cref="CheckpointsCompleted"/> pass. Zero before any pass has run.</summary>
    public TimeSpan LastCheckpointDuration { get; init; }
    /// <summary>Pages the most recent <see cref="CheckpointsCompleted"/> pass wrote.</summary>
    public int LastCheckpointPagesWritten { get; init; }

    /// <summary>Version heap pages returned for reuse.</summary>
    public long HeapPagesFreed { get; init; }

    /// <summary>Heap pages still holding an expired version, not yet freed.</summary>
    public long HeapPagesPendingFree { get; init; }

    /// <summary>Versions marked expired in place.</summary>
    public long VersionsPrunedInPlace { get; init; }

    /// <summary>True when no write-back was misstamped or unchecksummed.</summary>
    public bool PagesAgreeWithTheirHeaders => MisstampedWriteBacks == 0 && UnchecksummedWriteBacks == 0;

    /// <summary>Hits over references.</summary>
    public double PageHitRate
    {
        get
        {
            // Hits plus misses counts every page reference; for example 90 hits and 10 misses give
            // a total of 100.
            var total = PageHits + PageMisses;
            // The double cast forces floating division, which turns 90/100 into 0.9 rather than
            // integer 0. A zero total returns 0, the same value as a pool with no hits at all. In
            // the default unchecked context, a sum past long.MaxValue wraps to a negative value,
            // and this guard then also returns 0.
            return total <= 0 ? 0 : PageHits / (double)total;
        }
    }

    /// <summary>Log bytes written per row inserted.</summary>
    public double LogBytesPerRow => RowsInserted <= 0 ? 0 : LogBytesWritten / (double)RowsInserted;

    /// <summary>Commits per barrier.</summary>
    public double CommitsPerBarrier => LogBarriers <= 0 ? 0 : Commits / (double)LogBarriers;

    /// <summary>Fraction of freed and pending heap pages that are still pending.</summary>
    public double PendingFreeRatio
    {
        get
        {
            // Freed and pending pages together form the denominator; for example 30 freed and 10
            // pending make 40.
            long total = HeapPagesFreed + HeapPagesPendingFree;
            // With 10 pending of 40 the ratio is 0.25. With nothing freed or pending it is 0, not
            // NaN.
            return total <= 0 ? 0 : HeapPagesPendingFree / (double)total;
        }
    }

    /// <summary>
    /// Parameters come in the same order as the constructor's, so positional deconstruction must
    /// supply all 21 out variables, including the optional ones.
    /// </summary>
    public void Deconstruct(out long Commits, out long RollBacks, out int OpenTransactions, out ulong OldestVisibleXid,
        out long RowsInserted, out ulong LogBytesWritten, out long LogBarriers,
        out long PageHits, out long PageMisses, out long PageEvictions, out int PagesAllocated,
        out ulong TransactionsUsed, out int MapPagesUsed,
        out long MisstampedWriteBacks, out long UnchecksummedWriteBacks,
        out long CheckpointsCompleted, out TimeSpan LastCheckpointDuration, out int LastCheckpointPagesWritten,
        out long HeapPagesFreed, out long HeapPagesPendingFree, out long VersionsPrunedInPlace)
    {
        Commits = this.Commits;
        RollBacks = this.RollBacks;
        OpenTransactions = this.OpenTransactions;
        OldestVisibleXid = this.OldestVisibleXid;
        RowsInserted = this.RowsInserted;
        LogBytesWritten = this.LogBytesWritten;
        LogBarriers = this.LogBarriers;
        PageHits = this.PageHits;
        PageMisses = this.PageMisses;
        PageEvictions = this.PageEvictions;
        PagesAllocated = this.PagesAllocated;
        TransactionsUsed = this.TransactionsUsed;
        MapPagesUsed = this.MapPagesUsed;
        MisstampedWriteBacks = this.MisstampedWriteBacks;
        UnchecksummedWriteBacks = this.UnchecksummedWriteBacks;
        CheckpointsCompleted = this.CheckpointsCompleted;
        LastCheckpointDuration = this.LastCheckpointDuration;
        LastCheckpointPagesWritten = this.LastCheckpointPagesWritten;
        HeapPagesFreed = this.HeapPagesFreed;
        HeapPagesPendingFree = this.HeapPagesPendingFree;
        VersionsPrunedInPlace = this.VersionsPrunedInPlace;
    }

    /// <summary>
    /// Builds a single line from the stored counters and the derived ratios. OldestVisibleXid,
    /// PageEvictions and both write-back counters are left out, and HeapPagesFreed appears only
    /// inside the free-backlog total. N0 adds group separators, P1 renders 0.9 as ninety percent
    /// with one decimal place, and the checkpoint duration is printed as whole milliseconds.
    /// Formatting follows the current culture, so separators and the percent layout vary by locale.
    /// </summary>
    public override string ToString() =>
        $"{Commits} commit(s), {RollBacks} rollback(s), {OpenTransactions} open; " +
        $"{RowsInserted} version(s), {LogBytesWritten:N0} log byte(s) ({LogBytesPerRow:N0}/row), " +
        $"{LogBarriers} barrier(s) ({CommitsPerBarrier:0.0}/barrier); " +
        $"pool {PageHitRate:P1} of {PageHits + PageMisses:N0}, {PagesAllocated} page(s) allocated; " +
        $"{TransactionsUsed:N0} transaction id(s), {MapPagesUsed:N0} map page(s); " +
        $"checkpoint {CheckpointsCompleted} last {LastCheckpointDuration.TotalMilliseconds:N0} ms " +
        $"({LastCheckpointPagesWritten} page(s)); " +
        $"free backlog {HeapPagesPendingFree}/{HeapPagesFreed + HeapPagesPendingFree} " +
        $"({PendingFreeRatio:P0}), pruned {VersionsPrunedInPlace}";
}
