/*
 * Persists audit entries as rows of the audit table and reads them back filtered. WriteAsync
 * inserts one row per entry, storing the timestamp as Unix milliseconds and the success flag as 1
 * or 0. QueryAsync reads every row newest first, converts each back the same way, and filters by
 * time window, actor and target in memory until the limit is reached. Both methods run
 * synchronously on the shared store's database and return already completed tasks.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AlnoVio.Execution;
using AlnoVio.Values;
using Elvitia.Srv.Abstractions.Admin;

namespace Elvitia.Srv.Data.AlnoVio;

/// <summary>Immutable audit trail backed by the <c>audit</c> AlnoVio table (no delete API).</summary>
internal sealed class AlnoVioAuditStore : IAuditStore
{
    private readonly AlnoVioSrvStore _store;

    public AlnoVioAuditStore(AlnoVioSrvStore store) => _store = store;

    public Task WriteAsync(AuditEntry entry, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // An entry without an id gets a new GUID in "n" format (32 hex digits, no hyphens); a
        // supplied id is kept as is.
        var id = string.IsNullOrEmpty(entry.Id) ? Guid.NewGuid().ToString("n") : entry.Id;
        AlnoVioSql.Exec(_store.Db, @"INSERT INTO audit (id, ts_ms, actor_kind, actor_id, actor_name, action, target_kind, target_id, succeeded, detail)
VALUES (@id, @ts, @ak, @aid, @an, @action, @tk, @tid, @ok, @detail)",
            AlnoVioSql.P(
                ("@id", AlnoVioSql.Str(id)),
                ("@ts", AlnoVioSql.Int(entry.TimestampUtc.ToUnixTimeMilliseconds())),
                ("@ak", AlnoVioSql.Int((int)entry.ActorKind)),
                ("@aid", AlnoVioSql.Str(entry.ActorId)),
                ("@an", AlnoVioSql.Str(entry.ActorName)),
                ("@action", AlnoVioSql.Str(entry.Action)),
                ("@tk", AlnoVioSql.Str(entry.TargetKind)),
                ("@tid", AlnoVioSql.Str(entry.TargetId)),
                ("@ok", AlnoVioSql.Int(entry.Succeeded ? 1 : 0)),
                ("@detail", AlnoVioSql.Str(entry.Detail))));
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<AuditEntry>> QueryAsync(
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        string? actorId = null,
        string? targetId = null,
        int limit = 200,
        CancellationToken cancellationToken = default)
    {
        // All rows are read newest first with no WHERE clause, and every filter below runs in
        // memory, so the result is the newest matching entries.
        var result = AlnoVioSql.Query(_store.Db, @"SELECT id, ts_ms, actor_kind, actor_id, actor_name, action, target_kind, target_id, succeeded, detail
FROM audit
ORDER BY ts_ms DESC");
        var items = new List<AuditEntry>();
        foreach (var row in result.Rows)
        {
            var ts = DateTimeOffset.FromUnixTimeMilliseconds(row[1].AsInt64);
            // The window is half-open: a row stamped exactly at fromUtc is kept, and one stamped
            // exactly at toUtc is skipped.
            if (ts < fromUtc || ts >= toUtc)
            {
                continue;
            }

            if (actorId is not null && row[3].AsString != actorId)
            {
                continue;
            }

            // When a target filter is given, rows with no stored target never match it.
            if (targetId is not null && (row[7].IsNullLike || row[7].AsString != targetId))
            {
                continue;
            }

            items.Add(new AuditEntry
            {
                Id = row[0].AsString,
                TimestampUtc = ts,
                ActorKind = (PrincipalKind)row[2].AsInt64,
                ActorId = row[3].AsString,
                ActorName = row[4].IsNullLike ? null : row[4].AsString,
                Action = row[5].AsString,
                TargetKind = row[6].IsNullLike ? null : row[6].AsString,
                TargetId = row[7].IsNullLike ? null : row[7].AsString,
                Succeeded = row[8].AsInt64 != 0,
                Detail = row[9].IsNullLike ? null : row[9].AsString,
            });
            // The check follows the add, so a limit of 0 or less still returns one matching entry.
            if (items.Count >= limit)
            {
                break;
            }
        }

        return Task.FromResult<IReadOnlyList<AuditEntry>>(items);
    }
}
