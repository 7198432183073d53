/*
 * Creates, updates and removes mailboxes directly through MailSql statements. Both creators first
 * refuse an address an alias already holds, then insert the mailbox row and its membership rows,
 * and call SeedFolders last; personal creation also refuses a principal that already has a
 * mailbox. Local parts and domains are trimmed and lowercased before they are stored or matched.
 * Delete clears every table keyed by the mailbox inside one transaction, children before parents.
 * It collects freed blobs in a list that is handed to MailboxAttachments.DeleteFreed only after
 * the commit, and removes the address's tokens last.
 */
using AlnoVio.Execution;
using AlnoVio.Values;

namespace Elvitia.Mail.Store;

/// <summary>
/// Creation and destruction of mailboxes.
/// </summary>
public static class MailboxProvisioner
{
    /// <summary>
    /// Per-mailbox storage allowance, in bytes. One gigabyte.
    /// </summary>
    public const long DefaultQuotaBytes = 1024L * 1024 * 1024;

    /// <summary>
    /// Returns the new mailbox id, a fresh GUID string. The kind argument only feeds
    /// MailboxAllowlist.IsBot, so every caller ends up with either "bot" or "personal" stored,
    /// whatever text it passed.
    /// </summary>
    public static string CreatePersonal(
        ElvitiaDatabase db, string localPart, string domain,
        string displayName, string principal, DateTimeOffset now,
        string kind = "personal")
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentException.ThrowIfNullOrWhiteSpace(localPart);
        ArgumentException.ThrowIfNullOrWhiteSpace(domain);
        ArgumentException.ThrowIfNullOrWhiteSpace(principal);

        // An account bot gets kind='bot' and allowlist mode from birth.
        var normalized = MailboxAllowlist.IsBot(kind, principal) ? "bot" : "personal";
        // An alias with the same address as this primary would be dead mail
        // at creation; the admin creating the mailbox is the one who hears it.
        MailboxAliases.RefuseOccupied(db, localPart.Trim().ToLowerInvariant()
            + "@" + domain.Trim().ToLowerInvariant(), exceptMailboxId: null);

        // One principal — one personal box. Binding the account to a second
        // address would split its mail in two.
        var existing = MailSql.Query(db,
            "SELECT mailbox_id FROM mailbox_principal WHERE principal = @p",
            MailSql.P(("@p", MailSql.Str(principal))));
        // The principal is already bound. Throwing here, before any insert, leaves the database
        // untouched.
        if (existing.Rows.Count > 0)
        {
            throw new InvalidOperationException(
                "A personal mailbox already exists for this principal.");
        }

        var id = Guid.NewGuid().ToString();
        // The "o" format of a UTC DateTime is fixed-width ISO 8601 ending in Z, so these stored
        // strings sort chronologically as plain text.
        var utc = now.UtcDateTime.ToString("o");

        // used_bytes and disabled start at 0, and quota_bytes starts at DefaultQuotaBytes, which
        // is 1073741824.
        MailSql.Exec(db,
            "INSERT INTO mailboxes\n" +
            "    (id, local_part, domain, display_name, kind, principal, " +
            "quota_bytes, used_bytes, disabled, created_utc)\n" +
            "VALUES\n" +
            "    (@id, @local, @domain, @name, @kind, @principal, " +
            "@quota, 0, 0, @utc)",
            MailSql.P(
                ("@id", MailSql.Str(id)),
                ("@local", MailSql.Str(localPart.Trim().ToLowerInvariant())),
                ("@domain", MailSql.Str(domain.Trim().ToLowerInvariant())),
                ("@name", MailSql.Str(displayName)),
                ("@kind", MailSql.Str(normalized)),
                ("@principal", MailSql.Str(principal)),
                ("@quota", ElvitiaValue.FromInt64(DefaultQuotaBytes)),
                ("@utc", MailSql.Str(utc))));

        // This is the row the duplicate-principal query above reads, so a second CreatePersonal
        // for the same principal is refused from now on.
        MailSql.Exec(db,
            "INSERT INTO mailbox_principal (principal, mailbox_id) VALUES (@p, @id)",
            MailSql.P(("@p", MailSql.Str(principal)), ("@id", MailSql.Str(id))));

        // The creating principal becomes the sole owner member of its personal mailbox.
        MailSql.Exec(db,
            "INSERT INTO mailbox_members (mailbox_id, principal, access, created_utc) " +
            "VALUES (@id, @p, 'owner', @utc)",
            MailSql.P(
                ("@id", MailSql.Str(id)),
                ("@p", MailSql.Str(principal)),
                ("@utc", MailSql.Str(utc))));

