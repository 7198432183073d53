using System.Globalization;

using AlnoVio.Execution;
using AlnoVio.Transactions;
using AlnoVio.Values;
using Elvitia.Srv.Abstractions.Analytics;
using Elvitia.Srv.Abstractions.Control;
using Elvitia.Srv.Core.Analytics;
using Elvitia.Srv.Data.Sqlite;
using static Elvitia.Srv.Data.Sqlite.SqliteAnalyticsStore;

namespace Elvitia.Srv.Data.AlnoVio;

/// <summary>
/// <c>IAnalyticsStore</c> on AlnoVio — the deduplicated segment protocol over
/// <c>analytics_segments</c>, pre-aggregated <c>analytics_buckets</c> (counters + merged
/// histogram) and <c>analytics_clients</c> (distinct client hashes for hour and day buckets).
/// The SQLite counterpart is <c>SqliteAnalyticsStore</c>.
/// </summary>
internal sealed class AlnoVioAnalyticsStore : IAnalyticsStore
{
    private readonly AlnoVioSrvStore _store;

    public AlnoVioAnalyticsStore(AlnoVioSrvStore store) => _store = store;

    /// <inheritdoc />
    public Task<bool> IngestAsync(AnalyticsBatch batch, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(batch);
        var db = _store.Db;

        // The ledger row and every bucket merge share one transaction, so a failure before commit
        // leaves the segment free to be ingested again.
        using var tx = db.BeginTransaction();
        var seen = db.Engine.Execute("SELECT segment_id FROM analytics_segments WHERE segment_id = @segment", tx,
            AlnoVioSql.P(("@segment", AlnoVioSql.Str(batch.SegmentId))));
        if (seen.Rows.Count > 0)
        {
            // Replaying a segment writes nothing; no double counting.
            return Task.FromResult(false);
        }

        db.Engine.Execute("INSERT INTO analytics_segments (segment_id, node_id, ingested_utc) VALUES (@segment, @node, @at)", tx,
            AlnoVioSql.P(
                ("@segment", AlnoVioSql.Str(batch.SegmentId)),
                ("@node", AlnoVioSql.Str(batch.NodeId)),
                ("@at", AlnoVioSql.Str(_store.Clock.GetUtcNow().ToString("O", CultureInfo.InvariantCulture)))));

        foreach (var (key, accumulator) in Aggregate(batch))
        {
            MergeBucket(db, tx, key, accumulator);
        }

        tx.Commit();
        return Task.FromResult(true);
    }

