/*
 * Stores cluster node descriptors in the nodes table, with one row per node id holding a JSON
 * document plus separate runtime_id and last_seen_utc columns. Reads select the document together
 * with its '$.payload' extraction and pass both to ReadDocument, which turns them into a
 * NodeDescriptor through the shared JSON context. UpsertAsync first resolves a runtime id through
 * EnsureRuntimeIdAsync and stamps it onto a copy of the node. It then replaces the row inside a
 * transaction. Once a row exists, a node keeps the same runtime id across later upserts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AlnoVio.Execution;
using Elvitia.Srv.Abstractions.Json;
using Elvitia.Srv.Abstractions.Nodes;

namespace Elvitia.Srv.Data.AlnoVio;

/// <summary>
/// <c>INodeStore</c> on AlnoVio. Each node is stored as a JSON document keyed by its id,
/// alongside its runtime id and last-seen timestamp. Upsert removes the previous row for
/// the same node id before inserting the new one.
/// </summary>
internal sealed class AlnoVioNodeStore : INodeStore
{
    private readonly AlnoVioSrvStore _store;

    public AlnoVioNodeStore(AlnoVioSrvStore store)
    {
        _store = store;
    }

    public Task<IReadOnlyList<NodeDescriptor>> ListAsync(CancellationToken cancellationToken = default)
    {
        // Rows that ReadDocument can't turn into a descriptor are skipped rather than failing the
        // whole list.
        var result = AlnoVioSql.Query(_store.Db, "SELECT doc, doc->>'$.payload' FROM nodes");
        var list = new List<NodeDescriptor>(result.Rows.Count);
        foreach (var row in result.Rows)
        {
            NodeDescriptor? d = ReadDocument(row);
            if (d is not null)
                list.Add(d);
        }
        // Comparing b against a sorts by LastSeenUtc descending, so the most recently seen node
        // comes first.
        list.Sort((a, b) => b.LastSeenUtc.CompareTo(a.LastSeenUtc));
        return Task.FromResult<IReadOnlyList<NodeDescriptor>>(list);
    }

    public Task<NodeDescriptor?> GetAsync(string id, CancellationToken cancellationToken = default)
    {
        var result = AlnoVioSql.Query(_store.Db,
            "SELECT doc, doc->>'$.payload' FROM nodes WHERE id = @id",
            AlnoVioSql.P(("@id", AlnoVioSql.Str(id))));
        if (result.Rows.Count == 0)
            return Task.FromResult<NodeDescriptor?>(null);
        // This can still be null if the row's document yields no payload.
        return Task.FromResult(ReadDocument(result.Rows[0]));
    }

    public Task UpsertAsync(NodeDescriptor node, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(node);

        // Resolve the runtime id BEFORE writing the new row, so the previous row (if any)
        // is still there to be found.
        int runtimeId = EnsureRuntimeIdAsync(node.Id, cancellationToken).GetAwaiter().GetResult();
        // The with-expression leaves the caller's node unchanged, and only the copy carries the
        // resolved runtime id.
        NodeDescriptor withId = node with { RuntimeId = runtimeId };

        // The copy is serialized with the runtime id already set, so the document and the
        // runtime_id column hold the same value.
        string payload = AlnoVioSql.CastPayloadDocument(
            JsonSerializer.Serialize(withId, SrvJsonContext.Default.NodeDescriptor));
        // The round-trip "O" format writes an ISO 8601 string with full fractional seconds.
        string lastSeen = withId.LastSeenUtc.ToString("O", CultureInfo.InvariantCulture);

        // Replace any existing row: delete it first, then insert, in one transaction so a failed
        // insert keeps the old row.
        bool exists = AlnoVioSql.Query(_store.Db,
            "SELECT id FROM nodes WHERE id = @id",
            AlnoVioSql.P(("@id", AlnoVioSql.Str(node.Id)))).Rows.Count > 0;
        using var tx = _store.Db.BeginTransaction();
        // The DELETE runs only when the lookup above, made before the transaction began, found a
        // row.
        if (exists)
            _store.Db.Engine.Execute("DELETE FROM nodes WHERE id = @id", tx,
                AlnoVioSql.P(("@id", AlnoVioSql.Str(withId.Id))));
        _store.Db.Engine.Execute(
            "INSERT INTO nodes (id, runtime_id, last_seen_utc, doc)\n" +
            "VALUES (@id, @runtime, @seen, " + payload + ")", tx,
            AlnoVioSql.P(
                ("@id", AlnoVioSql.Str(withId.Id)),
                ("@runtime", AlnoVioSql.Int(runtimeId)),
                ("@seen", AlnoVioSql.Str(lastSeen))));
        // Commit is the last step, so an exception from either Execute skips it and the using
        // declaration disposes the transaction.
        tx.Commit();

        return Task.CompletedTask;
    }

    public Task<bool> DeleteAsync(string id, CancellationToken cancellationToken = default)
    {
        // Matches are counted before deleting so the result can report whether anything was
        // removed, but the DELETE itself runs either way.
        var counted = AlnoVioSql.Query(_store.Db,
            "SELECT COUNT(*) FROM nodes WHERE id = @id",
            AlnoVioSql.P(("@id", AlnoVioSql.Str(id))));
        // A query with no rows counts as 0, so an unknown id makes DeleteAsync return false.
        long changed = counted.Rows.Count > 0
            ? AlnoVioSql.Int64(counted.Rows[0][0], 0L)
            : 0;
        AlnoVioSql.Exec(_store.Db, "DELETE FROM nodes WHERE id = @id",
            AlnoVioSql.P(("@id", AlnoVioSql.Str(id))));
        return Task.FromResult(changed > 0);
    }

    public Task<int> EnsureRuntimeIdAsync(string nodeId, CancellationToken cancellationToken = default)
    {
        var existing = AlnoVioSql.Query(_store.Db,
            "SELECT runtime_id FROM nodes WHERE id = @id",
            AlnoVioSql.P(("@id", AlnoVioSql.Str(nodeId))));
        // The stored runtime id is reused when the node row exists and the column isn't null-like,
        // and the long is cast to int.
        if (existing.Rows.Count > 0 && !existing.Rows[0][0].IsNullLike)
            return Task.FromResult((int)AlnoVioSql.Int64(existing.Rows[0][0]));

        // Otherwise a fresh alias is drawn from NextAlias under "node". This method doesn't store
        // it; it reaches the table only through the caller's insert, as in UpsertAsync.
        int alias = AlnoVioSql.NextAlias(_store.Db, "node");
        return Task.FromResult(alias);
    }

    private static NodeDescriptor? ReadDocument(Row row)
    {
        // Both the raw document and its '$.payload' extraction are needed, matching the two
        // columns that ListAsync and GetAsync select.
        if (row.Length < 2)
            return null;
        // A null payload makes this return null, which ListAsync skips and GetAsync passes on to
        // its caller.
        string? payload = AlnoVioSql.DocumentPayload(row[0], row[1]);
        return payload is null
            ? null
            : JsonSerializer.Deserialize(payload, SrvJsonContext.Default.NodeDescriptor);
    }
}
