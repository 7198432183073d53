/*
 * Stores and reads log entries in a SQLite logs table, with timestamps kept as Unix milliseconds
 * and level and kind kept as integers. AppendAsync passes each entry through LogSiteFilter.Tag and
 * inserts the whole batch in one transaction. QueryAsync and ClearAsync both turn a site argument
 * into an id and slug pair through LogSiteFilter.ResolveAsync on the store's Sites. They match
 * rows on the site column, or, for rows with no site, on slug patterns in the message. PruneAsync
 * deletes by age, and every method that touches the table opens its own connection from the shared
 * SqliteSrvStore.
 */
using Elvitia.Srv.Abstractions.Admin;
// ---------------------------------------------------------------------------
// SQLite implementation of the node-side log store.
//
// The store hands out a connection via SqliteSrvStore.OpenAsync() and
// disposes it per call. Microsoft.Data.Sqlite does not do concurrent commands
// on a single connection, so sharing one would be a footgun.
// ---------------------------------------------------------------------------

using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;

using Elvitia.Srv.Abstractions;
using Elvitia.Srv.Core;

using Microsoft.Data.Sqlite;

namespace Elvitia.Srv.Data.Sqlite;

/// <summary>
/// Implements ILogStore on top of the given SqliteSrvStore and keeps no state of its own between
/// calls.
/// </summary>
internal sealed class SqliteLogStore : ILogStore
{
    /// <summary>
    /// Supplies connections and the Sites lookup used to resolve site arguments.
    /// </summary>
    private readonly SqliteSrvStore db;

    public SqliteLogStore(SqliteSrvStore store)
    {
        this.db = store;
    }

    public async Task AppendAsync(
        IReadOnlyList<LogEntry> entries,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entries);
        // An empty batch returns before any connection or transaction is opened.
        if (entries.Count == 0)
        {
            return;
        }

        await using var connection = await this.db.OpenAsync(cancellationToken)
            .ConfigureAwait(false);

        // The batch shares one transaction, so if an insert fails or is cancelled before
        // CommitAsync, the undisposed-then-disposed transaction rolls back and none of the batch
        // is kept.
        await using var transaction = await connection
            .BeginTransactionAsync(cancellationToken)
            .ConfigureAwait(false);

        await using var command = SqliteHelpers.Command(
            connection,
            "INSERT INTO logs (ts, level, kind, site_id, node_id, source, message)\n" +
            "VALUES (@ts, @level, @kind, @site, @node, @source, @message);");
        // BeginTransactionAsync returns a DbTransaction, so the cast is needed to set it here.
        // Microsoft.Data.Sqlite requires the command to be enlisted in the connection's open
        // transaction.
        command.Transaction = (SqliteTransaction)transaction;

        // The parameters are created once and reused, and each loop pass only overwrites their
        // values before executing the same command again.
        var ts = command.Parameters.Add("@ts", SqliteType.Integer);
        var level = command.Parameters.Add("@level", SqliteType.Integer);
        var kind = command.Parameters.Add("@kind", SqliteType.Integer);
        var site = command.Parameters.Add("@site", SqliteType.Text);
        var node = command.Parameters.Add("@node", SqliteType.Text);
        var source = command.Parameters.Add("@source", SqliteType.Text);
        var message = command.Parameters.Add("@message", SqliteType.Text);

        foreach (var raw in entries)
        {
            // The stored row comes from the tagged entry, not the raw one, so the fields read
            // below are the ones Tag returns.
            var entry = LogSiteFilter.Tag(raw);
            // ToUnixTimeMilliseconds truncates, so sub-millisecond precision is lost on storage.
            ts.Value = entry.TimestampUtc.ToUnixTimeMilliseconds();
            level.Value = (int)entry.Level;
            kind.Value = (int)entry.Kind;
            // A null optional field becomes DBNull so the column is SQL NULL; the object? cast
            // lets ?? combine a string with DBNull.
            site.Value = (object?)entry.SiteId ?? DBNull.Value;
            node.Value = (object?)entry.NodeId ?? DBNull.Value;
            source.Value = (object?)entry.Source ?? DBNull.Value;
            message.Value = entry.Message;
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<LogEntry>> QueryAsync(
        LogQuery query,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);

        // ResolveAsync is only called when a site is given; otherwise resolved stays null and no
        // site clause is emitted.
        var resolved = query.SiteId is null
            ? null
            : await LogSiteFilter.ResolveAsync(
                    db.Sites, query.SiteId, cancellationToken)
                .ConfigureAwait(false);
        if (query.SiteId is not null)
        {
            // An unresolved site is used as both id and slug. For example, an unknown "abc"
            // matches site_id 'abc' and untagged messages containing "[dmail:abc]" or "site abc".
            resolved ??= (query.SiteId, query.SiteId);
        }

        await using var connection = await this.db.OpenAsync(cancellationToken)
            .ConfigureAwait(false);

        // Interpolation only inserts fixed SQL fragments, and all values go in as parameters. Each
        // optional clause is emitted under the same condition that binds its parameter below, so
        // the two must be changed together.
        await using var command = SqliteHelpers.Command(
            connection,
            $"SELECT ts, level, site_id, node_id, source, message, kind\n" +
            $"FROM logs\n" +
            $"WHERE level >= @minLevel\n" +
            $"  {(resolved is null ? string.Empty : "AND (\n" +
                "  site_id = @siteId OR site_id = @siteSlug\n" +
                "  OR (\n" +
                "    site_id IS NULL\n" +
                "    AND (message LIKE @dmail OR message LIKE @sitePhrase)\n" +
                "  )\n" +
                ")")}\n" +
            $"  {(query.Kind is null ? string.Empty : "AND kind = @kind")}\n" +
            $"  {(query.NodeId is null ? string.Empty : "AND node_id = @node")}\n" +
            $"  {(query.SinceUtc is null ? string.Empty : "AND ts >= @since")}\n" +
            $"  {(query.UntilUtc is null ? string.Empty : "AND ts < @until")}\n" +
            $"  {(string.IsNullOrEmpty(query.Contains) ? string.Empty : "AND message LIKE @contains")}\n" +
            $"ORDER BY ts DESC\n" +
            $"LIMIT @limit;");
        SqliteHelpers.With(command, "@minLevel", (int)query.MinLevel);
        // A Limit of zero or less falls back to 200; for example, a Limit of -5 returns at most
        // 200 rows.
        SqliteHelpers.With(command, "@limit", query.Limit <= 0 ? 200 : query.Limit);
        if (resolved is { } r)
        {
            SqliteHelpers.With(command, "@siteId", r.Item1);
            SqliteHelpers.With(command, "@siteSlug", r.Item2);
            // Both message patterns use the slug (Item2), not the id.
            SqliteHelpers.With(command, "@dmail", $"%[dmail:{r.Item2}]%");
            SqliteHelpers.With(command, "@sitePhrase", $"%site {r.Item2}%");
        }

