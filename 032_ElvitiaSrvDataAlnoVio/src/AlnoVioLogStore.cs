/*
 * Stores structured log entries in the logs table and serves filtered reads, pruning and clearing.
 * Appended entries first pass through LogSiteFilter.Tag and are then inserted one row each.
 * Queries resolve the requested site through LogSiteFilter and the store's Sites before scanning.
 * Reads and inserts fall back to a column list without kind when the database reports that column
 * missing, and QueryAsync copes with the shorter rows that result. PruneAsync and ClearAsync
 * report removed rows as the difference between two counts.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AlnoVio.Execution;
using AlnoVio.Values;
using Elvitia.Srv.Abstractions.Admin;

namespace Elvitia.Srv.Data.AlnoVio;

/// <summary>Structured log sink backed by the <c>logs</c> AlnoVio table.</summary>
internal sealed class AlnoVioLogStore : ILogStore
{
    private readonly AlnoVioSrvStore _store;

    public AlnoVioLogStore(AlnoVioSrvStore store) => _store = store;

    public Task AppendAsync(IReadOnlyList<LogEntry> entries, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entries);
        foreach (LogEntry entry in entries)
        {
            // Each entry is stored as returned by Tag, not as received.
            LogEntry tagged = LogSiteFilter.Tag(entry);
            InsertLog(tagged);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// The site filter becomes a (Type, Id) pair; when ResolveAsync yields null, the raw SiteId is
    /// used as both type and id, and with no SiteId there is no site filtering.
    /// </summary>
    public async Task<IReadOnlyList<LogEntry>> QueryAsync(LogQuery query, CancellationToken cancellationToken = default)
    {
        (string Type, string Id)? siteTarget = query.SiteId is null
            ? null
            : await LogSiteFilter.ResolveAsync(_store.Sites, query.SiteId, cancellationToken).ConfigureAwait(false)
                ?? (query.SiteId, query.SiteId);

        // Every row is loaded newest first; the time, level, kind, site, node and text filters
        // then run in memory in that order, and the scan stops after query.Limit matches.
        QueryResult result = QueryLogs();
        var items = new List<LogEntry>();
        foreach (Row row in result.Rows)
        {
            // Columns are ts_ms, level, site_id, node_id, source and message, followed by kind
            // only when the table has it.
            DateTimeOffset ts = DateTimeOffset.FromUnixTimeMilliseconds(AlnoVioSql.Int64(row[0], 0));
            if (query.SinceUtc is { } since && ts < since)
            {
                continue;
            }

            // SinceUtc is inclusive and UntilUtc is exclusive.
            if (query.UntilUtc is { } until && ts >= until)
            {
                continue;
            }

            var level = (LogLevel)AlnoVioSql.Int64(row[1], 0);
            if (level < query.MinLevel)
            {
                continue;
            }

            // Rows from the fallback query have only six columns, so kind is read from a default
            // value with 0 passed as the fallback.
            LogKind kind = (LogKind)AlnoVioSql.Int64(row.Length > 6 ? row[6] : default, 0);
            if (query.Kind is { } wantedKind && kind != wantedKind)
            {
                continue;
            }

            string message = row[5].IsNullLike ? string.Empty : row[5].AsString;
            // Belongs receives the row's site_id (null when empty) and message together with the
            // resolved pair.
            if (siteTarget is { } pair
                && !LogSiteFilter.Belongs(row[2].IsNullLike ? null : row[2].AsString, message, pair.Type, pair.Id))
            {
                continue;
            }

            if (query.NodeId is not null)
            {
                if (row[3].IsNullLike || row[3].AsString != query.NodeId)
                {
                    continue;
                }
            }

            // The substring match ignores case; a null or empty Contains disables this filter.
            if (!string.IsNullOrEmpty(query.Contains)
                && message.IndexOf(query.Contains, StringComparison.OrdinalIgnoreCase) < 0)
            {
                continue;
            }

            items.Add(new LogEntry
            {
                TimestampUtc = ts,
                Level = level,
                Kind = kind,
                SiteId = row[2].IsNullLike ? null : row[2].AsString,
                NodeId = row[3].IsNullLike ? null : row[3].AsString,
                Source = row[4].IsNullLike ? null : row[4].AsString,
                Message = message,
            });
            // The check comes after the add, so a Limit of 0 or less still yields one entry.
            if (items.Count >= query.Limit)
            {
                break;
            }
        }

        return items;
    }

    public Task<int> PruneAsync(DateTimeOffset cutoffUtc, CancellationToken cancellationToken = default)
    {
        long cutoff = cutoffUtc.ToUnixTimeMilliseconds();
        // Removed rows are counted as before minus after; for example, 1500 rows before and 1200
        // after gives 300.
        long before = AlnoVioSql.ScalarInt64(_store.Db, "SELECT COUNT(*) FROM logs", 0);
        AlnoVioSql.Exec(_store.Db,
            "DELETE FROM logs WHERE ts_ms < @c",
            AlnoVioSql.P(("@c", AlnoVioSql.Int(cutoff))));
        long after = AlnoVioSql.ScalarInt64(_store.Db, "SELECT COUNT(*) FROM logs", 0);
        return Task.FromResult((int)(before - after));
    }

    public Task<int> ClearAsync(string? siteId, CancellationToken cancellationToken = default)
    {
        long before = AlnoVioSql.ScalarInt64(_store.Db, "SELECT COUNT(*) FROM logs", 0);
        // A null or empty siteId deletes every log row; otherwise only rows with exactly that
        // site_id are removed.
        if (string.IsNullOrEmpty(siteId))
        {
            AlnoVioSql.Exec(_store.Db, "DELETE FROM logs");
        }
        else
        {
            AlnoVioSql.Exec(_store.Db,
                "DELETE FROM logs WHERE site_id = @site",
                AlnoVioSql.P(("@site", AlnoVioSql.Str(siteId))));
        }

        long after = AlnoVioSql.ScalarInt64(_store.Db, "SELECT COUNT(*) FROM logs", 0);
        return Task.FromResult((int)(before - after));
    }

    private void InsertLog(LogEntry entry)
    {
        // The parameters are built once and reused by the fallback insert, which simply leaves
        // @kind unreferenced.
        var args = AlnoVioSql.P(
            ("@id", AlnoVioSql.Str(Guid.NewGuid().ToString("n"))),
            ("@ts", AlnoVioSql.Int(entry.TimestampUtc.ToUnixTimeMilliseconds())),
            ("@level", AlnoVioSql.Int((int)entry.Level)),
            ("@kind", AlnoVioSql.Int((int)entry.Kind)),
            ("@site", AlnoVioSql.Str(entry.SiteId)),
            ("@node", AlnoVioSql.Str(entry.NodeId)),
            ("@source", AlnoVioSql.Str(entry.Source)),
            ("@msg", AlnoVioSql.Str(entry.Message)));

        // If the table has no kind column, the insert is retried without it, so the entry's kind
        // is not stored.
        try
        {
            AlnoVioSql.Exec(_store.Db, @"INSERT INTO logs (id, ts_ms, level, kind, site_id, node_id, source, message)
VALUES (@id, @ts, @level, @kind, @site, @node, @source, @msg)", args);
        }
        catch (Exception ex) when (IsMissingKind(ex))
        {
            AlnoVioSql.Exec(_store.Db, @"INSERT INTO logs (id, ts_ms, level, site_id, node_id, source, message)
VALUES (@id, @ts, @level, @site, @node, @source, @msg)", args);
        }
    }

    private QueryResult QueryLogs()
    {
        try
        {
            return AlnoVioSql.Query(_store.Db, @"SELECT ts_ms, level, site_id, node_id, source, message, kind FROM logs ORDER BY ts_ms DESC");
        }
        catch (Exception ex) when (IsMissingKind(ex))
        {
            return AlnoVioSql.Query(_store.Db, @"SELECT ts_ms, level, site_id, node_id, source, message FROM logs ORDER BY ts_ms DESC");
        }
    }

    /// <summary>
    /// The missing column is detected only by matching text in the exception message, ignoring
    /// case; any other error propagates out of both callers.
    /// </summary>
    private static bool IsMissingKind(Exception ex)
        => ex.Message.Contains("no column called 'kind'", StringComparison.OrdinalIgnoreCase);
}
