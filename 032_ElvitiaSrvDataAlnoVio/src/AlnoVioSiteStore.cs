/*
 * Implements ISiteStore over store.Db. Each site is one row in the sites collection: id, slug,
 * name, runtime_id, desired_state and the timestamps are scalar columns, and the whole Site is
 * serialized as the document that reads rebuild it from. CreateAsync takes a site alias from the
 * 'site' counter, and AssignBindingAliases gives each binding a 'binding' alias, recorded in
 * site_bindings under its site, host and path prefix. UpdateAsync keeps the stored site alias and
 * prunes stale binding rows before rewriting. Every method finishes synchronously and returns a
 * completed task.
 */
using System.Globalization;
using System.Text.Json;
using AlnoVio.Execution;
using Elvitia.Srv.Abstractions.Config;
using Elvitia.Srv.Abstractions.Json;
using Elvitia.Srv.Abstractions.Sites;

namespace Elvitia.Srv.Data.AlnoVio;

/// <summary>
/// AlnoVio persistence for the site registry: sites are collection documents, and bindings are allocated
/// per site, host and path prefix as stable runtime aliases.
/// </summary>
internal sealed class AlnoVioSiteStore(AlnoVioSrvStore store) : ISiteStore
{
    public Task<IReadOnlyList<Site>> ListAsync(CancellationToken cancellationToken = default)
    {
        var result = AlnoVioSql.Query(store.Db, "SELECT doc, doc->>'$.payload' FROM sites");
        var sites = new List<Site>(result.Rows.Count);
        foreach (var row in result.Rows)
        {
            if (ReadDocument(row) is { } site)
            {
                sites.Add(site);
            }
        }

        // Rows whose document cannot be read are skipped above. The sort is ordinal and
        // case-insensitive, so 'alpha' comes before 'Beta'.
        sites.Sort(static (a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        return Task.FromResult<IReadOnlyList<Site>>(sites);
    }

    public Task<Site?> GetAsync(string id, CancellationToken cancellationToken = default) =>
        FindAsync("id", id);

    public Task<Site?> GetBySlugAsync(string slug, CancellationToken cancellationToken = default) =>
        FindAsync("slug", slug);

    private Task<Site?> FindAsync(string column, string value)
    {
        // The column name is spliced into the SQL text while the value is bound as a parameter;
        // the only callers pass the literals 'id' and 'slug'. Only the first matching row is read,
        // and no match yields null.
        var result = AlnoVioSql.Query(store.Db, $"SELECT doc, doc->>'$.payload' FROM sites WHERE {column} = @value",
            AlnoVioSql.P(("@value", AlnoVioSql.Str(value))));
        return Task.FromResult(result.Rows.Count == 0 ? null : ReadDocument(result.Rows[0]));
    }

    public Task<bool> IsSlugAvailableAsync(string slug, CancellationToken cancellationToken = default) =>
        Task.FromResult(AlnoVioSql.ScalarInt64(store.Db, $"SELECT COUNT(*) FROM sites WHERE slug = {AlnoVioSql.Quote(slug)}", 0) == 0);

    public Task<Site> CreateAsync(Site site, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(site);
        var now = store.Clock.GetUtcNow();

        // The caller's RuntimeId is always replaced by a newly allocated alias, and the binding
        // rows are keyed by site.Id as given.
        var runtimeId = AlnoVioSql.NextAlias(store.Db, "site");
        var bindings = AssignBindingAliases(site.Id, site.Bindings);
        // CreatedUtc is set to now only when the caller left it at its default; UpdatedUtc is
        // always now.
        var stored = site with
        {
            RuntimeId = runtimeId,
            Bindings = bindings,
            CreatedUtc = site.CreatedUtc == default ? now : site.CreatedUtc,
            UpdatedUtc = now,
        };
        Write(stored, insert: true);
        return Task.FromResult(stored);
    }

    public Task<Site> UpdateAsync(Site site, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(site);
        // The stored runtime_id wins over the caller's value, e.g. a stored 12 stays 12.
        // CreatedUtc, by contrast, comes from the argument as given.
        var existing = AlnoVioSql.Query(store.Db, "SELECT runtime_id FROM sites WHERE id = @id",
                AlnoVioSql.P(("@id", AlnoVioSql.Str(site.Id))));
        if (existing.Rows.Count == 0)
        {
            throw new InvalidOperationException($"Site '{site.Id}' does not exist.");
        }

        var runtimeId = (int)AlnoVioSql.Int64(existing.Rows[0][0], 0);
        // A stored non-null 0 is kept; only a null-like value, which Int64 also maps to 0, draws a
        // fresh alias.
        if (runtimeId == 0 && existing.Rows[0][0].IsNullLike)
        {
            runtimeId = AlnoVioSql.NextAlias(store.Db, "site");
        }

        var bindings = AssignBindingAliases(site.Id, site.Bindings);
        // Pruning must follow assignment so that newly allocated aliases are in the keep set. An
        // empty binding list deletes every site_bindings row for the site.
        PruneBindingAliases(site.Id, bindings);
        var stored = site with { RuntimeId = runtimeId, Bindings = bindings, UpdatedUtc = store.Clock.GetUtcNow() };
        Write(stored, insert: false);
        return Task.FromResult(stored);
    }

    public Task<bool> DeleteAsync(string id, CancellationToken cancellationToken = default)
    {
        // The count is taken before the delete so the result can say whether the site existed; an
        // unknown id returns false.
        var existed = AlnoVioSql.ScalarInt64(store.Db, $"SELECT COUNT(*) FROM sites WHERE id = {AlnoVioSql.Quote(id)}", 0);
        AlnoVioSql.Exec(store.Db, "DELETE FROM sites WHERE id = @id", AlnoVioSql.P(("@id", AlnoVioSql.Str(id))));
        return Task.FromResult(existed > 0);
    }

    public Task<IReadOnlyDictionary<int, string>> ResolveRuntimeIdsAsync(CancellationToken cancellationToken = default)
    {
        var dictionary = new Dictionary<int, string>();
        var result = AlnoVioSql.Query(store.Db, "SELECT runtime_id, id FROM sites");
        foreach (var row in result.Rows)
        {
            // Rows with a null-like runtime_id or a null id are skipped. If two rows share a
            // runtime_id, the later one read overwrites the earlier.
            if (row.Length < 2 || row[0].IsNullLike)
            {
                continue;
            }

            var id = AlnoVioSql.Text(row[1]);
            if (id is not null)
            {
                dictionary[(int)AlnoVioSql.Int64(row[0], 0)] = id;
            }
        }

        return Task.FromResult<IReadOnlyDictionary<int, string>>(dictionary);
    }

    /// <summary>
    /// Allocates (or reuses) a runtime alias for each binding, keyed by its (site, host, path) identity.
    /// </summary>
    private IReadOnlyList<SiteBinding> AssignBindingAliases(string siteId, IReadOnlyList<SiteBinding> bindings)
    {
        var assigned = new List<SiteBinding>(bindings.Count);
        foreach (var binding in bindings)
        {
            // The lookup runs per binding after any earlier insert, so two bindings in one list
            // with the same host and path prefix get the same alias.
            var existing = AlnoVioSql.Query(store.Db, """
                SELECT runtime_id FROM site_bindings
                WHERE site_id = @site AND host = @host AND path_prefix = @path
                """, AlnoVioSql.P(("@site", AlnoVioSql.Str(siteId)), ("@host", AlnoVioSql.Str(binding.Host)), ("@path", AlnoVioSql.Str(binding.PathPrefix))));

            int alias;
            if (existing.Rows.Count == 0)
            {
                alias = AlnoVioSql.NextAlias(store.Db, "binding");
                AlnoVioSql.Exec(store.Db, """
                    INSERT INTO site_bindings (site_id, host, path_prefix, runtime_id)
                    VALUES (@site, @host, @path, @alias)
                    """, AlnoVioSql.P(("@site", AlnoVioSql.Str(siteId)), ("@host", AlnoVioSql.Str(binding.Host)), ("@path", AlnoVioSql.Str(binding.PathPrefix)), ("@alias", AlnoVioSql.Int(alias))));
            }
            else
            {
                // Reusing the stored alias keeps a binding's runtime id stable across updates
                // while its host and path prefix are unchanged; changing either makes a new
                // identity and a new alias.
                alias = (int)AlnoVioSql.Int64(existing.Rows[0][0], 0);
            }

            assigned.Add(binding with { RuntimeId = alias });
        }

        return assigned;
    }

    /// <summary>Drops alias rows that no longer correspond to a configured binding.</summary>
    private void PruneBindingAliases(string siteId, IReadOnlyList<SiteBinding> keep)
    {
        var aliases = new HashSet<int>();
        foreach (var binding in keep)
        {
            aliases.Add(binding.RuntimeId);
        }

        foreach (var row in AlnoVioSql.Query(store.Db, "SELECT runtime_id FROM site_bindings WHERE site_id = @site",
                     AlnoVioSql.P(("@site", AlnoVioSql.Str(siteId)))).Rows)
        {
            if (!row[0].IsNullLike)
            {
                var alias = (int)AlnoVioSql.Int64(row[0], 0);
                if (!aliases.Contains(alias))
                {
                    AlnoVioSql.Exec(store.Db, "DELETE FROM site_bindings WHERE site_id = @site AND runtime_id = @alias",
                        AlnoVioSql.P(("@site", AlnoVioSql.Str(siteId)), ("@alias", AlnoVioSql.Int(alias))));
                }
            }
        }
    }

    private void Write(Site site, bool insert)
    {
        // The document enters the INSERT as a SQL fragment from CastPayloadDocument, while the
        // scalar columns are bound parameters.
        var payloadSql = AlnoVioSql.CastPayloadDocument(JsonSerializer.Serialize(site, SrvJsonContext.Default.Site));
        var created = site.CreatedUtc.ToString("O", CultureInfo.InvariantCulture);
        var updated = site.UpdatedUtc.ToString("O", CultureInfo.InvariantCulture);

        // An update replaces the document row. The delete and the insert share one transaction, so
        // an insert that fails leaves the stored site as it was.
        using var tx = store.Db.BeginTransaction();
        if (!insert)
        {
            store.Db.Engine.Execute("DELETE FROM sites WHERE id = @id", tx, AlnoVioSql.P(("@id", AlnoVioSql.Str(site.Id))));
        }

        var sql = "INSERT INTO sites (id, slug, name, runtime_id, desired_state, created_utc, updated_utc, doc)\n"
            + $"VALUES (@id, @slug, @name, @runtime, @state, @created, @updated, {payloadSql})";
        store.Db.Engine.Execute(sql, tx, AlnoVioSql.P(
            ("@id", AlnoVioSql.Str(site.Id)), ("@slug", AlnoVioSql.Str(site.Slug)), ("@name", AlnoVioSql.Str(site.Name)),
            ("@runtime", AlnoVioSql.Int(site.RuntimeId)), ("@state", AlnoVioSql.Int((int)site.DesiredState)),
            ("@created", AlnoVioSql.Str(created)), ("@updated", AlnoVioSql.Str(updated))));
        tx.Commit();
    }

    private static Site? ReadDocument(Row row)
    {
        // Both the doc column and its extracted payload are needed; a shorter row, or no payload
        // from DocumentPayload, yields null.
        if (row.Length < 2)
        {
            return null;
        }

        var json = AlnoVioSql.DocumentPayload(row[0], row[1]);
        return json is null ? null : Deserialize(json);
    }

    /// <summary>
    /// A JSON null result here is an error rather than a skipped row, and the Site is passed
    /// through SnapshotDefaults.WithDefaults before it is returned.
    /// </summary>
    private static Site Deserialize(string json) =>
        SnapshotDefaults.WithDefaults(JsonSerializer.Deserialize(json, SrvJsonContext.Default.Site)
            ?? throw new InvalidOperationException("site document did not deserialize"));
}