        if (query.Kind is { } k)
        {
            SqliteHelpers.With(command, "@kind", (int)k);
        }
        if (query.NodeId is not null)
        {
            SqliteHelpers.With(command, "@node", query.NodeId);
        }
        // The time window is half-open: since is inclusive (ts >= @since) and until is exclusive
        // (ts < @until).
        if (query.SinceUtc is { } since)
        {
            SqliteHelpers.With(command, "@since", since.ToUnixTimeMilliseconds());
        }
        if (query.UntilUtc is { } until)
        {
            SqliteHelpers.With(command, "@until", until.ToUnixTimeMilliseconds());
        }
        if (!string.IsNullOrEmpty(query.Contains))
        {
            // No FTS on the log corpus: parameterized LIKE, wildcards added here.
            SqliteHelpers.With(command, "@contains", $"%{query.Contains}%");
        }

        // Rows arrive newest first because of ORDER BY ts DESC, capped at the limit.
        await using var reader = await command.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        var results = new List<LogEntry>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Rows with a NULL kind are read back as LogKind.Platform.
            results.Add(new LogEntry
            {
                TimestampUtc = DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(0)),
                Level = (LogLevel)reader.GetInt64(1),
                SiteId = SqliteHelpers.NullableText(reader, 2),
                NodeId = SqliteHelpers.NullableText(reader, 3),
                Source = SqliteHelpers.NullableText(reader, 4),
                Message = SqliteHelpers.Text(reader, 5),
                Kind = reader.IsDBNull(6) ? LogKind.Platform : (LogKind)reader.GetInt64(6)
            });
        }
        return results;
    }

    /// <summary>
    /// Removes rows strictly older than the cutoff, so a row stamped exactly at the cutoff
    /// survives. Returns what SqliteHelpers.ExecuteAsync reports for the delete.
    /// </summary>
    public async Task<int> PruneAsync(DateTimeOffset cutoffUtc, CancellationToken cancellationToken = default)
    {
        await using var connection = await this.db.OpenAsync(cancellationToken)
            .ConfigureAwait(false);
        await using var command = SqliteHelpers.Command(connection,
            "DELETE FROM logs WHERE ts < @cutoff;");
        SqliteHelpers.With(command, "@cutoff", cutoffUtc.ToUnixTimeMilliseconds());
        return await SqliteHelpers.ExecuteAsync(command, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Forgets a site's logs: rows whose site column holds its id or slug, and
    /// untagged rows whose message carries <c>[dmail:slug]</c> or
    /// <c>site slug</c>. With no site given, every row is removed. Returns the
    /// row count removed.
    /// </summary>
    public async Task<int> ClearAsync(string? siteId, CancellationToken cancellationToken = default)
    {
        await using var connection = await this.db.OpenAsync(cancellationToken)
            .ConfigureAwait(false);

        // An empty string is treated like null, so it also wipes the whole table.
        if (string.IsNullOrEmpty(siteId))
        {
            await using var wipe = SqliteHelpers.Command(connection, "DELETE FROM logs;");
            return await SqliteHelpers.ExecuteAsync(wipe, cancellationToken).ConfigureAwait(false);
        }

        // Columns are authoritative where the caller recorded one; the
        // LIKE-on-slug over the message is the fallback for untagged rows.
        var resolved = await LogSiteFilter.ResolveAsync(
                db.Sites, siteId, cancellationToken)
            .ConfigureAwait(false);
        // Falls back the same way as QueryAsync: an unresolved site serves as both id and slug.
        var (id, slug) = resolved ?? (siteId, siteId);
        // This uses the same site predicate as QueryAsync's site clause, without its level, kind,
        // node, time or text filters.
        await using var command = SqliteHelpers.Command(connection,
            "DELETE FROM logs\n" +
            "WHERE site_id = @siteId OR site_id = @siteSlug\n" +
            "   OR (\n" +
            "     site_id IS NULL\n" +
            "     AND (message LIKE @dmail OR message LIKE @sitePhrase)\n" +
            "   );");
        SqliteHelpers.With(command, "@siteId", id);
        SqliteHelpers.With(command, "@siteSlug", slug);
        SqliteHelpers.With(command, "@dmail", $"%[dmail:{slug}]%");
        SqliteHelpers.With(command, "@sitePhrase", $"%site {slug}%");
        return await SqliteHelpers.ExecuteAsync(command, cancellationToken).ConfigureAwait(false);
    }
}
