/*
 * Brings a database up to the table and index layout below and tracks its version as text in
 * schema_meta. Ensure compares the stored version with CurrentVersion. When the stored version is
 * lower, Ensure creates every table, then every index, ignoring failures that look like "already
 * exists", and finally records the version. Existing objects are skipped rather than altered, so a
 * rerun after a partial failure creates only the missing objects. A table that already exists
 * keeps whatever columns it has.
 */
using AlnoVio.Execution;
using AlnoVio.Values;

namespace Elvitia.Mail.Store;

/// <summary>
/// The MailboxStore layout (v6).
/// </summary>
public static class MailboxSchema
{
    /// <summary>
    /// Raising this number makes Ensure run its create pass again on databases stamped with a lower
    /// number; a stored value of 6 or more skips the pass.
    /// </summary>
    public const int CurrentVersion = 6;
    /// <summary>
    /// This is the key of the schema_meta row that holds the version. ReadVersion names the same
    /// key as a literal in its SQL, so the two must stay equal.
    /// </summary>
    public const string VersionKey = "version";

    /// <summary>
    /// When the database is up to date this costs one read of schema_meta and returns. Tables are
    /// created before indexes because each index names a table from the first pass.
    /// </summary>
    public static void Ensure(ElvitiaDatabase db)
    {
        ArgumentNullException.ThrowIfNull(db);
        // A fresh database has no schema_meta table, so ReadVersion yields 0 and the full create
        // pass runs.
        if (ReadVersion(db) >= CurrentVersion) return;

        // Each statement is tried on its own, so one table that already exists does not stop the
        // rest. An error that AlreadyExists does not match propagates and leaves the version
        // unwritten, so the next Ensure starts the pass over.
        foreach (var ddl in Tables)
            try { db.CreateTable(ddl); } catch (Exception ex) when (AlreadyExists(ex)) { }
        foreach (var ddl in Indexes)
            try { db.CreateIndex(ddl); } catch (Exception ex) when (AlreadyExists(ex)) { }
        // The version is written only after every table and index was either created or already
        // existed.
        WriteVersion(db);
    }

    /// <summary>
    /// Returns 0 when the query throws, for example because schema_meta does not exist yet.
    /// </summary>
    internal static int ReadVersion(ElvitiaDatabase db)
    {
        try
        {
            // Text that is not an integer also gives 0, which triggers a full create pass that
            // skips the objects already present.
            return int.TryParse(MailSql.ScalarText(db, "SELECT schema_value FROM schema_meta WHERE schema_key = 'version'"), out var v) ? v : 0;
        }
        catch { return 0; }
    }

    /// <summary>
    /// Uses a select and then an insert or update, because the primary key on schema_key allows one
    /// row per key. The version is stored as decimal text, "6".
    /// </summary>
    private static void WriteVersion(ElvitiaDatabase db)
    {
        var rows = MailSql.Query(db, "SELECT schema_value FROM schema_meta WHERE schema_key = @k",
            MailSql.P(("@k", MailSql.Str(VersionKey))));
        if (rows.Rows.Count == 0)
            MailSql.Exec(db, "INSERT INTO schema_meta (schema_key, schema_value) VALUES (@k, @v)",
                MailSql.P(("@k", MailSql.Str(VersionKey)), ("@v", MailSql.Str(CurrentVersion.ToString()))));
        else
            MailSql.Exec(db, "UPDATE schema_meta SET schema_value = @v WHERE schema_key = @k",
                MailSql.P(("@k", MailSql.Str(VersionKey)), ("@v", MailSql.Str(CurrentVersion.ToString()))));
    }

