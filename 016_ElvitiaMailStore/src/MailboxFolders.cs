/*
 * Maintains a mailbox's user folders in the folders table and records each change in change_log.
 * Each public method first checks existing rows outside any transaction. It then opens a
 * transaction, writes the folder row, appends a change_log entry numbered by NextSeq, and commits.
 * Folders with a non-empty well_known value cannot be renamed or deleted. The empty GUID string
 * stands for "no parent".
 */
using AlnoVio.Execution;
using AlnoVio.Transactions;
using AlnoVio.Values;

namespace Elvitia.Mail.Store;

/// <summary>Folder maintenance: create / rename / move / delete user folders.
/// Well-known folders (well_known <> '') are protected.</summary>
public static class MailboxFolders
{
    public static string Create(ElvitiaDatabase db, string mailboxId, string name, string? parentId, DateTimeOffset now)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        // A null, empty or whitespace parentId becomes the empty GUID string, meaning top level,
        // and skips the parent lookup below.
        var pid = string.IsNullOrWhiteSpace(parentId) ? Guid.Empty.ToString() : parentId!;
        if (pid != Guid.Empty.ToString())
        {
            // A named parent must already exist in the same mailbox. Otherwise the insert never
            // runs.
            if (MailSql.Query(db, "SELECT id FROM folders WHERE id = @id AND mailbox_id = @m",
                    MailSql.P(("@id", MailSql.Str(pid)), ("@m", MailSql.Str(mailboxId))))
                  .Rows.Count == 0)
                throw new InvalidOperationException("Parent folder not found.");
        }

