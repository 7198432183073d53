namespace Elvitia.Srv.Abstractions.Admin;

/// <summary>
/// One captured log line from a node (or from the orchestrator itself, when proxying) for a
/// specific site. Used for live `tail` and bounded backfill queries in the admin UI.
/// </summary>
public sealed record LogEntry
{
    /// <summary>Wall-clock time the line was captured, in UTC.</summary>
    public required DateTimeOffset TimestampUtc { get; init; }

    /// <summary>Parsed log level (info, warning, error, etc.).</summary>
    public required LogLevel Level { get; init; }

    /// <summary>System (node lifecycle) or site (customer workload). System lines carry empty SiteId.</summary>
    public LogKind Kind { get; init; }

    /// <summary>Site this line is about; empty for system-kind lines.</summary>
    public string? SiteId { get; init; }

    /// <summary>Node that produced the line.</summary>
    public string? NodeId { get; init; }

    /// <summary>Free-form source label (process name, container id, etc.).</summary>
    public string? Source { get; init; }

    /// <summary>Raw log text.</summary>
    public required string Message { get; init; }

    /// <summary>Stable id assigned by the orchestrator at ingest.</summary>
    public string? Id { get; init; }
}
