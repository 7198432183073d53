namespace Elvitia.Srv.Abstractions.Control;

/// <summary>
/// Proof-of-delivery for a lead's <see cref="NodeInventoryReport"/>: what the control
/// plane received from it and when. <see cref="ReportedUtc"/> and the counters describe
/// the report it holds now, not a history.
/// </summary>
public sealed record NodeReportReceipt
{
    /// <summary>
    /// Required, so every receipt carries the time of the report it holds.
    /// </summary>
    public required DateTimeOffset ReportedUtc { get; init; }
    public int Count { get; init; }
    /// <summary>
    /// Defaults to an empty list when not set.
    /// </summary>
    public IReadOnlyList<string> Names { get; init; } = [];
}
