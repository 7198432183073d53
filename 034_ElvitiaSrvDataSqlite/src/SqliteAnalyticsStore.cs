/*
 * Records request analytics in SQLite and answers aggregate queries over them. IngestAsync claims
 * a segment id in a ledger table, and a replayed id stops there. Otherwise the batch's events are
 * folded in memory into per-site minute, hour and day buckets. Each bucket is then
 * read-modify-written into the rollup table, with its distinct client hashes, all inside the one
 * transaction. QueryAsync, SummarizeAsync and TopSitesAsync read those rollups over a half-open
 * time range. They derive latency quantiles from the stored histograms and unique-client counts
 * from the client table. PruneAsync deletes aged minute rollups.
 */
using System.Globalization;

using Elvitia.Srv.Abstractions.Analytics;
using Elvitia.Srv.Abstractions.Control;
using Elvitia.Srv.Core.Analytics;

using Microsoft.Data.Sqlite;

namespace Elvitia.Srv.Data.Sqlite;

/// <summary>
/// The SQLite analytics store — deduplicated segment protocol,
/// pre-aggregated rollups, and wire histograms.
///
/// Tables:
/// <code>
/// analytics_segments — ledger of ingested segment ids (dedupe)
/// analytics_rollups  — (site_runtime_id, granularity, bucket_start) →
///                      counters + merged histogram BLOB + dropped total
/// analytics_clients  — per-bucket client set for unique counts (hashes only)
/// </code>
/// </summary>
internal sealed class SqliteAnalyticsStore : IAnalyticsStore
{
    private readonly SqliteSrvStore _store;

    /// <summary>
    /// The store supplies connections, the clock and the site lookups used to map site ids to
    /// runtime ids and back.
    /// </summary>
    public SqliteAnalyticsStore(SqliteSrvStore store) => _store = store;

    /// <inheritdoc />
    public async Task<bool> IngestAsync(AnalyticsBatch batch, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(batch);

        // The ledger insert and every rollup merge share one transaction. If anything throws
        // before the commit, the transaction is disposed uncommitted and rolls back, ledger row
        // included, so the same segment can be ingested again later.
        await using var connection = await _store.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken)
            .ConfigureAwait(false);

        bool ingested;
        await using (var ledger = SqliteHelpers.Command(connection,
            "INSERT OR IGNORE INTO analytics_segments (segment_id, node_id, ingested_utc)\n" +
            "VALUES (@segment, @node, @at);"))
        {
            // Microsoft.Data.Sqlite requires each command run while a transaction is open to have
            // that transaction assigned to it.
            ledger.Transaction = (SqliteTransaction)transaction;
            SqliteHelpers.With(SqliteHelpers.With(SqliteHelpers.With(ledger,
                "@segment", batch.SegmentId),
                    "@node", batch.NodeId),
                "@at", _store.Clock.GetUtcNow());

            // Replaying a segment inserts zero rows; no double counting.
            ingested = await ledger.ExecuteNonQueryAsync(cancellationToken)
                .ConfigureAwait(false) > 0;
        }

        if (!ingested)
        {
            // Returning here disposes the transaction without committing, leaving rollups
            // untouched for a segment already counted.
            return false;
        }

        // Aggregate client-side, using rollup rows only for existing buckets.
        var buckets = Aggregate(batch);
        // Buckets are merged one after another on the same connection and transaction, each
        // reading the row state left by the previous writes.
        foreach (var (key, accumulator) in buckets)
        {
            await MergeBucketAsync(connection, (SqliteTransaction)transaction,
                key, accumulator, cancellationToken).ConfigureAwait(false);
        }

        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Only hour and day buckets collect client hashes. Minute buckets keep none, and unique-count
    /// queries at minute granularity return 0.
    /// </summary>
    internal static readonly RollupGranularity[] UniqueTracking =
        [RollupGranularity.Hour, RollupGranularity.Day];

