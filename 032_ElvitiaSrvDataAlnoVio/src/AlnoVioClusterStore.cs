/*
 * Keeps cluster-wide settings and a config version counter as string rows in the cluster_settings
 * key/value table, reached through the store's Db. Settings are held as one JSON document under a
 * fixed key and read back with defaults filled in by SnapshotDefaults. The version is an
 * invariant-culture integer string that only grows through BumpConfigVersionAsync. Every public
 * method runs synchronously and returns an already completed task, and all reads and writes go
 * through the private GetValue and SetValue pair.
 */
using System;
using System.Globalization;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AlnoVio.Values;
using Elvitia.Srv.Abstractions.Config;
using Elvitia.Srv.Abstractions.Json;

namespace Elvitia.Srv.Data.AlnoVio;

/// <summary>
/// <c>IClusterStore</c> on AlnoVio — a simple key/value table for the singleton cluster
/// settings row.
/// </summary>
internal sealed class AlnoVioClusterStore : IClusterStore
{
    private readonly AlnoVioSrvStore _store;

    // The single-row JSON config document (key/value `cluster_settings` table).
    private const string SettingsKey = "cluster.settings";
    // Monotonic config version
    private const string ConfigVersionKey = "config.version";

    public AlnoVioClusterStore(AlnoVioSrvStore store)
    {
        _store = store;
    }

    public Task<ClusterSettings> GetSettingsAsync(CancellationToken cancellationToken = default)
    {
        // A missing row and a null-like stored value both come back as null here, so either case
        // yields ClusterSettings.Default.
        string? json = GetValue(SettingsKey);
        if (json is null)
            return Task.FromResult(ClusterSettings.Default);

        // A JSON literal null deserializes to null and also falls back to Default, while malformed
        // JSON throws from the serializer.
        ClusterSettings stored = JsonSerializer.Deserialize(json, SrvJsonContext.Default.ClusterSettings)
                                 ?? ClusterSettings.Default;
        // Only deserialized settings go through WithDefaults; the early Default return above is
        // handed back as is.
        return Task.FromResult(SnapshotDefaults.WithDefaults(stored));
    }

    public Task SaveSettingsAsync(ClusterSettings settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        SetValue(SettingsKey, JsonSerializer.Serialize(settings, SrvJsonContext.Default.ClusterSettings));
        return Task.CompletedTask;
    }

    public Task<long> GetConfigVersionAsync(CancellationToken cancellationToken = default)
    {
        // An absent, null-like or non-integer value reads as version 0.
        return Task.FromResult(long.TryParse(GetValue(ConfigVersionKey),
            NumberStyles.Integer, CultureInfo.InvariantCulture, out long value)
            ? value : 0);
    }

    public Task<long> BumpConfigVersionAsync(CancellationToken cancellationToken = default)
    {
        // Parses the same way as GetConfigVersionAsync, so the first bump on an empty table stores
        // and returns 1 (0 + 1).
        long current = long.TryParse(GetValue(ConfigVersionKey),
            NumberStyles.Integer, CultureInfo.InvariantCulture, out long v) ? v : 0;
        long next = current + 1;
        SetValue(ConfigVersionKey, next.ToString(CultureInfo.InvariantCulture));
        return Task.FromResult(next);
    }

    public Task<string?> GetValueAsync(string key, CancellationToken cancellationToken = default)
        => Task.FromResult(GetValue(key));

    public Task SetValueAsync(string key, string value, CancellationToken cancellationToken = default)
    {
        SetValue(key, value);
        return Task.CompletedTask;
    }

    private string? GetValue(string key)
    {
        // Only the first column of the first matching row is read, and a null-like value is
        // reported the same as no row.
        var result = AlnoVioSql.Query(_store.Db,
            "SELECT setting_value FROM cluster_settings WHERE setting_key = @key",
            AlnoVioSql.P(("@key", AlnoVioSql.Str(key))));
        if (result.Rows.Count == 0)
            return null;
        ElvitiaValue val = result.Rows[0][0];
        return val.IsNullLike ? null : val.AsString;
    }

    private void SetValue(string key, string value)
    {
        // GetValue returns null both for no row and for a null-like value, so only a non-null
        // result leads to the compare and UPDATE path below.
        string? existing = GetValue(key);
        if (existing is null)
        {
            AlnoVioSql.Exec(_store.Db, "INSERT INTO cluster_settings (setting_key, setting_value) VALUES (@k, @v)",
                AlnoVioSql.P(("@k", AlnoVioSql.Str(key)), ("@v", AlnoVioSql.Str(value))));
            return;
        }
        // Skip the write when the value is unchanged.
        if (string.Equals(existing, value, StringComparison.Ordinal))
            return;
        // Rewrites only the row for this setting_key, for example saving "5" over a stored "4".
        AlnoVioSql.Exec(_store.Db, "UPDATE cluster_settings SET setting_value = @v WHERE setting_key = @k",
            AlnoVioSql.P(("@k", AlnoVioSql.Str(key)), ("@v", AlnoVioSql.Str(value))));
    }
}
