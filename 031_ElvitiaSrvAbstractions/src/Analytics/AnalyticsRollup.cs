namespace Elvitia.Srv.Abstractions.Analytics;

/// <summary>Request totals for one site over one bucket (or a whole queried window).</summary>
public sealed record AnalyticsRollup
{
    public string SiteId { get; init; } = string.Empty;
    public DateTimeOffset BucketStartUtc { get; init; }
    public RollupGranularity Granularity { get; init; }
    public long Requests { get; init; }
    public long ClientErrors { get; init; }
    public long ServerErrors { get; init; }
    public long RequestBytes { get; init; }
    public long ResponseBytes { get; init; }
    public long P50Micros { get; init; }
    public long P95Micros { get; init; }
    public long P99Micros { get; init; }
    public long MaxMicros { get; init; }
    public long UniqueClients { get; init; }
    public long DroppedEvents { get; init; }
}

/// <summary>Which rollups to read: one site (or all when null), a half-open time range and a granularity.</summary>
public sealed record AnalyticsQuery
{
    public string? SiteId { get; init; }
    public DateTimeOffset FromUtc { get; init; }
    public DateTimeOffset ToUtc { get; init; }
    public RollupGranularity Granularity { get; init; } = RollupGranularity.Hour;
}

/// <summary>Live statistics payload. The JSON context lists it; no caller reads a member yet.</summary>
public sealed record LiveStats;
