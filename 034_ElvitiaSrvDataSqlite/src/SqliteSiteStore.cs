using System.Text.Json;
using Elvitia.Srv.Abstractions.Config;
using Elvitia.Srv.Abstractions.Json;
using Elvitia.Srv.Abstractions.Sites;
using Microsoft.Data.Sqlite;

namespace Elvitia.Srv.Data.Sqlite;

/// <summary>
/// The site registry on SQLite: the sites table keeps the site document plus the columns it is
/// filtered by, and site_bindings keeps one stable runtime alias per (site, host, path prefix).
/// </summary>
internal sealed class SqliteSiteStore(SqliteSrvStore store) : ISiteStore
{
    /// <summary>
    /// Reads return only the serialized document; the other sites columns serve filtering and
    /// ordering.
    /// </summary>
    private const string Columns = "SELECT document FROM sites";

    public async Task<IReadOnlyList<Site>> ListAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await store.OpenAsync(cancellationToken).ConfigureAwait(false);
        // NOCASE folds ASCII letters only, so names that differ just in non-ASCII case keep their
        // byte order.
        var sites = await ReadAsync(connection.Command(Columns + " ORDER BY name COLLATE NOCASE;"), cancellationToken)
            .ConfigureAwait(false);
        return sites;
    }

    public Task<Site?> GetAsync(string id, CancellationToken cancellationToken = default) =>
        FindAsync("id", id, cancellationToken);

    public Task<Site?> GetBySlugAsync(string slug, CancellationToken cancellationToken = default) =>
        FindAsync("slug", slug, cancellationToken);

    /// <summary>column is a fixed column name ("id" or "slug"); the value is a parameter.</summary>
    private async Task<Site?> FindAsync(string column, string value, CancellationToken cancellationToken)
    {
        await using var connection = await store.OpenAsync(cancellationToken).ConfigureAwait(false);
        var sites = await ReadAsync(connection.Command($"{Columns} WHERE {column} = @value;").With("@value", value),
            cancellationToken).ConfigureAwait(false);
        // No match gives null; were several rows to match, the first one read is returned.
        return sites.Count == 0 ? null : sites[0];
    }

    public async Task<bool> IsSlugAvailableAsync(string slug, CancellationToken cancellationToken = default)
    {
        await using var connection = await store.OpenAsync(cancellationToken).ConfigureAwait(false);
        var count = await connection.Command("SELECT COUNT(*) FROM sites WHERE slug = @slug;").With("@slug", slug)
            .ScalarAsync(cancellationToken).ConfigureAwait(false);
        // This answer holds only at the moment of the query: a slug reported free can still be
        // taken before CreateAsync, which then returns null.
        return Convert.ToInt64(count, System.Globalization.CultureInfo.InvariantCulture) == 0;
    }

    public async Task<Site?> CreateAsync(Site site, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(site);
        // One reading of the clock feeds both timestamps, so a site created without CreatedUtc has
        // CreatedUtc equal to UpdatedUtc.
        var now = store.Clock.GetUtcNow();

        await using var connection = await store.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken)
            .ConfigureAwait(false);

        // A new site always gets a fresh alias; any RuntimeId on the input is ignored.
        var runtimeId = await SqliteHelpers.NextAliasAsync(connection, transaction, "site", cancellationToken)
            .ConfigureAwait(false);
        // The binding rows are inserted here, inside the transaction and before the site row, so a
        // failed site insert takes them back with it.
        var stored = site with
        {
            RuntimeId = runtimeId,
            Bindings = await AssignBindingAliasesAsync(connection, transaction, site.Id, site.Bindings, cancellationToken)
                .ConfigureAwait(false),
            CreatedUtc = site.CreatedUtc == default ? now : site.CreatedUtc,
            UpdatedUtc = now,
        };

        try
        {
            await WriteAsync(connection, transaction,
                "INSERT INTO sites (id, slug, name, runtime_id, desired_state, document, created_utc, updated_utc)\n" +
                "VALUES (@id, @slug, @name, @runtime, @state, @document, @created, @updated);",
                stored, cancellationToken).ConfigureAwait(false);
        }
        catch (SqliteException e) when (e.SqliteErrorCode == 19) // SQLITE_CONSTRAINT: slug or id taken
        {
            // Returning before the commit disposes the transaction uncommitted, which rolls back
            // the site alias and the binding rows allocated above.
            return null;
        }

        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return stored;
    }

    public async Task<Site?> UpdateAsync(Site site, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(site);

        await using var connection = await store.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken)
            .ConfigureAwait(false);

        // The stored runtime id is kept, so a site's runtime id stays stable across updates.
        var read = connection.Command("SELECT runtime_id FROM sites WHERE id = @id;").With("@id", site.Id);
        read.Transaction = transaction;
        // No row means no such site; null is returned and nothing has been written.
        if (await read.ScalarAsync(cancellationToken).ConfigureAwait(false) is not { } existing)
        {
            return null;
        }

        // Aliases are assigned before pruning, which keeps exactly the aliases now in use.
        var bindings = await AssignBindingAliasesAsync(connection, transaction, site.Id, site.Bindings, cancellationToken)
            .ConfigureAwait(false);
        // One parameter per kept alias: for three bindings the list reads @b0, @b1, @b2.
        var prune = connection.Command(
            $"DELETE FROM site_bindings WHERE site_id = @site AND runtime_id NOT IN ({string.Join(", ", bindings.Select((_, i) => "@b" + i))});")
            .With("@site", site.Id);
        for (var i = 0; i < bindings.Count; i++) prune.With("@b" + i, bindings[i].RuntimeId);
        prune.Transaction = transaction;
        await prune.ExecuteAsync(cancellationToken).ConfigureAwait(false);

        // CreatedUtc is written as the caller supplies it, not read back from the stored row; only
        // UpdatedUtc is refreshed.
        var stored = site with
        {
            RuntimeId = Convert.ToInt32(existing, System.Globalization.CultureInfo.InvariantCulture),
            Bindings = bindings,
            UpdatedUtc = store.Clock.GetUtcNow(),
        };
        await WriteAsync(connection, transaction,
            "UPDATE sites SET slug = @slug, name = @name, runtime_id = @runtime, desired_state = @state,\n" +
            "    document = @document, created_utc = @created, updated_utc = @updated\n" +
            "WHERE id = @id;",
            stored, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return stored;
    }

    public async Task<bool> DeleteAsync(string id, CancellationToken cancellationToken = default)
    {
        // Binding aliases stay: analytics rows keep referring to them.
        await using var connection = await store.OpenAsync(cancellationToken).ConfigureAwait(false);
        // True only when a row was removed; an unknown id gives false.
        return await connection.Command("DELETE FROM sites WHERE id = @id;").With("@id", id)
            .ExecuteAsync(cancellationToken).ConfigureAwait(false) > 0;
    }

    public async Task<IReadOnlyDictionary<int, string>> ResolveRuntimeIdsAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await store.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.Command("SELECT runtime_id, id FROM sites;");
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var map = new Dictionary<int, string>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Should two sites share a runtime id, the later row read replaces the earlier one in
            // the map.
            map[(int)reader.GetInt64(0)] = reader.Text(1);
        }
        return map;
    }

    /// <summary>Allocates (or reuses) a runtime alias for each binding, keyed by (site, host, path).</summary>
    private static async Task<IReadOnlyList<SiteBinding>> AssignBindingAliasesAsync(SqliteConnection connection,
        SqliteTransaction transaction, string siteId, IReadOnlyList<SiteBinding> bindings, CancellationToken cancellationToken)
    {
        var assigned = new List<SiteBinding>(bindings.Count);
        // Output keeps input order. A host and path repeated within one call finds the row its
        // first occurrence inserted, because both run on the same transaction, and shares that
        // alias.
        foreach (var binding in bindings)
        {
            var find = connection.Command(
                    "SELECT runtime_id FROM site_bindings WHERE site_id = @site AND host = @host AND path_prefix = @path;")
                .With("@site", siteId).With("@host", binding.Host).With("@path", binding.PathPrefix);
            find.Transaction = transaction;
            var existing = await find.ScalarAsync(cancellationToken).ConfigureAwait(false);

            int alias;
            if (existing is null)
            {
                alias = await SqliteHelpers.NextAliasAsync(connection, transaction, "binding", cancellationToken)
                    .ConfigureAwait(false);
                var insert = connection.Command(
                        "INSERT INTO site_bindings (site_id, host, path_prefix, runtime_id) VALUES (@site, @host, @path, @alias);")
                    .With("@site", siteId).With("@host", binding.Host).With("@path", binding.PathPrefix).With("@alias", alias);
                insert.Transaction = transaction;
                await insert.ExecuteAsync(cancellationToken).ConfigureAwait(false);
            }
            else
            {
                alias = Convert.ToInt32(existing, System.Globalization.CultureInfo.InvariantCulture);
            }

            // Whatever RuntimeId the binding carried is replaced by the stored or newly drawn
            // alias.
            assigned.Add(binding with { RuntimeId = alias });
        }

        return assigned;
    }

    private static async Task WriteAsync(SqliteConnection connection, SqliteTransaction transaction, string sql, Site site,
        CancellationToken cancellationToken)
    {
        // The document is the whole site, so it also carries RuntimeId and the aliased bindings;
        // the columns repeat fields for querying.
        var command = connection.Command(sql)
            .With("@id", site.Id).With("@slug", site.Slug).With("@name", site.Name)
            .With("@runtime", site.RuntimeId).With("@state", (int)site.DesiredState)
            .With("@document", JsonSerializer.Serialize(site, SrvJsonContext.Default.Site))
            .With("@created", site.CreatedUtc).With("@updated", site.UpdatedUtc);
        // Microsoft.Data.Sqlite refuses to run a command on a connection with a pending
        // transaction unless the command is enlisted in it.
        command.Transaction = transaction;
        await command.ExecuteAsync(cancellationToken).ConfigureAwait(false);
    }

    private static async Task<IReadOnlyList<Site>> ReadAsync(SqliteCommand command, CancellationToken cancellationToken)
    {
        // The command is disposed here, so each caller hands over a fresh one and does not use it
        // again.
        await using (command.ConfigureAwait(false))
        {
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            var sites = new List<Site>();
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // A document that deserializes to null throws instead of being skipped, so one bad
                // row fails the whole read.
                sites.Add(SnapshotDefaults.WithDefaults(JsonSerializer.Deserialize(reader.Text(0), SrvJsonContext.Default.Site)
                    ?? throw new InvalidOperationException("site document did not deserialize")));
            }
            return sites;
        }
    }
}
