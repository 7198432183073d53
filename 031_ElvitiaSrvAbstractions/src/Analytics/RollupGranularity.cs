namespace Elvitia.Srv.Abstractions.Analytics;

/// <summary>The bucket widths the materializer produces — minute, hour, day.</summary>
public enum RollupGranularity
{
    /// <summary>One-minute buckets.</summary>
    Minute,
    /// <summary>One-hour buckets.</summary>
    Hour,
    /// <summary>One-day buckets.</summary>
    Day,
}
