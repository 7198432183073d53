using Elvitia.Srv.Abstractions.Analytics;
using Elvitia.Srv.Abstractions.Control;

namespace Elvitia.Srv.Data;

/// <summary>
/// Durable per-minute analytics rollups. Nodes POST deltas; queries read them back for the
/// statistics dashboard.
/// </summary>
public interface IAnalyticsStore
{
    /// <summary>Merges a batch of per-minute deltas into the rollup table. Additive per key.</summary>
    Task<bool> IngestAsync(AnalyticsBatch batch, CancellationToken cancellationToken = default);

    /// <summary>Returns rollups matching the query window/filters (newest first).</summary>
    Task<IReadOnlyList<AnalyticsRollup>> QueryAsync(AnalyticsQuery query, CancellationToken cancellationToken = default);

    /// <summary>Aggregates the query window into a single summary (all dimensions null).</summary>
    Task<AnalyticsRollup> SummarizeAsync(AnalyticsQuery query, CancellationToken cancellationToken = default);

    /// <summary>Top sites by request count over a window.</summary>
    Task<IReadOnlyList<AnalyticsRollup>> TopSitesAsync(DateTimeOffset fromUtc, DateTimeOffset toUtc, int limit, CancellationToken cancellationToken = default);

    /// <summary>Deletes per-minute buckets older than the cutoff; returns rows removed.</summary>
    Task<int> PruneAsync(DateTimeOffset minuteCutoffUtc, CancellationToken cancellationToken = default);
}