    private static readonly RollupGranularity[] AllGranularities =
        [RollupGranularity.Minute, RollupGranularity.Hour, RollupGranularity.Day];

    /// <summary>Events bucketed by site + granularity + truncated time.</summary>
    internal static Dictionary<BucketKey, Accumulator> Aggregate(AnalyticsBatch batch)
    {
        var buckets = new Dictionary<BucketKey, Accumulator>();
        foreach (var e in batch.Events)
        {
            // Microseconds times 10 gives 100-nanosecond ticks. For example, 1,500,000 µs becomes
            // 15,000,000 ticks, which is 1.5 seconds after the Unix epoch.
            var time = DateTimeOffset.UnixEpoch.AddTicks(e.TimestampUnixMicros * 10L);
            foreach (var granularity in AllGranularities)
            {
                // Each event lands in three buckets, one per granularity. So any non-empty batch
                // yields at least one bucket of every granularity.
                var key = new BucketKey(e.SiteRuntimeId, granularity, Truncate(time, granularity));
                if (!buckets.TryGetValue(key, out var accumulator))
                {
                    accumulator = new Accumulator();
                    buckets[key] = accumulator;
                }

                // Every event feeds the counters and histogram of all three buckets. The
                // client-set flag is true only for the hour and day buckets.
                accumulator.Add(e, trackClients: Array.IndexOf(UniqueTracking, granularity) >= 0);
            }
        }

        // Host-tracked drops accompany the segment rather than any events.
        if (batch.DroppedEvents > 0 && buckets.Count > 0)
        {
            // Drops are split evenly across the buckets of each granularity separately, so minute,
            // hour and day totals each carry the full drop count. The remainder goes to whichever
            // bucket of that granularity the dictionary enumerates first. Example: 10 drops over 3
            // buckets gives 3 each, with 4 on the first. The Count > 0 guard avoids dividing by
            // zero, so a segment with drops but no events records none of them.
            foreach (var granularity in AllGranularities)
            {
                // Because every event populates all three granularities, this list is non-empty
                // whenever buckets.Count > 0, so the divisions below cannot hit zero.
                var perGranularity = buckets.Where(b => b.Key.Granularity == granularity)
                    .Select(b => b.Value).ToList();
                var share = batch.DroppedEvents / perGranularity.Count;
                var remainder = batch.DroppedEvents % perGranularity.Count;
                foreach (var accumulator in perGranularity)
                {
                    accumulator.Dropped += share;
                }

                perGranularity[0].Dropped += remainder;
            }
        }

        return buckets;
    }

