/*
 * Stores cluster-wide settings and a config version counter as text rows in the SQLite key-value
 * table cluster_settings. Settings are serialized to JSON under one key, and the version is kept
 * as a decimal integer string under another. Every read or write opens its own connection from the
 * shared store, so no state is held between calls.
 */
using System.Globalization;
using System.Text.Json;
using Elvitia.Srv.Abstractions.Config;
using Elvitia.Srv.Abstractions.Json;
using Microsoft.Data.Sqlite;

namespace Elvitia.Srv.Data.Sqlite;

internal sealed class SqliteClusterStore(SqliteSrvStore store) : IClusterStore
{
    private SqliteSrvStore _store = store;

    private const string SettingsKey = "cluster.settings";
    private const string ConfigVersionKey = "config.version";

    public async Task<ClusterSettings> GetSettingsAsync(CancellationToken cancellationToken = default)
    {
        var raw = await GetValueAsync(SettingsKey, cancellationToken).ConfigureAwait(false);
        // A missing row returns the defaults without trying to deserialize anything.
        if (raw is null)
        {
            return ClusterSettings.Default;
        }

        // A stored JSON literal null deserializes to null and also falls back to the defaults.
        var settings = JsonSerializer.Deserialize(raw, SrvJsonContext.Default.ClusterSettings)
            ?? ClusterSettings.Default;
        return SnapshotDefaults.WithDefaults(settings);
    }

    public Task SaveSettingsAsync(ClusterSettings settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var json = JsonSerializer.Serialize(settings, SrvJsonContext.Default.ClusterSettings);
        return SetValueAsync(SettingsKey, json, cancellationToken);
    }

    public async Task<long> GetConfigVersionAsync(CancellationToken cancellationToken = default)
    {
        var raw = await GetValueAsync(ConfigVersionKey, cancellationToken).ConfigureAwait(false);
        // A missing key or non-numeric text reads as 0, which fits with the first bump inserting
        // 1.
        return long.TryParse(raw, CultureInfo.InvariantCulture, out var version) ? version : 0;
    }

    public async Task<long> BumpConfigVersionAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await _store.OpenAsync(cancellationToken).ConfigureAwait(false);

        // Read-modify-write as one insert-or-increment defaulting to 1. RETURNING keeps it atomic.
        await using var cmd = SqliteHelpers.Command(
            connection,
            "INSERT INTO cluster_settings (key, value) VALUES (@key, '1')\n" +
            "ON CONFLICT (key) DO UPDATE SET value = CAST(CAST(value AS INTEGER) + 1 AS TEXT)\n" +
            "RETURNING value;");
        SqliteHelpers.With(cmd, "@key", ConfigVersionKey);

        // The returned value is text, for example a stored "7" becomes "8" and is returned as "8",
        // which converts to 8.
        var result = await cmd.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return Convert.ToInt64(result, CultureInfo.InvariantCulture);
    }

    public async Task<string?> GetValueAsync(string key, CancellationToken cancellationToken = default)
    {
        await using var connection = await _store.OpenAsync(cancellationToken).ConfigureAwait(false);
        var cmd = SqliteHelpers.With(
            SqliteHelpers.Command(connection, "SELECT value FROM cluster_settings WHERE key = @key;"), "@key", key);

        // A missing row gives no string, so the `as string` cast yields null, which callers treat
        // as "not set".
        return await SqliteHelpers.ScalarAsync(cmd, cancellationToken).ConfigureAwait(false) as string;
    }

    public async Task SetValueAsync(string key, string value, CancellationToken cancellationToken = default)
    {
        await using var connection = await _store.OpenAsync(cancellationToken).ConfigureAwait(false);
        // This is an upsert: if the key already exists, excluded.value (the value from the
        // attempted insert) overwrites the old value.
        var cmd = SqliteHelpers.With(
            SqliteHelpers.With(
                SqliteHelpers.Command(
                    connection,
                    "INSERT INTO cluster_settings (key, value) VALUES (@key, @value)\n" +
                    "ON CONFLICT (key) DO UPDATE SET value = excluded.value;"),
                "@key", key),
            "@value", value);

        await SqliteHelpers.ExecuteAsync(cmd, cancellationToken).ConfigureAwait(false);
    }
}
