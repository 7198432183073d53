/*
 * Brings an AlnoVio database up to the schema version this build writes. It reads the stored
 * version from the cluster_settings row keyed 'schema.version'. Ensure then works in a fixed
 * order: it drops stores whose shape changed for that version, creates every table and collection
 * from the four DDL arrays while ignoring ones already present, seeds the alias counters on a
 * first run, adds columns from later versions, and writes CurrentVersion back. Once that row holds
 * CurrentVersion, later calls return right after reading it.
 */
using AlnoVio.Execution;

namespace Elvitia.Srv.Data.AlnoVio;

/// <summary>
/// Creates the AlnoVio-backed control-plane schema on first use and performs incremental upgrades for
/// databases that were created by earlier builds: the structured tables, the entity collections
/// (<c>sites</c>, <c>nodes</c>) and the document bags (<c>kv_documents</c>).
/// </summary>
internal static class AlnoVioSchema
{
    /// <summary>
    /// The schema version this build writes. Bumped when a stored shape changes incompatibly:
    /// 6 → domain account, 8 → log kind.
    /// </summary>
    public const int CurrentVersion = 8;

    /// <summary>
    /// The steps depend on their order: the drops come before the creates that rebuild those
    /// stores, and the seeding and ALTERs need the tables that the creates produce. Worked case for
    /// a version 4 database: the analytics drop is skipped because it needs exactly 3; sites, nodes
    /// and certificates are dropped and recreated; no seeding runs; account_id and kind are both
    /// added; and the row is updated to 8.
    /// </summary>
    public static void Ensure(ElvitiaDatabase db)
    {
        ArgumentNullException.ThrowIfNull(db);

        // A missing setting row (or an empty database) reads as version 0 and falls through to first-run seeding.
        long current;
        try
        {
            // setting_value is an nvarchar column, so the stored text is cast to bigint before it
            // is compared with CurrentVersion.
            current = AlnoVioSql.ScalarInt64(db, "SELECT CAST(setting_value AS bigint) FROM cluster_settings WHERE setting_key = 'schema.version'", 0);
        }
        catch
        {
            // Every exception lands here, including the one raised when cluster_settings has not
            // been created yet. A failed read on an existing database is therefore also handled as
            // a first run, so creates, seeding and ALTERs all run.
            current = 0;
        }

        // A database at or above this build's version, including one written by a newer build, is
        // left untouched.
        if (current >= CurrentVersion)
        {
            return;
        }

        // Stores from older versions whose shape changed are dropped and recreated below:
        // v3 drops the analytics tables, v1 to v4 drop the sites, nodes and certificates.
        if (current >= 3 && current < 4)
        {
            // Only a database at exactly version 3 takes this branch. analytics_reports is dropped
            // in both its TABLE and COLLECTION form, and the create loop below rebuilds what was
            // dropped.
            DropIfExists(db,
                "DROP TABLE IF EXISTS analytics_buckets", "DROP TABLE IF EXISTS analytics_clients",
                "DROP TABLE IF EXISTS analytics_segments", "DROP TABLE IF EXISTS analytics_reports", "DROP COLLECTION IF EXISTS analytics_reports");
        }

        if (current >= 1 && current < 5)
        {
            // Version 0 is excluded because nothing is stored yet. The dropped collections and the
            // certificates table come back from the create loop that follows.
            DropIfExists(db, "DROP TABLE IF EXISTS sites", "DROP COLLECTION IF EXISTS sites",
                "DROP TABLE IF EXISTS nodes", "DROP COLLECTION IF EXISTS nodes", "DROP TABLE IF EXISTS certificates");
        }

        // Every statement runs on every upgrade, not only on a first run, so a table added to an
        // array is also created for existing databases.
        foreach (var ddl in AllDdl)
        {
            try
            {
                // Errors are matched by message text, case-insensitively: a message containing
                // 'already', 'exists' or 'duplicate' counts as an existing object and is skipped.
                // Any other error propagates and stops Ensure before the version is written.
                db.CreateTable(ddl);
            }
            catch (Exception ex) when (ex.Message.Contains("already", StringComparison.OrdinalIgnoreCase) || ex.Message.Contains("exists", StringComparison.OrdinalIgnoreCase) || ex.Message.Contains("duplicate", StringComparison.OrdinalIgnoreCase))
            {
                // Already present.
            }
        }

        // Runs only when the version read as 0, which is also the result of a failed read. 'site'
        // and 'binding' are the kinds AlnoVioSiteStore passes to NextAlias.
        if (current < 1)
        {
            SeedAlias(db, "site");
            SeedAlias(db, "binding");
            SeedAlias(db, "node");
        }

        // In-place upgrades. A column that the CREATE above already produced is treated as a no-op.
        if (current < 6)
        {
            // A fresh database already gets account_id from the domains CREATE. On version 0 this
            // ALTER therefore fails with a duplicate-column error, which TryAddColumn swallows,
            // and the column is only really added where domains predates it.
            TryAddColumn(db, "ALTER TABLE domains ADD account_id nvarchar(64)");
        }

        if (current < 8)
        {
            // Same pattern for logs.kind: every version below 8 attempts the ALTER, and where logs
            // was just created with kind, the error is ignored.
            TryAddColumn(db, "ALTER TABLE logs ADD kind int");
        }

        // INSERT or UPDATE is chosen by checking for the row first, since a database treated as
        // version 0 has no version row. In both branches the value is written as text, e.g. '8',
        // and read back through the CAST above.
        if (AlnoVioSql.Query(db, "SELECT setting_value FROM cluster_settings WHERE setting_key = 'schema.version'").Rows.Count == 0)
        {
            AlnoVioSql.Exec(db, "INSERT INTO cluster_settings (setting_key, setting_value) VALUES (@k, @v)",
                AlnoVioSql.P(("@k", AlnoVioSql.Str("schema.version")), ("@v", AlnoVioSql.Str(CurrentVersion.ToString()))));
        }
        else
        {
            AlnoVioSql.Exec(db, "UPDATE cluster_settings SET setting_value = @v WHERE setting_key = @k",
                AlnoVioSql.P(("@k", AlnoVioSql.Str("schema.version")), ("@v", AlnoVioSql.Str(CurrentVersion.ToString()))));
        }
    }

