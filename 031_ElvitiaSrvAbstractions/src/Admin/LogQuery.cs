namespace Elvitia.Srv.Abstractions.Admin;

/// <summary>
/// Filters for reading stored log entries.
/// </summary>
/// <param name="SiteId">Scope to one site; null reads all.</param>
/// <param name="NodeId">Scope to one node; null reads all.</param>
/// <param name="MinLevel">Inclusive minimum level.</param>
/// <param name="Kind">Filter by source; null for all.</param>
/// <param name="SinceUtc">Lower end of the time range.</param>
/// <param name="UntilUtc">Upper end of the time range.</param>
/// <param name="Contains">Substring match on the message.</param>
/// <param name="Limit">Entries to return.</param>
public sealed record LogQuery
{
    /// <summary>
    /// Null leaves the query unscoped by site.
    /// </summary>
    public string? SiteId { get; init; }
    public string? NodeId { get; init; }
    /// <summary>
    /// Trace is the lowest level, so the default lets every entry through.
    /// </summary>
    public LogLevel MinLevel { get; init; } = LogLevel.Trace;
    public LogKind? Kind { get; init; }
    public DateTimeOffset? SinceUtc { get; init; }
    public DateTimeOffset? UntilUtc { get; init; }
    public string? Contains { get; init; }
    /// <summary>
    /// Callers that omit a limit get at most 200 entries.
    /// </summary>
    public int Limit { get; init; } = 200;
}