    /// <summary>
    /// Classifies the error by message text alone: any exception whose message contains "already",
    /// "exists" or "duplicate", in any letter case, counts as an existing object and Ensure
    /// swallows it. Every other exception propagates.
    /// </summary>
    private static bool AlreadyExists(Exception ex)
        => ex.Message.Contains("already", StringComparison.OrdinalIgnoreCase) ||
           ex.Message.Contains("exists", StringComparison.OrdinalIgnoreCase) ||
           ex.Message.Contains("duplicate", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Ensure creates these tables in this order. Timestamps are nvarchar(40) text, flags such as
    /// disabled, has_attachments and revoked are int, and ids are nvarchar(36) with no foreign-key
    /// constraints. The uniqueness rules enforced here are: one mailbox per (local_part, domain),
    /// one mailbox per principal in mailbox_principal, one folder name per parent within a mailbox,
    /// and one calendar event per (mailbox, uid, recurrence_id). The last rule is one domain per
    /// request in mailbox_request_domains, which MailboxRequests.Read relies on when it takes the
    /// first row.
    /// </summary>
    private static readonly string[] Tables =
    [
        """
        CREATE TABLE schema_meta (
            schema_key   nvarchar(64)  NOT NULL PRIMARY KEY,
            schema_value nvarchar(256) NOT NULL
        )
        """,
        """
        CREATE TABLE mailboxes (
            id            nvarchar(36)     NOT NULL PRIMARY KEY,
            local_part    nvarchar(64)     NOT NULL,
            domain        nvarchar(255)    NOT NULL,
            display_name  nvarchar(256)    NULL,
            kind          nvarchar(16)     NOT NULL,
            principal     nvarchar(256)    NOT NULL,
            quota_bytes   bigint           NOT NULL,
            used_bytes    bigint           NOT NULL,
            disabled      int              NOT NULL,
            created_utc   nvarchar(40)     NOT NULL,
            UNIQUE (local_part, domain)
        )
        """,
        """
        CREATE TABLE mailbox_principal (
            principal     nvarchar(256)    NOT NULL PRIMARY KEY,
            mailbox_id    nvarchar(36)     NOT NULL
        )
        """,
        """
        CREATE TABLE mailbox_members (
            mailbox_id    nvarchar(36)     NOT NULL,
            principal     nvarchar(256)    NOT NULL,
            access        nvarchar(16)     NOT NULL,
            created_utc   nvarchar(40)     NOT NULL,
            PRIMARY KEY (mailbox_id, principal)
        )
        """,
        """
        CREATE TABLE aliases (
            address       nvarchar(320)    NOT NULL PRIMARY KEY,
            mailbox_id    nvarchar(36)     NOT NULL
        )
        """,
        """
        CREATE TABLE folders (
            id            nvarchar(36)     NOT NULL PRIMARY KEY,
            mailbox_id    nvarchar(36)     NOT NULL,
            parent_id     nvarchar(36)     NOT NULL,
            well_known    nvarchar(32)     NOT NULL,
            name          nvarchar(256)    NOT NULL,
            unread_count  int              NOT NULL,
            total_count   int              NOT NULL,
            UNIQUE (mailbox_id, parent_id, name)
        )
        """,
        """
        CREATE TABLE folder_well_known (
            mailbox_id    nvarchar(36)     NOT NULL,
            well_known    nvarchar(32)     NOT NULL,
            folder_id     nvarchar(36)     NOT NULL,
            PRIMARY KEY (mailbox_id, well_known)
        )
        """,
        """
        CREATE TABLE threads (
            id            nvarchar(36)     NOT NULL PRIMARY KEY,
            mailbox_id    nvarchar(36)     NOT NULL,
            subject_norm  nvarchar(998)    NOT NULL,
            last_utc      nvarchar(40)     NOT NULL
        )
        """,
        """
        CREATE TABLE messages (
            id                   nvarchar(36)     NOT NULL PRIMARY KEY,
            mailbox_id           nvarchar(36)     NOT NULL,
            folder_id            nvarchar(36)     NOT NULL,
            thread_id            nvarchar(36)     NOT NULL,
            internet_message_id  nvarchar(998)    NULL,
            in_reply_to          nvarchar(998)    NULL,
            date_utc             nvarchar(40)     NOT NULL,
            received_utc         nvarchar(40)     NOT NULL,
            from_addr            nvarchar(320)    NOT NULL,
            from_name            nvarchar(256)    NULL,
            sender_addr          nvarchar(320)    NULL,
            subject              nvarchar(998)    NULL,
            snippet              nvarchar(256)    NULL,
            size_bytes           int              NOT NULL,
            has_attachments      int              NOT NULL,
            importance           int              NOT NULL,
            flags                int              NOT NULL,
            envelope_from        nvarchar(320)    NULL,
            raw_blob_id          nvarchar(64)     NULL,
            change_seq           bigint           NOT NULL
        )
        """,
        """
        CREATE TABLE recipients (
            message_id    nvarchar(36)     NOT NULL,
            kind          nvarchar(8)      NOT NULL,
            address       nvarchar(320)    NOT NULL,
            display_name  nvarchar(256)    NULL,
            PRIMARY KEY (message_id, kind, address)
        )
        """,
        """
        CREATE TABLE bodies (
            message_id    nvarchar(36)     NOT NULL PRIMARY KEY,
            text_plain    nvarchar(4000)   NULL,
            text_html     nvarchar(4000)   NULL
        )
        """,
        """
        CREATE TABLE attachments (
            id            nvarchar(36)     NOT NULL PRIMARY KEY,
            message_id    nvarchar(36)     NOT NULL,
            name          nvarchar(256)    NOT NULL,
            content_type  nvarchar(127)    NOT NULL,
            size_bytes    int              NOT NULL,
            content_id    nvarchar(256)    NULL,
            is_inline     int              NOT NULL,
            blob_id       nvarchar(64)     NOT NULL
        )
        """,
        """
        CREATE TABLE blobs (
            id            nvarchar(64)     NOT NULL PRIMARY KEY,
            size_bytes    bigint           NOT NULL,
            path          nvarchar(512)    NOT NULL,
            created_utc   nvarchar(40)     NOT NULL,
            ref_count     int              NOT NULL
        )
        """,
        """
        CREATE TABLE search_tokens (
            mailbox_id    nvarchar(36)     NOT NULL,
            message_id    nvarchar(36)     NOT NULL,
            token         nvarchar(64)     NOT NULL,
            PRIMARY KEY (mailbox_id, token, message_id)
        )
        """,
        """
        CREATE TABLE send_queue (
            id              nvarchar(36)     NOT NULL PRIMARY KEY,
            mailbox_id      nvarchar(36)     NOT NULL,
            message_id      nvarchar(36)     NOT NULL,
            envelope_from   nvarchar(320)    NOT NULL,
            envelope_to     nvarchar(320)    NOT NULL,
            state           nvarchar(16)     NOT NULL,
            attempts        int              NOT NULL,
            next_attempt    nvarchar(40)     NOT NULL,
            last_error      nvarchar(512)    NULL,
            remote_mx       nvarchar(255)    NULL,
            smtp_code       int              NULL,
            created_utc     nvarchar(40)     NOT NULL,
            updated_utc     nvarchar(40)     NOT NULL
        )
        """,
        """
        CREATE TABLE delivery_events (
            id            nvarchar(36)     NOT NULL PRIMARY KEY,
            queue_id      nvarchar(36)     NOT NULL,
            at_utc        nvarchar(40)     NOT NULL,
            event         nvarchar(16)     NOT NULL,
            remote_mx     nvarchar(255)    NULL,
            smtp_code     int              NULL,
            diagnostic    nvarchar(1024)   NULL
        )
        """,
        """
        CREATE TABLE inbound_dupes (
            mailbox_id           nvarchar(36)     NOT NULL,
            internet_message_id  nvarchar(998)    NOT NULL,
            received_utc         nvarchar(40)     NOT NULL,
            PRIMARY KEY (mailbox_id, internet_message_id)
        )
        """,
        """
        CREATE TABLE change_log (
            mailbox_id    nvarchar(36)     NOT NULL,
            seq           bigint           NOT NULL,
            resource      nvarchar(16)     NOT NULL,
            resource_id   nvarchar(36)     NOT NULL,
            op            nvarchar(8)      NOT NULL,
            at_utc        nvarchar(40)     NOT NULL,
            PRIMARY KEY (mailbox_id, seq)
        )
        """,
        """
        CREATE TABLE calendar_events (
            id                nvarchar(36)     NOT NULL PRIMARY KEY,
            mailbox_id        nvarchar(36)     NOT NULL,
            uid               nvarchar(256)    NOT NULL,
            recurrence_id     nvarchar(40)     NOT NULL,
            summary           nvarchar(998)    NULL,
            dtstart_utc       nvarchar(40)     NOT NULL,
            dtend_utc         nvarchar(40)     NOT NULL,
            all_day           int              NOT NULL,
            status            nvarchar(16)     NOT NULL,
            my_partstat       nvarchar(16)     NOT NULL,
            organizer_addr    nvarchar(320)    NULL,
            rrule             nvarchar(512)    NOT NULL,
            sequence          int              NOT NULL,
            source_message_id nvarchar(36)     NOT NULL,
            ical_blob_id      nvarchar(64)     NOT NULL,
            change_seq        bigint           NOT NULL,
            updated_utc       nvarchar(40)     NOT NULL,
            UNIQUE (mailbox_id, uid, recurrence_id)
        )
        """,
        """
        CREATE TABLE calendar_attendees (
            event_id      nvarchar(36)     NOT NULL,
            address       nvarchar(320)    NOT NULL,
            display_name  nvarchar(256)    NULL,
            partstat      nvarchar(16)     NOT NULL,
            attendee_role nvarchar(16)     NOT NULL,
            PRIMARY KEY (event_id, address)
        )
        """,
        """
        CREATE TABLE mailbox_send_policy (
            mailbox_id    nvarchar(36)     NOT NULL PRIMARY KEY,
            mode          nvarchar(16)     NOT NULL
        )
        """,
        """
        CREATE TABLE mailbox_send_allowlist (
            mailbox_id    nvarchar(36)     NOT NULL,
            address       nvarchar(320)    NOT NULL,
            created_utc   nvarchar(40)     NOT NULL,
            PRIMARY KEY (mailbox_id, address)
        )
        """,
        """
        CREATE TABLE mailbox_requests (
            id            nvarchar(36)     NOT NULL PRIMARY KEY,
            principal     nvarchar(256)    NOT NULL,
            local_part    nvarchar(64)     NOT NULL,
            display_name  nvarchar(256)    NULL,
            status        nvarchar(16)     NOT NULL,
            created_utc   nvarchar(40)     NOT NULL,
            decided_utc   nvarchar(40)     NULL
        )
        """,
        """
        CREATE TABLE mailbox_request_domains (
            request_id    nvarchar(36)     NOT NULL PRIMARY KEY,
            domain        nvarchar(255)    NOT NULL
        )
        """,
        """
        CREATE TABLE mail_domains (
            domain        nvarchar(255)    NOT NULL PRIMARY KEY,
            account_id    nvarchar(64)     NOT NULL,
            created_utc   nvarchar(40)     NOT NULL
        )
        """,
        """
        CREATE TABLE mail_tokens (
            id              nvarchar(36)     NOT NULL PRIMARY KEY,
            token_hash      nvarchar(64)     NOT NULL,
            display_prefix  nvarchar(32)     NOT NULL,
            principal       nvarchar(256)    NOT NULL,
            account_id      nvarchar(64)     NULL,
            created_utc     nvarchar(40)     NOT NULL,
            revoked         int              NOT NULL
        )
        """,
        """
        CREATE TABLE mail_admins (
            email           nvarchar(320)    NOT NULL PRIMARY KEY,
            created_utc     nvarchar(40)     NOT NULL
        )
        """
    ];

    /// <summary>
    /// These secondary indexes are created after all the tables. Each one lists its columns in the
    /// order that lookups filter on them; send_queue_due, for example, leads with state and then
    /// next_attempt. mail_tokens_hash is unique, so inserting a second mail_tokens row with an
    /// existing token_hash fails. search_tokens needs no index here because its primary key already
    /// begins with (mailbox_id, token), the pair that MailboxSearch filters on.
    /// </summary>
    private static readonly string[] Indexes =
    [
        "CREATE INDEX messages_folder_date ON messages (mailbox_id, folder_id, date_utc)",
        "CREATE INDEX messages_msgid ON messages (mailbox_id, internet_message_id)",
        "CREATE INDEX messages_change ON messages (mailbox_id, change_seq)",
        "CREATE INDEX send_queue_due ON send_queue (state, next_attempt)",
        "CREATE INDEX calendar_events_window ON calendar_events (mailbox_id, dtstart_utc, dtend_utc)",
        "CREATE INDEX mail_domains_account ON mail_domains (account_id)",
        "CREATE UNIQUE INDEX mail_tokens_hash ON mail_tokens (token_hash)"
    ];
}
