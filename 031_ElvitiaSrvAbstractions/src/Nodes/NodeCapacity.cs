namespace Elvitia.Srv.Abstractions.Nodes;

/// <summary>
/// A node's <b>capacity</b> — its intrinsic size (processor count, total memory, configured <c>MaxConcurrency</c>, <c>ManagedAppSlots</c>),
/// as opposed to how busy it is right now — see <see cref="NodeLoad"/> for that.
/// </summary>
public sealed record NodeCapacity
{
    /// <summary>
    /// Unknown puts 1 here rather than 0, while its memory, concurrency and slot values all stay 0.
    /// </summary>
    public required int ProcessorCount { get; init; }

    /// <summary>
    /// Unlike the optional int members below, this must be set at construction.
    /// </summary>
    public required long TotalMemoryBytes { get; init; }

    /// <summary>
    /// The concurrency cap for work dispatched to this node.
    /// </summary>
    public int MaxConcurrency { get; init; }

    /// <summary>
    /// How many managed app slots this node may carry — a separate axis from <see cref="MaxConcurrency"/>.
    /// </summary>
    public int ManagedAppSlots { get; init; }

    /// <summary>
    /// The "we know nothing yet" capacity, used before a node has reported its real size.
    /// </summary>
    public static NodeCapacity Unknown { get; } = new() { ProcessorCount = 1, TotalMemoryBytes = 0 };
}
