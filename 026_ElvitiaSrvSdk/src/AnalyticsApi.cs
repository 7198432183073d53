/*
 * Builds the analytics query from an optional site, a granularity and an optional time range. It
 * issues one GET through the shared client and returns the response after
 * ControlDefaults.WithDefaults has been applied to it.
 */
using Elvitia.Srv.Abstractions.Analytics;
using Elvitia.Srv.Abstractions.Api;
using Elvitia.Srv.Abstractions.Json;

namespace Elvitia.Srv.Sdk;

/// <summary>Monitoring reads — gateway analytics rollups.</summary>
public readonly struct AnalyticsApi
{
    private readonly SrvClient _client;
    public AnalyticsApi(SrvClient client) => _client = client;

    /// <summary>
    /// Rolled-up analytics buckets, optionally for one site and a time range.
    /// </summary>
    public async Task<AnalyticsResponse> QueryAsync(
        string? siteId = null,
        RollupGranularity granularity = RollupGranularity.Hour,
        DateTimeOffset? from = null,
        DateTimeOffset? to = null,
        CancellationToken cancellationToken = default)
    {
        // The query text is appended straight after the path, so any separator it needs comes from
        // SrvClient.Query. Granularity always has a value, and the default yields "Hour".
        var query = SrvClient.Query(
            ("siteId", siteId),
            ("granularity", granularity.ToString()),
            ("from", SrvClient.Stamp(from)),
            ("to", SrvClient.Stamp(to)));
        return Elvitia.Srv.Abstractions.Control.ControlDefaults.WithDefaults(await _client
            .GetAsync($"api/v1/analytics{query}", SrvJsonContext.Default.AnalyticsResponse, cancellationToken)
            .ConfigureAwait(false));
    }
}
