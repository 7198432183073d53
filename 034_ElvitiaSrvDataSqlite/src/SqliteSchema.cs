using Microsoft.Data.Sqlite;

namespace Elvitia.Srv.Data.Sqlite;

/// <summary>
/// Holds the migration scripts as the constants V1 to V4, which are applied in order and never
/// edited once shipped; a schema change is a new constant, a new switch case and a higher
/// CurrentVersion.
/// </summary>
internal static class SqliteSchema
{
    /// <summary>
    /// Must equal the highest version handled by the switch in MigrateAsync. If it is raised
    /// without adding a case, the loop commits every earlier step and then throws
    /// InvalidOperationException at the missing version.
    /// </summary>
    public const int CurrentVersion = 4;

    /// <summary>
    /// Returns the version read before any step ran, so a caller can compare it with CurrentVersion
    /// to see whether anything changed. For example, a stored 2 runs steps 3 and 4 and returns 2,
    /// and a fresh file runs 1 to 4 and returns 0. A stored version at or above CurrentVersion runs
    /// nothing.
    /// </summary>
    public static async Task<int> MigrateAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        await ConfigureConnectionAsync(connection, cancellationToken).ConfigureAwait(false);

        int current = await ReadVersionAsync(connection, cancellationToken).ConfigureAwait(false);
        int from = current;

        // Each version gets its own transaction. If step 3 fails, step 2 stays committed and the
        // stored version stays 2, so the next call resumes at step 3.
        for (int version = current + 1; version <= CurrentVersion; version++)
        {
            // BeginTransactionAsync is typed as DbTransaction, hence the cast. Disposing the
            // transaction without a commit, for example when a statement throws, rolls back that
            // version's step.
            await using SqliteTransaction transaction =
                (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken)
                                                   .ConfigureAwait(false);

            string sql = version switch
            {
                1 => V1,
                2 => V2,
                3 => V3,
                4 => V4,
                _ => throw new InvalidOperationException($"No migration defined for version {version}.")
            };

            // The script and the version update below share one transaction. An ALTER TABLE
            // followed by a failing CREATE INDEX, as in V4, therefore rolls back together and
            // never leaves a half-applied version recorded as done.
            await ExecuteAsync(connection, transaction, sql, cancellationToken).ConfigureAwait(false);
            // The DELETE followed by INSERT keeps schema_version at exactly one row, which is what
            // the LIMIT 1 read in ReadVersionAsync relies on. The interpolated value is the loop's
            // int counter.
            await ExecuteAsync(connection, transaction,
                $"DELETE FROM schema_version; INSERT INTO schema_version (version) VALUES ({version});",
                cancellationToken).ConfigureAwait(false);

            // Only after this commit does the stored version advance to the one just applied.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        return from;
    }