        // Folders are seeded only once the mailbox row exists, under the new id.
        SeedFolders(db, id);

        // A bot's mailbox starts in allowlist mode.
        if (string.Equals(normalized, "bot", StringComparison.OrdinalIgnoreCase))
        {
            // normalized is only ever the lowercase "bot" or "personal", so this branch runs
            // exactly when IsBot returned true.
            MailboxAllowlist.SetMode(db, id, "allowlist");
        }

        return id;
    }

    /// <summary>
    /// Stores kind 'shared' and an empty principal column. No mailbox_principal row is written, so
    /// the one-box-per-principal rule does not cover shared boxes. Each member entry gets its own
    /// insert, exactly as given.
    /// </summary>
    public static string CreateShared(
        ElvitiaDatabase db, string localPart, string domain, string displayName,
        IReadOnlyList<(string Principal, MailboxAccess Access)> members, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentException.ThrowIfNullOrWhiteSpace(localPart);
        ArgumentException.ThrowIfNullOrWhiteSpace(domain);
        ArgumentNullException.ThrowIfNull(members);

        // An empty members list also fails here, because Any returns false on it.
        if (!members.Any(m => m.Access == MailboxAccess.Owner))
        {
            throw new InvalidOperationException(
                "A shared mailbox needs at least one owner.");
        }

        MailboxAliases.RefuseOccupied(db, localPart.Trim().ToLowerInvariant()
            + "@" + domain.Trim().ToLowerInvariant(), exceptMailboxId: null);

        // The owner check and the alias check both run before this id is generated, so a refused
        // call inserts nothing.
        var id = Guid.NewGuid().ToString();
        var utc = now.UtcDateTime.ToString("o");

        MailSql.Exec(db,
            "INSERT INTO mailboxes\n" +
            "    (id, local_part, domain, display_name, kind, principal, " +
            "quota_bytes, used_bytes, disabled, created_utc)\n" +
            "VALUES\n" +
            "    (@id, @local, @domain, @name, 'shared', '', " +
            "@quota, 0, 0, @utc)",
            MailSql.P(
                ("@id", MailSql.Str(id)),
                ("@local", MailSql.Str(localPart.Trim().ToLowerInvariant())),
                ("@domain", MailSql.Str(domain.Trim().ToLowerInvariant())),
                ("@name", MailSql.Str(displayName)),
                ("@quota", ElvitiaValue.FromInt64(DefaultQuotaBytes)),
                ("@utc", MailSql.Str(utc))));

        // Access is stored in the text form that MailboxAcl.Format produces, for example Owner
        // becomes whatever Format returns for it.
        foreach (var (principal, access) in members)
        {
            MailSql.Exec(db,
                "INSERT INTO mailbox_members (mailbox_id, principal, access, created_utc) " +
                "VALUES (@id, @p, @a, @utc)",
                MailSql.P(
                    ("@id", MailSql.Str(id)),
                    ("@p", MailSql.Str(principal)),
                    ("@a", MailSql.Str(MailboxAcl.Format(access))),
                    ("@utc", MailSql.Str(utc))));
        }

        SeedFolders(db, id);
        return id;
    }

    /// <summary>
    /// The name is trimmed before it is stored. An unknown mailboxId updates zero rows and raises
    /// no error.
    /// </summary>
    public static void SetDisplayName(
        ElvitiaDatabase db, string mailboxId, string displayName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(mailboxId);

        MailSql.Exec(db,
            "UPDATE mailboxes SET display_name = @n WHERE id = @id",
            MailSql.P(("@n", MailSql.Str(displayName.Trim())),
                      ("@id", MailSql.Str(mailboxId))));
    }

    /// <summary>
    /// Disable or enable a mailbox. Enabling is refused while
    /// MailDomains.RefuseEnable objects to its domain. Disabling is always allowed.
    /// </summary>
    public static void SetDisabled(ElvitiaDatabase db, string mailboxId, bool disabled)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(mailboxId);

        // Only enabling needs the domain lookup. Disabling goes straight to the update.
        if (!disabled)
        {
            var row = MailSql.Query(db,
                "SELECT domain FROM mailboxes WHERE id = @id",
                MailSql.P(("@id", MailSql.Str(mailboxId))));
            if (row.Rows.Count == 0)
            {
                throw new InvalidOperationException("Mailbox not found.");
            }
            // RefuseEnable returns null to allow the change. Any other value is a message, and it
            // becomes the exception text.
            var refusal = MailDomains.RefuseEnable(db, row.Rows[0][0].AsString);
            if (refusal is not null)
            {
                throw new InvalidOperationException(refusal);
            }
        }

        // The flag is stored as integer 1 for disabled and 0 for enabled.
        MailSql.Exec(db,
            "UPDATE mailboxes SET disabled = @d WHERE id = @id",
            MailSql.P(
                ("@d", MailSql.Int(disabled ? 1 : 0)),
                ("@id", MailSql.Str(mailboxId))));
    }

    /// <summary>
    /// Disable every mailbox on a domain.
    /// </summary>
    public static void DisableByDomain(ElvitiaDatabase db, string domain)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(domain);

        // The domain is normalized the same way creation normalized it, so mixed-case input still
        // matches the stored rows.
        MailSql.Exec(db,
            "UPDATE mailboxes SET disabled = 1 WHERE domain = @d",
            MailSql.P(("@d", MailSql.Str(domain.Trim().ToLowerInvariant()))));
    }

    /// <summary>
    /// Remove a mailbox and everything owned by it.
    /// </summary>
    public static void Delete(
        ElvitiaDatabase db, string mailboxId, string blobsDirectory)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentException.ThrowIfNullOrWhiteSpace(mailboxId);
        ArgumentException.ThrowIfNullOrWhiteSpace(blobsDirectory);

        // A missing mailbox makes Delete return without error, so repeated calls are harmless. The
        // address is read now because the token cleanup after the commit needs it once the row is
        // gone.
        var boxExists = MailSql.Query(db,
            "SELECT local_part, domain FROM mailboxes WHERE id = @id",
            MailSql.P(("@id", MailSql.Str(mailboxId))));
        if (boxExists.Rows.Count == 0)
        {
            return;
        }
        var address = boxExists.Rows[0][0].AsString + "@" + boxExists.Rows[0][1].AsString;

        // Every delete below passes tx, so the removals are committed together at tx.Commit.
        using var tx = db.BeginTransaction(false);
        // MailboxAttachments.PurgeForMessage and Release append (Id, Path) pairs here. The files
        // are only handed to DeleteFreed after the commit.
        var freed = new List<(string Id, string Path)>();

        var msgs = MailSql.Query(db, tx,
            "SELECT id FROM messages WHERE mailbox_id = @m",
            MailSql.P(("@m", MailSql.Str(mailboxId))));

        foreach (var row in msgs.Rows)
        {
            var msgId = row[0].AsString;

            // Attachments and the raw message blob are released first.
            MailboxAttachments.PurgeForMessage(db, tx, msgId, blobsDirectory, freed);
            // Each message's raw blob id is read separately, and only a non-null id is released.
            var raw = MailSql.Query(db, tx,
                "SELECT raw_blob_id FROM messages WHERE id = @id",
                MailSql.P(("@id", MailSql.Str(msgId))));
            if (raw.Rows.Count > 0 && !raw.Rows[0][0].IsNullLike)
            {
                MailboxAttachments.Release(db, tx, raw.Rows[0][0].AsString, blobsDirectory, freed);
            }

            MailSql.Exec(db, tx,
                "DELETE FROM recipients WHERE message_id = @id",
                MailSql.P(("@id", MailSql.Str(msgId))));
            MailSql.Exec(db, tx,
                "DELETE FROM bodies WHERE message_id = @id",
                MailSql.P(("@id", MailSql.Str(msgId))));
            // attachments + parts were purged above with their blob refs
            MailSql.Exec(db, tx,
                "DELETE FROM search_tokens WHERE message_id = @id",
                MailSql.P(("@id", MailSql.Str(msgId))));
            // The message row goes last, after its recipients, bodies and search tokens.
            MailSql.Exec(db, tx,
                "DELETE FROM messages WHERE id = @id",
                MailSql.P(("@id", MailSql.Str(msgId))));
        }

        // Delivery events hang off queued sends, so they go before the queue.
        foreach (var q in MailSql.Query(db, tx,
                     "SELECT id FROM send_queue WHERE mailbox_id = @m",
                     MailSql.P(("@m", MailSql.Str(mailboxId)))).Rows)
        {
            // Runs once for each queued send of this mailbox, clearing its delivery events.
            MailSql.Exec(db, tx,
                "DELETE FROM delivery_events WHERE queue_id = @id",
                MailSql.P(("@id", MailSql.Str(q[0].AsString))));
        }
        MailSql.Exec(db, tx,
            "DELETE FROM send_queue WHERE mailbox_id = @m",
            MailSql.P(("@m", MailSql.Str(mailboxId))));

        // Attendees go before their events; each event's iCal blob is released.
        foreach (var ev in MailSql.Query(db, tx,
                     "SELECT id, ical_blob_id FROM calendar_events " +
                     "WHERE mailbox_id = @m",
                     MailSql.P(("@m", MailSql.Str(mailboxId)))).Rows)
        {
            MailSql.Exec(db, tx,
                "DELETE FROM calendar_attendees WHERE event_id = @id",
                MailSql.P(("@id", MailSql.Str(ev[0].AsString))));
            if (!ev[1].IsNullLike)
            {
                MailboxAttachments.Release(db, tx, ev[1].AsString, blobsDirectory, freed);
            }
        }
        // Events are deleted only after each event's attendees are removed and its iCal blob is
        // released.
        MailSql.Exec(db, tx,
            "DELETE FROM calendar_events WHERE mailbox_id = @m",
            MailSql.P(("@m", MailSql.Str(mailboxId))));
        MailSql.Exec(db, tx,
            "DELETE FROM inbound_dupes WHERE mailbox_id = @m",
            MailSql.P(("@m", MailSql.Str(mailboxId))));
        MailSql.Exec(db, tx,
            "DELETE FROM change_log WHERE mailbox_id = @m",
            MailSql.P(("@m", MailSql.Str(mailboxId))));
        MailSql.Exec(db, tx,
            "DELETE FROM threads WHERE mailbox_id = @m",
            MailSql.P(("@m", MailSql.Str(mailboxId))));
        MailSql.Exec(db, tx,
            "DELETE FROM folder_well_known WHERE mailbox_id = @m",
            MailSql.P(("@m", MailSql.Str(mailboxId))));
        // folder_well_known rows were removed just above, so no mapping to these folder ids is
        // left.
        MailSql.Exec(db, tx,
            "DELETE FROM folders WHERE mailbox_id = @m",
            MailSql.P(("@m", MailSql.Str(mailboxId))));
        MailSql.Exec(db, tx,
            "DELETE FROM aliases WHERE mailbox_id = @m",
            MailSql.P(("@m", MailSql.Str(mailboxId))));
        MailSql.Exec(db, tx,
            "DELETE FROM mailbox_members WHERE mailbox_id = @m",
            MailSql.P(("@m", MailSql.Str(mailboxId))));
        MailSql.Exec(db, tx,
            "DELETE FROM mailbox_principal WHERE mailbox_id = @m",
            MailSql.P(("@m", MailSql.Str(mailboxId))));
        MailSql.Exec(db, tx,
            "DELETE FROM mailbox_send_allowlist WHERE mailbox_id = @m",
            MailSql.P(("@m", MailSql.Str(mailboxId))));
        // The send policy dies with its mailbox.
        MailSql.Exec(db, tx,
            "DELETE FROM mailbox_send_policy WHERE mailbox_id = @m",
            MailSql.P(("@m", MailSql.Str(mailboxId))));
        // The mailbox row is removed last, after every table keyed by its id.
        MailSql.Exec(db, tx,
            "DELETE FROM mailboxes WHERE id = @id",
            MailSql.P(("@id", MailSql.Str(mailboxId))));

        tx.Commit();
        // Blob files are deleted only after the commit, so they stay on disk while any uncommitted
        // row still points at them.
        MailboxAttachments.DeleteFreed(db, freed);

        // Tokens issued for the mailbox's address are removed after the commit.
        MailTokens.DeleteByPrincipal(db, "mailbox:" + address);
    }

    /// <summary>
    /// Creates one folder per entry in WellKnownFolders.Names. Each name serves as both the
    /// well_known key and the display name, and every seeded folder gets the same fixed parent id.
    /// Counts start at 0.
    /// </summary>
    public static void SeedFolders(ElvitiaDatabase db, string mailboxId)
    {
        foreach (var name in WellKnownFolders.Names)
        {
            var id = Guid.NewGuid().ToString();

            MailSql.Exec(db,
                "INSERT INTO folders (id, mailbox_id, parent_id, well_known, name, " +
                "unread_count, total_count)\n" +
                "VALUES (@id, @mb, @parent, @wk, @name, 0, 0)",
                MailSql.P(
                    ("@id", MailSql.Str(id)),
                    ("@mb", MailSql.Str(mailboxId)),
                    ("@parent", MailSql.Str("00000000-0000-0000-0000-000000000000")),
                    ("@wk", MailSql.Str(name)),
                    ("@name", MailSql.Str(name))));

            // Maps the well-known name to the generated folder id; Delete clears these rows before
            // the folders.
            MailSql.Exec(db,
                "INSERT INTO folder_well_known (mailbox_id, well_known, folder_id) " +
                "VALUES (@mb, @wk, @id)",
                MailSql.P(
                    ("@mb", MailSql.Str(mailboxId)),
                    ("@wk", MailSql.Str(name)),
                    ("@id", MailSql.Str(id))));
        }
    }
}
