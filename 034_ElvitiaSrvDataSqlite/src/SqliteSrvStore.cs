using Microsoft.Data.Sqlite;

namespace Elvitia.Srv.Data.Sqlite;

/// <summary>
/// The SQLite database file behind the Sqlite* stores. Each store call opens its own connection
/// through <see cref="OpenAsync"/>; <see cref="InitializeAsync"/> brings the schema up to date.
/// </summary>
internal sealed class SqliteSrvStore
{
    private readonly string _connectionString;

    public SqliteSrvStore(string databasePath, TimeProvider? clock = null)
    {
        _connectionString = new SqliteConnectionStringBuilder { DataSource = databasePath }.ToString();
        Clock = clock ?? TimeProvider.System;
        Sites = new SqliteSiteStore(this);
    }

    public TimeProvider Clock { get; }

    public ISiteStore Sites { get; }

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        await SqliteSchema.MigrateAsync(connection, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>An open connection with the per-connection pragmas applied; the caller disposes it.</summary>
    public async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken = default)
    {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        await SqliteSchema.ConfigureConnectionAsync(connection, cancellationToken).ConfigureAwait(false);
        return connection;
    }
}