    private static async Task MergeBucketAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        BucketKey key,
        Accumulator accumulator,
        CancellationToken cancellationToken)
    {
        // Bucket starts are stored as whole Unix seconds, and every lookup and range filter in
        // this class compares in those units.
        var bucketStart = key.BucketStart.ToUnixTimeSeconds();

        // Merge with any existing rollup (cross-segment accumulation).
        var histogram = accumulator.Histogram;
        await using (var read = SqliteHelpers.Command(connection,
            "SELECT requests, client_errors, server_errors, request_bytes, response_bytes, histogram, dropped\n" +
            "FROM analytics_rollups\n" +
            "WHERE site_runtime_id = @site AND granularity = @granularity AND bucket_start = @bucket;"))
        {
            read.Transaction = transaction;
            SqliteHelpers.With(SqliteHelpers.With(SqliteHelpers.With(read,
                    "@site", key.SiteRuntimeId),
                    "@granularity", (int)key.Granularity),
                "@bucket", bucketStart);

            // The reader lives in the inner using block, so it is disposed before the upsert runs
            // on the same connection.
            await using var reader = await read.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // The stored totals are added into the in-memory accumulator. The upsert below
                // then writes these sums as the row's new absolute values.
                accumulator.Requests += reader.GetInt64(0);
                accumulator.ClientErrors += reader.GetInt64(1);
                accumulator.ServerErrors += reader.GetInt64(2);
                accumulator.RequestBytes += reader.GetInt64(3);
                accumulator.ResponseBytes += reader.GetInt64(4);
                // The stored histogram absorbs the batch's histogram, and the combined result
                // replaces the local variable. The accumulator's own Histogram is left as it was.
                var count = LatencyHistogram.FromBytes(SqliteHelpers.Blob(reader, 5));
                count.Merge(histogram);
                histogram = count;
                // Previously stored drops join this segment's drop share, so the column stays a
                // running total across segments.
                accumulator.Dropped += reader.GetInt64(6);
            }
        }

        // On conflict the row's values are replaced, not incremented. This works because the
        // values already include the stored totals read above, within the same transaction.
        await using (var upsert = SqliteHelpers.Command(connection,
            "INSERT INTO analytics_rollups\n" +
            "    (site_runtime_id, granularity, bucket_start, requests, client_errors, server_errors,\n" +
            "     request_bytes, response_bytes, histogram, dropped)\n" +
            "VALUES (@site, @granularity, @bucket, @requests, @clientErrors, @serverErrors,\n" +
            "        @requestBytes, @responseBytes, @histogram, @dropped)\n" +
            "ON CONFLICT (site_runtime_id, granularity, bucket_start) DO UPDATE SET\n" +
            "    requests = excluded.requests,\n" +
            "    client_errors = excluded.client_errors,\n" +
            "    server_errors = excluded.server_errors,\n" +
            "    request_bytes = excluded.request_bytes,\n" +
            "    response_bytes = excluded.response_bytes,\n" +
            "    histogram = excluded.histogram,\n" +
            "    dropped = excluded.dropped;"))
        {
                upsert.Transaction = transaction;
                SqliteHelpers.With(SqliteHelpers.With(SqliteHelpers.With(SqliteHelpers.With(SqliteHelpers.With(SqliteHelpers.With(
                            SqliteHelpers.With(SqliteHelpers.With(SqliteHelpers.With(SqliteHelpers.With(upsert,
                                        "@site", key.SiteRuntimeId),
                                        "@granularity", (int)key.Granularity),
                                    "@bucket", bucketStart),
                                "@requests", accumulator.Requests),
                            "@clientErrors", accumulator.ClientErrors),
                        "@serverErrors", accumulator.ServerErrors),
                    "@requestBytes", accumulator.RequestBytes),
                "@responseBytes", accumulator.ResponseBytes),
                "@histogram", histogram.ToBytes()),
            "@dropped", accumulator.Dropped);
                await upsert.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // Privacy tracking: record the distinct client hashes seen in this bucket.
        foreach (var clientHash in accumulator.Clients)
        {
            // INSERT OR IGNORE keeps one row per client hash per bucket, so a client seen again in
            // another segment is not counted twice. Minute buckets have an empty Clients set and
            // write nothing here.
            await using var track = SqliteHelpers.Command(connection,
                "INSERT OR IGNORE INTO analytics_clients\n" +
                "    (site_runtime_id, granularity, bucket_start, client_hash)\n" +
                "VALUES (@site, @granularity, @bucket, @hash);");
            track.Transaction = transaction;
            SqliteHelpers.With(SqliteHelpers.With(SqliteHelpers.With(SqliteHelpers.With(track,
                        "@site", key.SiteRuntimeId),
                        "@granularity", (int)key.Granularity),
                    "@bucket", bucketStart),
                "@hash", (long)clientHash);
            await track.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<AnalyticsRollup>> QueryAsync(
        AnalyticsQuery query, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);

        // A null SiteId means all sites. A non-null id that names no known site resolves to null
        // as well, which the next check tells apart.
        var siteRuntimeId = await ResolveSiteAsync(query.SiteId, cancellationToken).ConfigureAwait(false);
        if (query.SiteId is not null && siteRuntimeId is null)
        {
            // An unknown site yields an empty list rather than falling through to an unfiltered
            // all-sites query.
            return [];
        }

        await using var connection = await _store.OpenAsync(cancellationToken).ConfigureAwait(false);
        // The range is half-open, from inclusive and to exclusive. The site clause is spliced in
        // only when a runtime id was resolved, and its parameter is bound just below under the
        // same condition.
        await using var command = SqliteHelpers.Command(connection,
            "SELECT site_runtime_id, bucket_start, requests, client_errors, server_errors,\n" +
            "       request_bytes, response_bytes, histogram, dropped\n" +
            "FROM analytics_rollups\n" +
            "WHERE granularity = @granularity\n" +
            "  AND bucket_start >= @from AND bucket_start < @to\n" +
            "  " + (siteRuntimeId is null ? string.Empty : "AND site_runtime_id = @site") + "\n" +
            "ORDER BY bucket_start;");
        SqliteHelpers.With(SqliteHelpers.With(SqliteHelpers.With(command,
                "@granularity", (int)query.Granularity),
                "@from", query.FromUtc.ToUnixTimeSeconds()),
            "@to", query.ToUtc.ToUnixTimeSeconds());
        if (siteRuntimeId is not null)
        {
            SqliteHelpers.With(command, "@site", siteRuntimeId.Value);
        }

        // Rows whose runtime id is no longer in the site map get a synthesized "deleted-site-N" id
        // instead of being dropped.
        var idToSite = await _store.Sites.ResolveRuntimeIdsAsync(cancellationToken).ConfigureAwait(false);
        var results = new List<AnalyticsRollup>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var runtime = (int)reader.GetInt64(0);
            var bucket = DateTimeOffset.FromUnixTimeSeconds(reader.GetInt64(1));
            // Quantiles and max are computed from each row's own histogram. Quantiles from
            // separate buckets cannot be combined by averaging them.
            var histogram = LatencyHistogram.FromBytes(SqliteHelpers.Blob(reader, 7));

            results.Add(new AnalyticsRollup
            {
                SiteId = idToSite.GetValueOrDefault(runtime, $"deleted-site-{runtime}"),
                Granularity = query.Granularity,
                BucketStartUtc = bucket,
                Requests = reader.GetInt64(2),
                ClientErrors = reader.GetInt64(3),
                ServerErrors = reader.GetInt64(4),
                RequestBytes = reader.GetInt64(5),
                ResponseBytes = reader.GetInt64(6),
                P50Micros = histogram.Quantile(0.50),
                P95Micros = histogram.Quantile(0.95),
                P99Micros = histogram.Quantile(0.99),
                MaxMicros = histogram.Max,
                DroppedEvents = reader.GetInt64(8),
                UniqueClients = await CountUniqueAsync(runtime, query.Granularity,
                    bucket, cancellationToken).ConfigureAwait(false),
            });
        }

        return results;
    }

    /// <inheritdoc />
    public async Task<AnalyticsRollup?> SummarizeAsync(
        AnalyticsQuery query, CancellationToken cancellationToken = default)
    {
        var buckets = await QueryAsync(query, cancellationToken).ConfigureAwait(false);
        if (buckets.Count == 0)
        {
            // When QueryAsync finds no buckets, including for an unknown site, there is no summary
            // and the result is null.
            return null;
        }

        // Quantiles are not additive: merge the underlying histograms.
        var merged = await MergeHistogramsAsync(query, cancellationToken).ConfigureAwait(false);
        var total = new AnalyticsRollup
        {
            SiteId = query.SiteId ?? "*",
            Granularity = query.Granularity,
            BucketStartUtc = query.FromUtc,
            P50Micros = merged.Quantile(0.50),
            P95Micros = merged.Quantile(0.95),
            P99Micros = merged.Quantile(0.99),
            MaxMicros = merged.Max,
        };
        long requests = 0, clientErrors = 0, serverErrors = 0, requestBytes = 0, responseBytes = 0, dropped = 0;
        foreach (var bucket in buckets)
        {
            requests += bucket.Requests;
            clientErrors += bucket.ClientErrors;
            serverErrors += bucket.ServerErrors;
            requestBytes += bucket.RequestBytes;
            responseBytes += bucket.ResponseBytes;
            dropped += bucket.DroppedEvents;
        }

        // The record is copied with the summed counters, which were added from the per-bucket
        // results above.
        total = total with
        {
            Requests = requests,
            ClientErrors = clientErrors,
            ServerErrors = serverErrors,
            RequestBytes = requestBytes,
            ResponseBytes = responseBytes,
            DroppedEvents = dropped,
            // Approximate: distinct clients touching any of the buckets.
            UniqueClients = await CountDistinctAsync(query, cancellationToken).ConfigureAwait(false),
        };

        return total;
    }

    private async Task<long> CountDistinctAsync(AnalyticsQuery query, CancellationToken cancellationToken)
    {
        // Minute granularity has no client rows, so the answer is 0 without touching the database.
        if (Array.IndexOf(UniqueTracking, query.Granularity) < 0)
        {
            return 0;
        }

        var siteRuntimeId = await ResolveSiteAsync(query.SiteId, cancellationToken).ConfigureAwait(false);
        await using var connection = await _store.OpenAsync(cancellationToken).ConfigureAwait(false);
        // COUNT(DISTINCT) collapses a client appearing in several buckets of the range to one.
        var command = SqliteHelpers.Command(connection,
            "SELECT COUNT(DISTINCT client_hash) FROM analytics_clients\n" +
            "WHERE granularity = @granularity AND bucket_start >= @from AND bucket_start < @to\n" +
            "  " + (siteRuntimeId is null ? string.Empty : "AND site_runtime_id = @site") + ";");
        SqliteHelpers.With(SqliteHelpers.With(SqliteHelpers.With(SqliteHelpers.With(command,
                    "@granularity", (int)query.Granularity),
                "@from", query.FromUtc.ToUnixTimeSeconds()),
            "@to", query.ToUtc.ToUnixTimeSeconds()),
            "@site", siteRuntimeId);

        var value = await SqliteHelpers.ScalarAsync(command, cancellationToken).ConfigureAwait(false);
        // The scalar is converted with the invariant culture to a long.
        return Convert.ToInt64(value, CultureInfo.InvariantCulture);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<AnalyticsRollup>> TopSitesAsync(
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        int limit,
        CancellationToken cancellationToken = default)
    {
        await using var connection = await _store.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Sites are ranked by total requests in descending order, and at most @limit rows are
        // returned. Quantiles and unique clients are not computed here.
        await using var command = SqliteHelpers.Command(connection,
            "SELECT site_runtime_id,\n" +
            "       SUM(requests), SUM(client_errors), SUM(server_errors),\n" +
            "       SUM(request_bytes), SUM(response_bytes), SUM(dropped)\n" +
            "FROM analytics_rollups\n" +
            "WHERE granularity = @granularity AND bucket_start >= @from AND bucket_start < @to\n" +
            "GROUP BY site_runtime_id\n" +
            "ORDER BY SUM(requests) DESC\n" +
            "LIMIT @limit;");
        SqliteHelpers.With(SqliteHelpers.With(SqliteHelpers.With(SqliteHelpers.With(command,
                "@granularity", (int)RollupGranularity.Hour),
                "@from", fromUtc.ToUnixTimeSeconds()),
            "@to", toUtc.ToUnixTimeSeconds()),
            "@limit", limit);

        var idToSite = await _store.Sites.ResolveRuntimeIdsAsync(cancellationToken).ConfigureAwait(false);
        var results = new List<AnalyticsRollup>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var runtime = (int)reader.GetInt64(0);
            results.Add(new AnalyticsRollup
            {
                SiteId = idToSite.GetValueOrDefault(runtime, $"deleted-site-{runtime}"),
                Granularity = RollupGranularity.Hour,
                BucketStartUtc = fromUtc,
                Requests = reader.GetInt64(1),
                ClientErrors = reader.GetInt64(2),
                ServerErrors = reader.GetInt64(3),
                RequestBytes = reader.GetInt64(4),
                ResponseBytes = reader.GetInt64(5),
                DroppedEvents = reader.GetInt64(6),
            });
        }

        return results;
    }

    /// <inheritdoc />
    public async Task<int> PruneAsync(
        DateTimeOffset minuteCutoffUtc, CancellationToken cancellationToken = default)
    {
        await using var connection = await _store.OpenAsync(cancellationToken).ConfigureAwait(false);
        // The cutoff is compared as Unix seconds against bucket_start, so buckets starting
        // strictly before it are removed.
        var cutoff = minuteCutoffUtc.ToUnixTimeSeconds();

        var delete = SqliteHelpers.Command(connection,
            "DELETE FROM analytics_rollups WHERE granularity = @granularity AND bucket_start < @cutoff;");
        SqliteHelpers.With(SqliteHelpers.With(delete,
            "@granularity", (int)RollupGranularity.Minute),
            "@cutoff", cutoff);
        // Only the number of rollup rows deleted is returned. Rows removed from the client table
        // are not counted.
        var removed = await SqliteHelpers.ExecuteAsync(delete, cancellationToken).ConfigureAwait(false);

        var deleteClients = SqliteHelpers.Command(connection,
            "DELETE FROM analytics_clients WHERE granularity = @granularity AND bucket_start < @cutoff;");
        SqliteHelpers.With(SqliteHelpers.With(deleteClients,
            "@granularity", (int)RollupGranularity.Hour),
            "@cutoff", cutoff);
        await SqliteHelpers.ExecuteAsync(deleteClients, cancellationToken).ConfigureAwait(false);
        return removed;
    }

    private async Task<LatencyHistogram> MergeHistogramsAsync(
        AnalyticsQuery query, CancellationToken cancellationToken)
    {
        var siteRuntimeId = await ResolveSiteAsync(query.SiteId, cancellationToken).ConfigureAwait(false);
        await using var connection = await _store.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = SqliteHelpers.Command(connection,
            "SELECT histogram FROM analytics_rollups\n" +
            "WHERE granularity = @granularity AND bucket_start >= @from AND bucket_start < @to\n" +
            "  " + (siteRuntimeId is null ? string.Empty : "AND site_runtime_id = @site") + ";");
        SqliteHelpers.With(SqliteHelpers.With(SqliteHelpers.With(command,
                "@granularity", (int)query.Granularity),
                "@from", query.FromUtc.ToUnixTimeSeconds()),
            "@to", query.ToUtc.ToUnixTimeSeconds());
        if (siteRuntimeId is not null)
        {
            SqliteHelpers.With(command, "@site", siteRuntimeId.Value);
        }

        // The merge starts from an empty histogram. A range with no rows therefore returns an
        // empty histogram rather than null.
        var merged = new LatencyHistogram();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            merged.Merge(LatencyHistogram.FromBytes(SqliteHelpers.Blob(reader, 0)));
        }

        return merged;
    }

    private async Task<long> CountUniqueAsync(
        int siteRuntimeId,
        RollupGranularity granularity,
        DateTimeOffset bucketStart,
        CancellationToken cancellationToken)
    {
        // Same guard as in CountDistinctAsync: no client rows exist for minute buckets.
        if (Array.IndexOf(UniqueTracking, granularity) < 0)
        {
            return 0;
        }

        await using var connection = await _store.OpenAsync(cancellationToken).ConfigureAwait(false);
        var command = SqliteHelpers.Command(connection,
            "SELECT COUNT(*) FROM analytics_clients\n" +
            "WHERE site_runtime_id = @site AND granularity = @granularity AND bucket_start = @bucket;");
        SqliteHelpers.With(SqliteHelpers.With(SqliteHelpers.With(command,
                "@site", siteRuntimeId),
                "@granularity", (int)granularity),
            "@bucket", bucketStart.ToUnixTimeSeconds());

        var value = await SqliteHelpers.ScalarAsync(command, cancellationToken).ConfigureAwait(false);
        return Convert.ToInt64(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// This returns null both for a null id and for an id with no matching site. Callers check the
    /// original SiteId to tell the two apart.
    /// </summary>
    private async Task<int?> ResolveSiteAsync(string? siteId, CancellationToken cancellationToken)
    {
        if (siteId is null)
        {
            return null;
        }

        var site = await _store.Sites.GetAsync(siteId, cancellationToken).ConfigureAwait(false);
        return site?.RuntimeId;
    }

    internal static DateTimeOffset Truncate(DateTimeOffset value, RollupGranularity granularity)
    {
        // The value is converted to UTC first so bucket boundaries do not shift with the input's
        // offset. Finer fields are then zeroed: 13:47:29 becomes 13:47:00 for minute, 13:00:00 for
        // hour and 00:00:00 for day. Any other granularity returns the UTC value unchanged.
        var utc = value.ToUniversalTime();
        return granularity switch
        {
            RollupGranularity.Minute => new DateTimeOffset(utc.Year, utc.Month, utc.Day, utc.Hour, utc.Minute, 0, TimeSpan.Zero),
            RollupGranularity.Hour => new DateTimeOffset(utc.Year, utc.Month, utc.Day, utc.Hour, 0, 0, TimeSpan.Zero),
            RollupGranularity.Day => new DateTimeOffset(utc.Year, utc.Month, utc.Day, 0, 0, 0, TimeSpan.Zero),
            _ => utc,
        };
    }

    /// <summary>Client-side accumulation of one (site, granularity, bucket).</summary>
    internal sealed class Accumulator
    {
        /// <summary>
        /// These are plain public fields so that MergeBucketAsync can add stored totals directly
        /// into them before the upsert.
        /// </summary>
        public long Requests;
        public long ClientErrors;
        public long ServerErrors;
        public long RequestBytes;
        public long ResponseBytes;
        public long Dropped;
        public LatencyHistogram Histogram { get; } = new();
        public HashSet<uint> Clients { get; } = [];

        /// <summary>
        /// Each event adds one request, its byte counts and its duration to the histogram, plus at
        /// most one error counter.
        /// </summary>
        public void Add(in RequestEvent e, bool trackClients)
        {
            Requests++;
            RequestBytes += e.RequestBytes;
            ResponseBytes += e.ResponseBytes;
            Histogram.Record(e.DurationMicros);

            // Each event counts as at most one error. 400–499 is a client error and 500 and above
            // a server error. Otherwise an UpstreamError or TimedOut outcome counts as a
            // server error even with a status below 400, such as 200 or 0.
            var status = e.StatusCode;
            // For example, status 404 counts as a client error, 503 as a server error, and 200
            // with a TimedOut outcome as a server error.
            if (status >= 400 && status < 500)
            {
                ClientErrors++;
            }
            else if (e.StatusCode >= 500)
            {
                ServerErrors++;
            }
            else if (e.Outcome is RequestOutcome.UpstreamError or RequestOutcome.TimedOut)
            {
                ServerErrors++;
            }

            // A zero hash is never stored, so events with a ClientHash of 0 do not add to unique
            // counts.
            if (trackClients && e.ClientHash != 0)
            {
                Clients.Add(e.ClientHash);
            }
        }
    }

    /// <summary>
    /// As a record struct this has value equality over all three fields, so events sharing site,
    /// granularity and truncated start find the same dictionary entry.
    /// </summary>
    internal readonly record struct BucketKey(
        int SiteRuntimeId, RollupGranularity Granularity, DateTimeOffset BucketStart);
}
