namespace Elvitia.Srv.Abstractions.Nodes;

/// <summary>
/// A node's <b>load</b> — how busy it is right now, never conflated with <see cref="NodeCapacity"/>'s intrinsic size.
/// </summary>
public sealed record NodeLoad
{
    /// <summary>
    /// No member is required, so any field left out of a report reads as zero, matching Idle.
    /// </summary>
    public int InFlight { get; init; }

    /// <summary>
    /// EWMA of end-to-end work-response latency, in microseconds.
    /// </summary>
    public long EwmaLatencyMicros { get; init; }

    public double CpuPercent { get; init; }

    /// <summary>
    /// Current free memory; the node's total is NodeCapacity.TotalMemoryBytes.
    /// </summary>
    public long AvailableMemoryBytes { get; init; }

    public int ManagedAppSlotsUsed { get; init; }

    /// <summary>
    /// Cumulative count of analytics events dropped on this node.
    /// </summary>
    public long AnalyticsDropped { get; init; }

    /// <summary>
    /// The starting <see cref="NodeLoad"/> for a node that has not reported yet: every counter zero.
    /// </summary>
    public static NodeLoad Idle { get; } = new();
}