    public static async Task ConfigureConnectionAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        await ExecuteAsync(connection, null,
            "PRAGMA journal_mode = WAL;\n" +
            "PRAGMA synchronous = NORMAL;\n" +
            "PRAGMA busy_timeout = 5000;\n" +
            "PRAGMA foreign_keys = ON;\n" +
            "PRAGMA temp_store = MEMORY;",
            cancellationToken).ConfigureAwait(false);
    }

    private static async Task<int> ReadVersionAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        // Creating the table here means an empty or brand-new database reads as version 0 rather
        // than failing on a missing table.
        await ExecuteAsync(connection, null,
            "CREATE TABLE IF NOT EXISTS schema_version (version INTEGER NOT NULL);",
            cancellationToken).ConfigureAwait(false);

        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT version FROM schema_version LIMIT 1;";
        object? value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // ExecuteScalarAsync yields null when the table has no rows, which is the fresh-database
        // case, and that maps to 0. A stored INTEGER comes back as a 64-bit value, so it is
        // converted to int with the invariant culture.
        return (value is null or DBNull) ? 0 : Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The sql string may hold several statements separated by semicolons, as every migration
    /// script does, and all of them run through this one command. Pass a null transaction only when
    /// no transaction is open on the connection.
    /// </summary>
    private static async Task ExecuteAsync(
        SqliteConnection connection, SqliteTransaction? transaction, string sql, CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        // Microsoft.Data.Sqlite requires a command to name the connection's active transaction
        // explicitly. Leaving this unset during a migration step makes the command fail instead of
        // joining the step.
        command.Transaction = transaction;
        // Only the side effects matter here, so any affected-row count that comes back is
        // discarded.
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    // Version 1: the whole initial schema, in dependency order.
    private const string V1 = """
-- Sites. The document holds bindings, workload and policy; the columns are
-- what we filter and order by.
CREATE TABLE sites (
    id            TEXT    NOT NULL PRIMARY KEY,
    slug          TEXT    NOT NULL UNIQUE,
    name          TEXT    NOT NULL,
    runtime_id    INTEGER NOT NULL UNIQUE,
    desired_state INTEGER NOT NULL,
    document      TEXT    NOT NULL,
    created_utc   TEXT    NOT NULL,
    updated_utc   TEXT    NOT NULL
);

-- Binding aliases live outside the document so that editing a site keeps the
-- alias of every binding it already had. Analytics reference these forever.
CREATE TABLE site_bindings (
    site_id     TEXT    NOT NULL,
    host        TEXT    NOT NULL,
    path_prefix TEXT    NOT NULL,
    runtime_id  INTEGER NOT NULL,
    PRIMARY KEY (site_id, host, path_prefix)
);

-- Monotonic alias allocator. Aliases are never reused, so an analytics row
-- written years ago still resolves to the thing that produced it.
CREATE TABLE alias_sequence (
    kind TEXT    NOT NULL PRIMARY KEY,
    next INTEGER NOT NULL
);
INSERT INTO alias_sequence (kind, next) VALUES ('site', 1), ('binding', 1), ('node', 1);

CREATE TABLE nodes (
    id            TEXT    NOT NULL PRIMARY KEY,
    runtime_id    INTEGER NOT NULL UNIQUE,
    document      TEXT    NOT NULL,
    last_seen_utc TEXT    NOT NULL
);

-- Identity comes from Fenvinor SSO; this table is the local join between an
-- SSO identity and the roles this installation grants it. No passwords.
CREATE TABLE users (
    id                  TEXT    NOT NULL PRIMARY KEY,
    fenvinor_user_id    TEXT    NOT NULL UNIQUE,
    fenvinor_account_id TEXT,
    email               TEXT    NOT NULL,
    display_name        TEXT,
    is_active           INTEGER NOT NULL,
    created_utc         TEXT    NOT NULL,
    last_seen_utc       TEXT
);
CREATE INDEX ix_users_email ON users (email);

CREATE TABLE roles (
    id          TEXT    NOT NULL PRIMARY KEY,
    name        TEXT    NOT NULL,
    description TEXT,
    permissions INTEGER NOT NULL,
    is_builtin  INTEGER NOT NULL
);

-- site_id NULL means a cluster-wide grant; set means it applies to that site only.
CREATE TABLE role_assignments (
    id             TEXT    NOT NULL PRIMARY KEY,
    principal_id   TEXT    NOT NULL,
    principal_kind INTEGER NOT NULL,
    role_id        TEXT    NOT NULL,
    site_id        TEXT,
    created_utc    TEXT    NOT NULL,
    created_by     TEXT,
    FOREIGN KEY (role_id) REFERENCES roles (id) ON DELETE CASCADE
);
CREATE INDEX ix_assignments_principal ON role_assignments (principal_id);

-- Only the hash is stored. A database disclosure must not hand over working
-- credentials.
CREATE TABLE api_tokens (
    id            TEXT    NOT NULL PRIMARY KEY,
    name          TEXT    NOT NULL,
    prefix        TEXT    NOT NULL,
    hash          TEXT    NOT NULL UNIQUE,
    owner_user_id TEXT    NOT NULL,
    role_id       TEXT    NOT NULL,
    site_id       TEXT,
    kind          INTEGER NOT NULL,
    created_utc   TEXT    NOT NULL,
    expires_utc   TEXT,
    last_used_utc TEXT,
    revoked       INTEGER NOT NULL
);

-- Private key material is encrypted before it reaches this column.
CREATE TABLE certificates (
    id             TEXT    NOT NULL PRIMARY KEY,
    thumbprint     TEXT    NOT NULL,
    source         INTEGER NOT NULL,
    not_before_utc TEXT    NOT NULL,
    not_after_utc  TEXT    NOT NULL,
    pkcs12         BLOB    NOT NULL,
    password       BLOB
);
CREATE INDEX ix_certificates_expiry ON certificates (not_after_utc);

CREATE TABLE certificate_subjects (
    certificate_id TEXT NOT NULL,
    name           TEXT NOT NULL,
    PRIMARY KEY (certificate_id, name),
    FOREIGN KEY (certificate_id) REFERENCES certificates (id) ON DELETE CASCADE
);

CREATE TABLE acme_state (
    key   TEXT NOT NULL PRIMARY KEY,
    value TEXT NOT NULL
);

CREATE TABLE domains (
    id                 TEXT    NOT NULL PRIMARY KEY,
    name               TEXT    NOT NULL UNIQUE,
    registrar_provider TEXT,
    dns_provider       TEXT,
    status             INTEGER NOT NULL,
    expires_utc        TEXT,
    auto_renew         INTEGER NOT NULL,
    nameservers        TEXT    NOT NULL,
    site_id            TEXT,
    created_utc        TEXT    NOT NULL,
    last_checked_utc   TEXT
);

-- Registrar and DNS API keys, encrypted at rest.
CREATE TABLE provider_secrets (
    provider TEXT NOT NULL,
    key      TEXT NOT NULL,
    value    BLOB NOT NULL,
    PRIMARY KEY (provider, key)
);

CREATE TABLE bundles (
    id           TEXT    NOT NULL PRIMARY KEY,
    site_id      TEXT    NOT NULL,
    kind         INTEGER NOT NULL,
    hash         TEXT    NOT NULL,
    size_bytes   INTEGER NOT NULL,
    storage_path TEXT    NOT NULL,
    version      INTEGER NOT NULL,
    notes        TEXT,
    uploaded_by  TEXT,
    created_utc  TEXT    NOT NULL,
    is_active    INTEGER NOT NULL
);
CREATE INDEX ix_bundles_site ON bundles (site_id, version DESC);

-- Ledger of ingested segments. This is what makes ingest idempotent when the
-- shipper retries after a lost acknowledgement.
CREATE TABLE analytics_segments (
    segment_id   TEXT NOT NULL PRIMARY KEY,
    node_id      TEXT NOT NULL,
    ingested_utc TEXT NOT NULL
);

-- histogram is a serialized LatencyHistogram. Storing the distribution rather
-- than p50/p95/p99 is what lets an hour bucket be the merge of its minutes.
CREATE TABLE analytics_rollups (
    site_runtime_id INTEGER NOT NULL,
    granularity     INTEGER NOT NULL,
    bucket_start    INTEGER NOT NULL,
    requests        INTEGER NOT NULL,
    client_errors   INTEGER NOT NULL,
    server_errors   INTEGER NOT NULL,
    request_bytes   INTEGER NOT NULL,
    response_bytes  INTEGER NOT NULL,
    histogram       BLOB    NOT NULL,
    dropped         INTEGER NOT NULL,
    PRIMARY KEY (site_runtime_id, granularity, bucket_start)
);

-- Distinct client hashes per bucket, for unique-visitor counts. Kept for hour
-- and day granularity only: minute-level uniques are not a number anyone acts
-- on, and storing them would dominate the table. Never contains an IP address.
CREATE TABLE analytics_clients (
    site_runtime_id INTEGER NOT NULL,
    granularity     INTEGER NOT NULL,
    bucket_start    INTEGER NOT NULL,
    client_hash     INTEGER NOT NULL,
    PRIMARY KEY (site_runtime_id, granularity, bucket_start, client_hash)
);

-- Every mutating admin action, including those taken by agents over MCP.
CREATE TABLE audit (
    id          TEXT    NOT NULL PRIMARY KEY,
    ts          INTEGER NOT NULL,
    actor_kind  INTEGER NOT NULL,
    actor_id    TEXT    NOT NULL,
    actor_name  TEXT,
    action      TEXT    NOT NULL,
    target_kind TEXT,
    target_id   TEXT,
    succeeded   INTEGER NOT NULL,
    detail      TEXT
);
CREATE INDEX ix_audit_ts ON audit (ts DESC);
CREATE INDEX ix_audit_target ON audit (target_id, ts DESC);

CREATE TABLE logs (
    id      INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    ts      INTEGER NOT NULL,
    level   INTEGER NOT NULL,
    site_id TEXT,
    node_id TEXT,
    source  TEXT,
    message TEXT    NOT NULL
);
CREATE INDEX ix_logs_ts ON logs (ts DESC);
CREATE INDEX ix_logs_site ON logs (site_id, ts DESC);

CREATE TABLE cluster_settings (
    key   TEXT NOT NULL PRIMARY KEY,
    value TEXT NOT NULL
);
""";

    // Version 2: revocation records backing the CA.
    private const string V2 = """
ALTER TABLE certificates ADD COLUMN revoked_utc TEXT;

CREATE TABLE certificate_revocations (
    serial_number  TEXT    NOT NULL PRIMARY KEY,
    certificate_id TEXT,
    reason         INTEGER NOT NULL,
    revoked_utc    TEXT    NOT NULL,
    expires_utc    TEXT    NOT NULL
);

-- The CRL is rebuilt from "everything not yet expired", on a schedule.
CREATE INDEX ix_certificate_revocations_expiry ON certificate_revocations (expires_utc);
""";

    // Version 3: the registrant account a domain was created under.
    private const string V3 = "ALTER TABLE domains ADD COLUMN account_id TEXT;";

    // Version 4: a kind column on logs, indexed together with the timestamp.
    private const string V4 = """
ALTER TABLE logs ADD COLUMN kind INTEGER NOT NULL DEFAULT 0;
CREATE INDEX ix_logs_kind ON logs (kind, ts DESC);
""";
}