    /// <summary>Adds a column for an in-place upgrade, treating an already-present column as a no-op.</summary>
    private static void TryAddColumn(ElvitiaDatabase db, string ddl)
    {
        // Only the two listed message fragments are tolerated; any other failure propagates to
        // Ensure.
        try
        {
            AlnoVioSql.Exec(db, ddl);
        }
        catch (Exception ex) when (ex.Message.Contains("already has a column named", StringComparison.OrdinalIgnoreCase) || ex.Message.Contains("duplicate column", StringComparison.OrdinalIgnoreCase))
        {
        }
    }

    /// <summary>
    /// Each statement is tried on its own and every exception is discarded, so one failing
    /// statement does not stop the remaining drops, and Ensure always goes on to the create loop.
    /// </summary>
    private static void DropIfExists(ElvitiaDatabase db, params string[] statements)
    {
        foreach (var ddl in statements)
        {
            try { db.Drop(ddl); } catch { }
        }
    }

    /// <summary>
    /// Inserts a counter row for the kind starting at next = 1 unless one already exists, so
    /// rerunning it leaves an existing counter's value unchanged.
    /// </summary>
    private static void SeedAlias(ElvitiaDatabase db, string kind)
    {
        if (AlnoVioSql.Query(db, "SELECT \"next\" FROM alias_sequence WHERE kind = @kind",
                AlnoVioSql.P(("@kind", AlnoVioSql.Str(kind)))).Rows.Count == 0)
        {
            AlnoVioSql.Exec(db, "INSERT INTO alias_sequence (kind, next) VALUES (@kind, @next)",
                AlnoVioSql.P(("@kind", AlnoVioSql.Str(kind)), ("@next", AlnoVioSql.Int(1))));
        }
    }

    /// <summary>
    /// An expression-bodied property, so each access builds a new lazy concatenation of the four
    /// arrays; this order is the order in which Ensure creates them.
    /// </summary>
    private static IEnumerable<string> AllDdl => TablesCore.Concat(CollectionsEntities).Concat(TablesOperational).Concat(TablesAnalytics);

    // ------------------------------------------------------------------ AlnoVio SQL DDL (multi-line statements)

