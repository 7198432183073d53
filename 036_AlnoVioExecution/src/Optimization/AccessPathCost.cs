namespace AlnoVio.Execution.Optimization;

/// <summary>
/// The point-access (<see cref="IndexScanExecutionOperator"/>) versus full-scan
/// (<see cref="TableScanExecutionOperator"/>) cost decision.
/// </summary>
public static class AccessPathCost
{
    /// <summary>
    /// A resolvable bounded point lookup whose estimated match fraction is at or
    /// below this threshold is compiled as an index point access; anything above
    /// it compiles as a full table scan.
    /// </summary>
    public const double MaxSeekFraction = 0.2;

    /// <summary>
    /// Whether an index point access is preferred for a lookup with the given
    /// estimated match fraction (<c>rows / total</c>, clamped to <c>0..1</c>).
    /// </summary>
    /// <param name="fraction">
    /// Estimated fraction of the target's rows the lookup matches, or
    /// <see langword="null"/> when it cannot be estimated (the point access is
    /// kept in that case).
    /// </param>
    public static bool PrefersSeek(double? fraction) =>
        fraction is not { } f || f <= MaxSeekFraction;
}