    private static void MergeBucket(ElvitiaDatabase db, ElvitiaTransaction tx, BucketKey key, Accumulator accumulator)
    {
        var bucketStart = key.BucketStart.ToUnixTimeSeconds();
        var keyParameters = AlnoVioSql.P(
            ("@site", AlnoVioSql.Int(key.SiteRuntimeId)),
            ("@granularity", AlnoVioSql.Int((int)key.Granularity)),
            ("@bucket", AlnoVioSql.Int(bucketStart)));

        // Merge with any existing bucket (cross-segment accumulation); the write carries totals.
        var histogram = accumulator.Histogram;
        var existing = db.Engine.Execute(
            "SELECT requests, client_errors, server_errors, request_bytes, response_bytes, histogram, dropped\n" +
            "FROM analytics_buckets\n" +
            "WHERE site_runtime_id = @site AND granularity = @granularity AND bucket_start = @bucket", tx, keyParameters);
        var found = existing.Rows.Count > 0;
        if (found)
        {
            var row = existing.Rows[0];
            accumulator.Requests += AlnoVioSql.Int64(row[0]);
            accumulator.ClientErrors += AlnoVioSql.Int64(row[1]);
            accumulator.ServerErrors += AlnoVioSql.Int64(row[2]);
            accumulator.RequestBytes += AlnoVioSql.Int64(row[3]);
            accumulator.ResponseBytes += AlnoVioSql.Int64(row[4]);
            var stored = LatencyHistogram.FromBytes(Blob(row[5]));
            stored.Merge(histogram);
            histogram = stored;
            accumulator.Dropped += AlnoVioSql.Int64(row[6]);
        }

        var values = AlnoVioSql.P(
            ("@site", AlnoVioSql.Int(key.SiteRuntimeId)),
            ("@granularity", AlnoVioSql.Int((int)key.Granularity)),
            ("@bucket", AlnoVioSql.Int(bucketStart)),
            ("@requests", AlnoVioSql.Int(accumulator.Requests)),
            ("@clientErrors", AlnoVioSql.Int(accumulator.ClientErrors)),
            ("@serverErrors", AlnoVioSql.Int(accumulator.ServerErrors)),
            ("@requestBytes", AlnoVioSql.Int(accumulator.RequestBytes)),
            ("@responseBytes", AlnoVioSql.Int(accumulator.ResponseBytes)),
            ("@dropped", AlnoVioSql.Int(accumulator.Dropped)),
            ("@histogram", AlnoVioSql.Blob(histogram.ToBytes())));
        db.Engine.Execute(found
            ? "UPDATE analytics_buckets SET requests = @requests, client_errors = @clientErrors, server_errors = @serverErrors,\n" +
              "    request_bytes = @requestBytes, response_bytes = @responseBytes, dropped = @dropped, histogram = @histogram\n" +
              "WHERE site_runtime_id = @site AND granularity = @granularity AND bucket_start = @bucket"
            : "INSERT INTO analytics_buckets (site_runtime_id, granularity, bucket_start, requests, client_errors, server_errors,\n" +
              "    request_bytes, response_bytes, dropped, histogram)\n" +
              "VALUES (@site, @granularity, @bucket, @requests, @clientErrors, @serverErrors, @requestBytes, @responseBytes, @dropped, @histogram)",
            tx, values);

        // Distinct client hashes per bucket; a hash already recorded is not added again.
        foreach (var clientHash in accumulator.Clients)
        {
            var clientKey = string.Create(CultureInfo.InvariantCulture,
                $"{key.SiteRuntimeId}:{(int)key.Granularity}:{bucketStart}:{clientHash}");
            var known = db.Engine.Execute("SELECT client_key FROM analytics_clients WHERE client_key = @key", tx,
                AlnoVioSql.P(("@key", AlnoVioSql.Str(clientKey))));
            if (known.Rows.Count > 0)
            {
                continue;
            }

            db.Engine.Execute(
                "INSERT INTO analytics_clients (client_key, site_runtime_id, granularity, bucket_start, client_hash)\n" +
                "VALUES (@key, @site, @granularity, @bucket, @hash)", tx,
                AlnoVioSql.P(
                    ("@key", AlnoVioSql.Str(clientKey)),
                    ("@site", AlnoVioSql.Int(key.SiteRuntimeId)),
                    ("@granularity", AlnoVioSql.Int((int)key.Granularity)),
                    ("@bucket", AlnoVioSql.Int(bucketStart)),
                    ("@hash", AlnoVioSql.Int(clientHash))));
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<AnalyticsRollup>> QueryAsync(AnalyticsQuery query, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        return await QueryAsync(query, await ResolveSiteAsync(query.SiteId, cancellationToken).ConfigureAwait(false), cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task<IReadOnlyList<AnalyticsRollup>> QueryAsync(AnalyticsQuery query, int? siteRuntimeId, CancellationToken cancellationToken)
    {
        // An unknown site yields nothing rather than every site's rows.
        if (query.SiteId is not null && siteRuntimeId is null)
        {
            return [];
        }

        var result = AlnoVioSql.Query(_store.Db,
            "SELECT site_runtime_id, bucket_start, requests, client_errors, server_errors,\n" +
            "       request_bytes, response_bytes, histogram, dropped\n" +
            "FROM analytics_buckets\n" +
            "WHERE granularity = @granularity AND bucket_start >= @from AND bucket_start < @to" +
            (siteRuntimeId is null ? string.Empty : " AND site_runtime_id = @site") + "\n" +
            "ORDER BY bucket_start",
            RangeParameters(query, siteRuntimeId));

        var idToSite = await _store.Sites.ResolveRuntimeIdsAsync(cancellationToken).ConfigureAwait(false);
        var results = new List<AnalyticsRollup>(result.Rows.Count);
        foreach (var row in result.Rows)
        {
            var runtime = (int)AlnoVioSql.Int64(row[0]);
            var bucket = AlnoVioSql.Int64(row[1]);
            var histogram = LatencyHistogram.FromBytes(Blob(row[7]));
            results.Add(new AnalyticsRollup
            {
                SiteId = idToSite.GetValueOrDefault(runtime, $"deleted-site-{runtime}"),
                Granularity = query.Granularity,
                BucketStartUtc = DateTimeOffset.FromUnixTimeSeconds(bucket),
                Requests = AlnoVioSql.Int64(row[2]),
                ClientErrors = AlnoVioSql.Int64(row[3]),
                ServerErrors = AlnoVioSql.Int64(row[4]),
                RequestBytes = AlnoVioSql.Int64(row[5]),
                ResponseBytes = AlnoVioSql.Int64(row[6]),
                DroppedEvents = AlnoVioSql.Int64(row[8]),
                P50Micros = histogram.Quantile(0.50),
                P95Micros = histogram.Quantile(0.95),
                P99Micros = histogram.Quantile(0.99),
                MaxMicros = histogram.Max,
                UniqueClients = ClientHashes(query.Granularity, bucket, bucket + 1, runtime).Count,
            });
        }

        return results;
    }

    /// <inheritdoc />
    public async Task<AnalyticsRollup?> SummarizeAsync(AnalyticsQuery query, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        var siteRuntimeId = await ResolveSiteAsync(query.SiteId, cancellationToken).ConfigureAwait(false);
        var buckets = await QueryAsync(query, siteRuntimeId, cancellationToken).ConfigureAwait(false);
        // No bucket in range (or an unknown site) gives null.
        if (buckets.Count == 0)
        {
            return null;
        }

        // Quantiles are not additive: merge the underlying histograms.
        var merged = new LatencyHistogram();
        foreach (var row in AlnoVioSql.Query(_store.Db,
                     "SELECT histogram FROM analytics_buckets\n" +
                     "WHERE granularity = @granularity AND bucket_start >= @from AND bucket_start < @to" +
                     (siteRuntimeId is null ? string.Empty : " AND site_runtime_id = @site"),
                     RangeParameters(query, siteRuntimeId)).Rows)
        {
            merged.Merge(LatencyHistogram.FromBytes(Blob(row[0])));
        }

        return new AnalyticsRollup
        {
            SiteId = query.SiteId ?? "*",
            Granularity = query.Granularity,
            BucketStartUtc = query.FromUtc,
            Requests = buckets.Sum(b => b.Requests),
            ClientErrors = buckets.Sum(b => b.ClientErrors),
            ServerErrors = buckets.Sum(b => b.ServerErrors),
            RequestBytes = buckets.Sum(b => b.RequestBytes),
            ResponseBytes = buckets.Sum(b => b.ResponseBytes),
            DroppedEvents = buckets.Sum(b => b.DroppedEvents),
            P50Micros = merged.Quantile(0.50),
            P95Micros = merged.Quantile(0.95),
            P99Micros = merged.Quantile(0.99),
            MaxMicros = merged.Max,
            // Distinct clients over the whole range, not the sum of per-bucket counts.
            UniqueClients = ClientHashes(query.Granularity, query.FromUtc.ToUnixTimeSeconds(), query.ToUtc.ToUnixTimeSeconds(), siteRuntimeId).Count,
        };
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<AnalyticsRollup>> TopSitesAsync(
        DateTimeOffset fromUtc, DateTimeOffset toUtc, int limit, CancellationToken cancellationToken = default)
    {
        // Ranking reads hourly buckets, which pruning leaves in place.
        var result = AlnoVioSql.Query(_store.Db,
            "SELECT site_runtime_id, requests, client_errors, server_errors, request_bytes, response_bytes, dropped\n" +
            "FROM analytics_buckets\n" +
            "WHERE granularity = @granularity AND bucket_start >= @from AND bucket_start < @to",
            AlnoVioSql.P(
                ("@granularity", AlnoVioSql.Int((int)RollupGranularity.Hour)),
                ("@from", AlnoVioSql.Int(fromUtc.ToUnixTimeSeconds())),
                ("@to", AlnoVioSql.Int(toUtc.ToUnixTimeSeconds()))));

        var totals = new Dictionary<int, long[]>();
        foreach (var row in result.Rows)
        {
            var runtime = (int)AlnoVioSql.Int64(row[0]);
            if (!totals.TryGetValue(runtime, out var sums))
            {
                sums = new long[6];
                totals[runtime] = sums;
            }

            for (var i = 0; i < sums.Length; i++)
            {
                sums[i] += AlnoVioSql.Int64(row[i + 1]);
            }
        }

        var idToSite = await _store.Sites.ResolveRuntimeIdsAsync(cancellationToken).ConfigureAwait(false);
        return totals
            .OrderByDescending(t => t.Value[0])
            .Take(limit)
            .Select(t => new AnalyticsRollup
            {
                SiteId = idToSite.GetValueOrDefault(t.Key, $"deleted-site-{t.Key}"),
                Granularity = RollupGranularity.Hour,
                BucketStartUtc = fromUtc,
                Requests = t.Value[0],
                ClientErrors = t.Value[1],
                ServerErrors = t.Value[2],
                RequestBytes = t.Value[3],
                ResponseBytes = t.Value[4],
                DroppedEvents = t.Value[5],
            })
            .ToList();
    }

    /// <inheritdoc />
    public Task<int> PruneAsync(DateTimeOffset minuteCutoffUtc, CancellationToken cancellationToken = default)
    {
        var cutoff = minuteCutoffUtc.ToUnixTimeSeconds();
        var removed = AlnoVioSql.Exec(_store.Db,
            "DELETE FROM analytics_buckets WHERE granularity = @granularity AND bucket_start < @cutoff",
            AlnoVioSql.P(("@granularity", AlnoVioSql.Int((int)RollupGranularity.Minute)), ("@cutoff", AlnoVioSql.Int(cutoff))));

        // Hour-level client sets older than the cutoff go too; day-level sets and hour/day buckets stay.
        AlnoVioSql.Exec(_store.Db,
            "DELETE FROM analytics_clients WHERE granularity = @granularity AND bucket_start < @cutoff",
            AlnoVioSql.P(("@granularity", AlnoVioSql.Int((int)RollupGranularity.Hour)), ("@cutoff", AlnoVioSql.Int(cutoff))));

        // The count covers only the minute buckets removed.
        return Task.FromResult((int)removed.RowsAffected);
    }

    /// <summary>Distinct client hashes in [from, to) at a granularity; minute buckets hold none.</summary>
    private HashSet<long> ClientHashes(RollupGranularity granularity, long from, long to, int? siteRuntimeId)
    {
        var hashes = new HashSet<long>();
        if (Array.IndexOf(UniqueTracking, granularity) < 0)
        {
            return hashes;
        }

        foreach (var row in AlnoVioSql.Query(_store.Db,
                     "SELECT client_hash FROM analytics_clients\n" +
                     "WHERE granularity = @granularity AND bucket_start >= @from AND bucket_start < @to" +
                     (siteRuntimeId is null ? string.Empty : " AND site_runtime_id = @site"),
                     RangeParameters(granularity, from, to, siteRuntimeId)).Rows)
        {
            hashes.Add(AlnoVioSql.Int64(row[0]));
        }

        return hashes;
    }

    private static Dictionary<string, ElvitiaValue> RangeParameters(AnalyticsQuery query, int? siteRuntimeId) =>
        RangeParameters(query.Granularity, query.FromUtc.ToUnixTimeSeconds(), query.ToUtc.ToUnixTimeSeconds(), siteRuntimeId);

    private static Dictionary<string, ElvitiaValue> RangeParameters(RollupGranularity granularity, long from, long to, int? siteRuntimeId)
    {
        var parameters = AlnoVioSql.P(
            ("@granularity", AlnoVioSql.Int((int)granularity)),
            ("@from", AlnoVioSql.Int(from)),
            ("@to", AlnoVioSql.Int(to)));
        if (siteRuntimeId is not null)
        {
            parameters["@site"] = AlnoVioSql.Int(siteRuntimeId.Value);
        }

        return parameters;
    }

    /// <summary>A null or empty histogram cell reads as an empty histogram.</summary>
    private static ReadOnlySpan<byte> Blob(ElvitiaValue cell)
        => cell.TypeCode == ElvitiaTypeCode.Binary ? cell.AsBinary : ReadOnlySpan<byte>.Empty;

    /// <summary>Both a null id and an unknown id return null.</summary>
    private async Task<int?> ResolveSiteAsync(string? siteId, CancellationToken cancellationToken)
    {
        if (siteId is null)
        {
            return null;
        }

        var site = await _store.Sites.GetAsync(siteId, cancellationToken).ConfigureAwait(false);
        return site?.RuntimeId;
    }

}