    private static readonly string[] TablesCore =
    [
        // Cluster settings and per-kind alias counters for the stable runtime aliases.
        """
        CREATE TABLE cluster_settings (
            setting_key   nvarchar(128) NOT NULL PRIMARY KEY,
            setting_value nvarchar(4000) NOT NULL
        )
        """,
        """
        CREATE TABLE alias_sequence (
            kind nvarchar(32) NOT NULL PRIMARY KEY,
            next int NOT NULL
        )
        """,
        """
        CREATE TABLE site_bindings (
            site_id     nvarchar(64)  NOT NULL,
            host        nvarchar(256) NOT NULL,
            path_prefix nvarchar(256) NOT NULL,
            runtime_id  int NOT NULL
        )
        """,
        """
        CREATE TABLE users (
            id                  nvarchar(64) NOT NULL PRIMARY KEY,
            fenvinor_user_id    nvarchar(128) NOT NULL,
            fenvinor_account_id nvarchar(128) NULL,
            email               nvarchar(320) NOT NULL,
            display_name        nvarchar(256) NULL,
            is_active           int NOT NULL,
            created_utc         nvarchar(40) NOT NULL,
            last_seen_utc       nvarchar(40) NULL
        )
        """,
        """
        CREATE TABLE roles (
            id          nvarchar(64) NOT NULL PRIMARY KEY,
            name        nvarchar(128) NOT NULL,
            description nvarchar(512) NULL,
            permissions bigint NOT NULL,
            is_builtin  int NOT NULL
        )
        """,
        """
        CREATE TABLE role_assignments (
            id             nvarchar(64) NOT NULL PRIMARY KEY,
            principal_id   nvarchar(64) NOT NULL,
            principal_kind int NOT NULL,
            role_id        nvarchar(64) NOT NULL,
            site_id        nvarchar(64) NULL,
            created_utc    nvarchar(40) NOT NULL,
            created_by     nvarchar(64) NULL
        )
        """,
        """
        CREATE TABLE api_tokens (
            id            nvarchar(64) NOT NULL PRIMARY KEY,
            name          nvarchar(128) NOT NULL,
            prefix        nvarchar(32) NOT NULL,
            hash          nvarchar(128) NOT NULL,
            owner_user_id nvarchar(64) NOT NULL,
            role_id       nvarchar(64) NOT NULL,
            site_id       nvarchar(64) NULL,
            kind          int NOT NULL,
            created_utc   nvarchar(40) NOT NULL,
            expires_utc   nvarchar(40) NULL,
            last_used_utc nvarchar(40) NULL,
            revoked       int NOT NULL
        )
        """,
        """
        CREATE TABLE kv_documents (
            bag_name     nvarchar(64) NOT NULL,
            id           nvarchar(128) NOT NULL,
            payload_json nvarchar(4000) NOT NULL
        )
        """,
    ];

    /// <summary>
    /// AlnoVioSiteStore.Write fills the scalar columns and the document from the same Site.
    /// </summary>
    private static readonly string[] CollectionsEntities =
    [
        // Sites and nodes live as collection documents; the scalar columns carry the queryable fields.
        """
        CREATE COLLECTION sites (
            id            nvarchar(64)  NOT NULL PRIMARY KEY,
            slug          nvarchar(128) NOT NULL,
            name          nvarchar(256) NOT NULL,
            runtime_id    int NOT NULL,
            desired_state int NOT NULL,
            created_utc   nvarchar(40)  NOT NULL,
            updated_utc   nvarchar(40)  NOT NULL,
            DOCUMENT doc
        )
        """,
        """
        CREATE COLLECTION nodes (
            id            nvarchar(64) NOT NULL PRIMARY KEY,
            runtime_id    int NOT NULL,
            last_seen_utc nvarchar(40) NOT NULL,
            DOCUMENT doc
        )
        """,
    ];

