namespace AlnoVio.Wal;

/// <summary>
/// How many WAL segments the engine keeps around, and what it does with them.
/// </summary>
/// <param name="MinSegments">
/// Segments the engine always keeps, regardless of cost.
/// </param>
/// <param name="MaxSegments">
/// Hard ceiling. Writers stall here under back-pressure until checkpoint frees space.
/// </param>
public readonly record struct WalRetention(
    int MinSegments = 2,
    int MaxSegments = 32,
    ArchiveMode ArchiveMode = ArchiveMode.None)
{
    /// <summary>
    /// Defaults: keep at least 2 segments, cap at 32, no archiving.
    /// </summary>
    public static WalRetention Default => new(MinSegments: 2, MaxSegments: 32);
}