        var id = Guid.NewGuid().ToString("D");
        using var tx = db.BeginTransaction();
        // An empty well_known marks the new folder as a user folder, so Patch and Delete may later
        // rename or remove it. The name is trimmed only after the whitespace check, so a name like
        // "  Work " is stored as "Work".
        MailSql.Exec(db, tx,
            "INSERT INTO folders (id, mailbox_id, parent_id, well_known, name, unread_count, total_count)\n" +
            "VALUES (@id, @m, @p, '', @n, 0, 0)",
            MailSql.P(("@id", MailSql.Str(id)), ("@m", MailSql.Str(mailboxId)),
                      ("@p", MailSql.Str(pid)), ("@n", MailSql.Str(name.Trim()))));
        // The sequence is read inside the same transaction that holds the insert, so the folder
        // row and its log entry commit together.
        var seq = NextSeq(db, tx, mailboxId);
        MailSql.Exec(db, tx,
            "INSERT INTO change_log (mailbox_id, seq, resource, resource_id, op, at_utc)\n" +
            "VALUES (@m, @s, 'folder', @id, 'ins', @u)",
            MailSql.P(("@m", MailSql.Str(mailboxId)), ("@s", MailSql.Int(seq)),
                      ("@id", MailSql.Str(id)), ("@u", MailSql.Str(now.UtcDateTime.ToString("o")))));
        tx.Commit();
        return id;
    }

    /// <summary>
    /// A null name or parentId leaves that column unchanged. A well-known folder can still be moved
    /// when name is null, because only renaming is refused.
    /// </summary>
    public static void Patch(ElvitiaDatabase db, string mailboxId, string folderId, string? name, string? parentId, DateTimeOffset now)
    {
        var row = MailSql.Query(db, "SELECT well_known FROM folders WHERE id = @id AND mailbox_id = @m",
            MailSql.P(("@id", MailSql.Str(folderId)), ("@m", MailSql.Str(mailboxId))));
        if (row.Rows.Count == 0) throw new KeyNotFoundException(folderId);
        if (!string.IsNullOrEmpty(row.Rows[0][0].AsString) && name != null)
            throw new InvalidOperationException("A well-known folder cannot be renamed.");

        if (parentId != null && parentId != Guid.Empty.ToString() &&
            MailSql.Query(db, "SELECT id FROM folders WHERE id = @id AND mailbox_id = @m",
                MailSql.P(("@id", MailSql.Str(parentId)), ("@m", MailSql.Str(mailboxId)))).Rows.Count == 0)
            throw new InvalidOperationException("Parent folder not found.");
        // Checks for cycles. To move folder A under C, where C's parent is B and B's parent is A,
        // the walk goes C, B, A, reaches folderId and throws.
        if (parentId != null && parentId != Guid.Empty.ToString() &&
            IsSelfOrDescendant(db, mailboxId, folderId, parentId))
            throw new InvalidOperationException("A folder cannot be moved under itself or its subfolders.");

        using var tx = db.BeginTransaction();
        if (name != null)
            MailSql.Exec(db, tx, "UPDATE folders SET name = @n WHERE id = @id",
                MailSql.P(("@n", MailSql.Str(name.Trim())), ("@id", MailSql.Str(folderId))));
        // Passing the empty GUID string moves the folder to top level. The two checks above skip
        // that value.
        if (parentId != null)
            MailSql.Exec(db, tx, "UPDATE folders SET parent_id = @p WHERE id = @id",
                MailSql.P(("@p", MailSql.Str(parentId)), ("@id", MailSql.Str(folderId))));

        // An 'upd' entry is logged even when name and parentId are both null and nothing was
        // updated.
        var seq = NextSeq(db, tx, mailboxId);
        MailSql.Exec(db, tx,
            "INSERT INTO change_log (mailbox_id, seq, resource, resource_id, op, at_utc)\n" +
            "VALUES (@m, @s, 'folder', @id, 'upd', @u)",
            MailSql.P(("@m", MailSql.Str(mailboxId)), ("@s", MailSql.Int(seq)),
                      ("@id", MailSql.Str(folderId)), ("@u", MailSql.Str(now.UtcDateTime.ToString("o")))));
        tx.Commit();
    }

    /// <summary>
    /// Only empty leaf user folders are removed. The row needs total_count 0 and no folder may name
    /// it as parent.
    /// </summary>
    public static void Delete(ElvitiaDatabase db, string mailboxId, string folderId, DateTimeOffset now)
    {
        var row = MailSql.Query(db, "SELECT well_known, total_count FROM folders WHERE id = @id AND mailbox_id = @m",
            MailSql.P(("@id", MailSql.Str(folderId)), ("@m", MailSql.Str(mailboxId))));
        if (row.Rows.Count == 0) throw new KeyNotFoundException(folderId);
        if (!string.IsNullOrEmpty(row.Rows[0][0].AsString))
            throw new InvalidOperationException("A well-known folder cannot be deleted.");
        if (row.Rows[0][1].AsInt64 > 0)
            throw new InvalidOperationException("Folder is not empty.");
        if (MailSql.Query(db, "SELECT id FROM folders WHERE parent_id = @id",
                MailSql.P(("@id", MailSql.Str(folderId)))).Rows.Count > 0)
            throw new InvalidOperationException("Folder is not empty.");

        using var tx = db.BeginTransaction();
        MailSql.Exec(db, tx, "DELETE FROM folders WHERE id = @id",
            MailSql.P(("@id", MailSql.Str(folderId))));
        var seq = NextSeq(db, tx, mailboxId);
        MailSql.Exec(db, tx,
            "INSERT INTO change_log (mailbox_id, seq, resource, resource_id, op, at_utc)\n" +
            "VALUES (@m, @s, 'folder', @id, 'del', @u)",
            MailSql.P(("@m", MailSql.Str(mailboxId)), ("@s", MailSql.Int(seq)),
                      ("@id", MailSql.Str(folderId)), ("@u", MailSql.Str(now.UtcDateTime.ToString("o")))));
        tx.Commit();
    }

    /// <summary>
    /// True when candidateId is folderId or lies below it, found by walking up parent_id links.
    /// </summary>
    private static bool IsSelfOrDescendant(ElvitiaDatabase db, string mailboxId, string folderId, string candidateId)
    {
        // Records visited ids. If the parent links form a loop, Add fails, the walk stops and the
        // method returns false.
        var seen = new HashSet<string>();
        string? cur = candidateId;
        while (!string.IsNullOrEmpty(cur) && cur != Guid.Empty.ToString() && seen.Add(cur))
        {
            if (cur == folderId) return true;
            var r = MailSql.Query(db, "SELECT parent_id FROM folders WHERE id = @id AND mailbox_id = @m",
                MailSql.P(("@id", MailSql.Str(cur)), ("@m", MailSql.Str(mailboxId))));
            // A missing parent row ends the walk, counting the candidate as outside folderId's
            // subtree.
            if (r.Rows.Count == 0) return false;
            cur = r.Rows[0][0].AsString;
        }
        return false;
    }

    private static long NextSeq(ElvitiaDatabase db, ElvitiaTransaction tx, string mailboxId)
    {
        var r = MailSql.Query(db, tx, "SELECT MAX(seq) FROM change_log WHERE mailbox_id = @m",
            MailSql.P(("@m", MailSql.Str(mailboxId))));
        // MAX over no rows yields a single null row, so a mailbox's first entry gets 1. If the
        // current maximum is 41, the next entry is 42.
        return r.Rows.Count == 0 || r.Rows[0][0].IsNullLike ? 1 : r.Rows[0][0].AsInt64 + 1;
    }
}