    /// <summary>
    /// domains already declares account_id and logs declares kind, so the later ALTERs only add
    /// columns to tables created before those columns existed. certificates is among the stores
    /// dropped for versions 1 to 4 and rebuilt from this definition.
    /// </summary>
    private static readonly string[] TablesOperational =
    [
        // Certificate inventory, domains, provider secrets, bundles, audit and logs.
        """
        CREATE TABLE certificates (
            id               nvarchar(64) NOT NULL PRIMARY KEY,
            thumbprint       nvarchar(128) NOT NULL,
            source           int NOT NULL,
            not_before_utc   nvarchar(40) NOT NULL,
            not_after_utc    nvarchar(40) NOT NULL,
            revoked_utc      nvarchar(40) NULL,
            pkcs12_protected varbinary(8000) NOT NULL,
            password_protected varbinary(512) NULL
        )
        """,
        """
        CREATE TABLE certificate_subjects (
            certificate_id nvarchar(64) NOT NULL,
            subject_name   nvarchar(256) NOT NULL
        )
        """,
        """
        CREATE TABLE certificate_revocations (
            serial_number   nvarchar(128) NOT NULL PRIMARY KEY,
            certificate_id  nvarchar(64) NULL,
            revoked_utc     nvarchar(40) NOT NULL,
            reason          nvarchar(256) NULL,
            not_after_utc   nvarchar(40) NOT NULL
        )
        """,
        """
        CREATE TABLE acme_state (
            setting_key   nvarchar(128) NOT NULL PRIMARY KEY,
            setting_value nvarchar(4000) NOT NULL
        )
        """,
        """
        CREATE TABLE domains (
            id                 nvarchar(64) NOT NULL PRIMARY KEY,
            name               nvarchar(256) NOT NULL,
            registrar_provider nvarchar(64) NULL,
            dns_provider       nvarchar(64) NULL,
            status             int NOT NULL,
            expires_utc        nvarchar(40) NULL,
            auto_renew         int NOT NULL,
            nameservers        nvarchar(1000) NOT NULL,
            site_id            nvarchar(64) NULL,
            account_id         nvarchar(64) NULL,
            created_utc        nvarchar(40) NOT NULL,
            last_checked_utc   nvarchar(40) NULL
        )
        """,
        """
        CREATE TABLE provider_secrets (
            provider      nvarchar(64) NOT NULL,
            secret_key    nvarchar(128) NOT NULL,
            secret_value  nvarchar(4000) NOT NULL
        )
        """,
        """
        CREATE TABLE bundles (
            id           nvarchar(64) NOT NULL PRIMARY KEY,
            site_id      nvarchar(64) NOT NULL,
            kind         int NOT NULL,
            hash         nvarchar(128) NOT NULL,
            size_bytes   bigint NOT NULL,
            storage_path nvarchar(512) NOT NULL,
            version      int NOT NULL,
            notes        nvarchar(512) NULL,
            uploaded_by  nvarchar(128) NULL,
            created_utc  nvarchar(40) NOT NULL,
            is_active    int NOT NULL
        )
        """,
        """
        CREATE TABLE audit (
            id           nvarchar(64) NOT NULL PRIMARY KEY,
            ts_ms        bigint NOT NULL,
            actor_kind   int NOT NULL,
            actor_id     nvarchar(64) NOT NULL,
            actor_name   nvarchar(256) NULL,
            action       nvarchar(128) NOT NULL,
            target_kind  nvarchar(64) NULL,
            target_id    nvarchar(128) NULL,
            succeeded    int NOT NULL,
            detail       nvarchar(2000) NULL
        )
        """,
        """
        CREATE TABLE logs (
            id        nvarchar(64) NOT NULL PRIMARY KEY,
            ts_ms     bigint NOT NULL,
            level     int NOT NULL,
            kind      int NOT NULL,
            site_id   nvarchar(64) NULL,
            node_id   nvarchar(64) NULL,
            source    nvarchar(128) NULL,
            message   nvarchar(2000) NOT NULL
        )
        """,
    ];

    /// <summary>
    /// analytics_buckets holds one row per (site_runtime_id, granularity, bucket_start) through its
    /// composite primary key. The segments, buckets, clients and reports tables are the ones
    /// dropped for a version 3 database.
    /// </summary>
    private static readonly string[] TablesAnalytics =
    [
        // Tables for the analytics ingest.
        """
        CREATE TABLE analytics_segments (
            segment_id   nvarchar(128) NOT NULL PRIMARY KEY,
            node_id      nvarchar(64) NOT NULL,
            ingested_utc nvarchar(40) NOT NULL
        )
        """,
        """
        CREATE TABLE analytics_buckets (
            site_runtime_id int    NOT NULL,
            granularity     int    NOT NULL,
            bucket_start    bigint NOT NULL,
            requests        bigint NOT NULL,
            client_errors   bigint NOT NULL,
            server_errors   bigint NOT NULL,
            request_bytes   bigint NOT NULL,
            response_bytes  bigint NOT NULL,
            dropped         bigint NOT NULL,
            histogram       varbinary(4000) NOT NULL,
            PRIMARY KEY (site_runtime_id, granularity, bucket_start)
        )
        """,
        """
        CREATE TABLE analytics_clients (
            client_key      nvarchar(160) NOT NULL PRIMARY KEY,
            site_runtime_id int NOT NULL,
            granularity     int NOT NULL,
            bucket_start    bigint NOT NULL,
            client_hash     bigint NOT NULL
        )
        """,
        """
        CREATE TABLE analytics_reports (
            report_key   nvarchar(128) NOT NULL PRIMARY KEY,
            report_kind  nvarchar(32) NOT NULL,
            payload_json nvarchar(4000) NOT NULL,
            updated_utc  nvarchar(40) NOT NULL
        )
        """,
    ];
}
