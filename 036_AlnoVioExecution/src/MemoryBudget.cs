using System.Runtime.CompilerServices;
using AlnoVio.Values;

namespace AlnoVio.Execution;

/// <summary>
/// Bounds how much memory one query may hold on its own — the intermediate rows a blocking
/// operator buffers: sorting, hash joins, grouping, distinct.
/// <para>
/// Memory is the resource a single query can exhaust outright, where page reads are shared with
/// every other query and merely wait. The budget refuses the query that would exceed it rather than
/// degrading the engine for its neighbours.
/// </para>
/// </summary>
public sealed class MemoryBudget
{
    /// <summary>Bytes of one cell, the only part of a row that scales with width.</summary>
    public static readonly int ValueSize = Unsafe.SizeOf<ElvitiaValue>();

    /// <summary>
    /// Approximate fixed cost of one materialised row's backing array, excluding its cells.
    /// </summary>
    public const int ArrayOverhead = 24;

    private long _reserved;

    /// <summary>
    /// The most bytes one statement may hold. Zero disables the limit — tests and internal
    /// pipelines that must never fail on size alone.
    /// </summary>
    public long Limit { get; set; }

    /// <summary>Bytes currently held by the running query.</summary>
    public long Reserved => _reserved;

    /// <summary>The largest value <see cref="Reserved"/> has reached.</summary>
    public long HighWater { get; private set; }

    /// <summary>The cost of holding one materialised row of the given width.</summary>
    public static long RowCost(int width) => ArrayOverhead + (long) width * ValueSize;

    /// <summary>Records bytes about to be held, failing once the limit is exceeded.</summary>
    public void Reserve(long bytes)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(bytes);

        // The bytes are added before the check, so a refused request still shows in Reserved, in
        // HighWater and in the message until Reset.
        _reserved += bytes;
        if (_reserved > HighWater) HighWater = _reserved;

        // A Limit of zero or below disables the check. Holding exactly Limit bytes is allowed.
        if (Limit > 0 && _reserved > Limit)
            throw new ElvitiaQueryException(
                $"the query needs more memory than its budget allows: {_reserved:N0} bytes held " +
                $"against a limit of {Limit:N0}");
    }

    /// <summary>Returns bytes held by intermediate results that have gone.</summary>
    public void Release(long bytes)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(bytes);
        // An over-release floors Reserved at zero rather than letting it go negative.
        _reserved = Math.Max(0, _reserved - bytes);
    }

    /// <summary>Clears the accounting between queries.</summary>
    public void Reset()
    {
        _reserved = 0;
        HighWater = 0;
    }

    /// <summary>Opens a budgeted region with its own limit, returning the state to restore.</summary>
    public Scope Begin(long limit)
    {
        var scope = new Scope(_reserved, HighWater, Limit);

        Limit = limit;
        // The peak restarts at what is already held, so End reports the region's own high point.
        HighWater = _reserved;

        return scope;
    }

    /// <summary>Closes a budgeted region and retains the peak reached.</summary>
    public long End(in Scope scope)
    {
        long used = HighWater;

        // Bytes reserved inside the region are dropped on End, while the outer peak keeps
        // whichever is larger. For example, outer state 1,000 held with a 5,000 peak and a region
        // peak of 3,000 gives End returning 3,000, Reserved back at 1,000 and HighWater still
        // 5,000.
        _reserved = scope.Reserved;
        HighWater = Math.Max(scope.HighWater, used);
        Limit = scope.Limit;

        return used;
    }

    /// <summary>State captured before starting a new query boundary.</summary>
    public readonly record struct Scope(long Reserved, long HighWater, long Limit);
}
