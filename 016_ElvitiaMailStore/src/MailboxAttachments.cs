/*
 * Stores, lists, reads and removes message attachments, keeping file bytes in a blob directory
 * under their SHA-256 hash so identical content shares one file and one reference-counted blobs
 * row. Add and Remove each run in a single transaction that checks the message's Draft flag,
 * adjusts blob references, updates the message size, the mailbox's used_bytes and the change log,
 * then commits. Release decrements a blob's count and, once it reaches zero, drops the row and
 * either deletes the file at once or hands its path to a freed list. DeleteFreed must run only
 * after the commit, so a rollback never leaves a row pointing at a deleted file.
 */
using AlnoVio.Execution;
using AlnoVio.Transactions;
using AlnoVio.Values;

namespace Elvitia.Mail.Store;

/// <summary>
/// Attachment management for drafts: added file bytes are stored once per
/// content hash as blob files referenced from the database, with every byte
/// counted in the mailbox quota. Attachments can only be removed from drafts.
/// </summary>
public static class MailboxAttachments
{
    /// <summary>
    /// Checks that the message exists in the mailbox first, so an unknown message throws
    /// KeyNotFoundException instead of giving an empty list.
    /// </summary>
    public static IReadOnlyList<StoredAttachment> List(
        ElvitiaDatabase db, string mailboxId, string messageId)
    {
        RequireMessage(db, mailboxId, messageId);
        return MailSql.Query(db, """
            SELECT id, message_id, name, content_type, size_bytes, content_id, is_inline
            FROM attachments WHERE message_id = @id
            """, MailSql.P(("@id", MailSql.Str(messageId))))
            .Rows.Select(Read).ToList();
    }

    /// <summary>
    /// Returns null when the attachment is missing or belongs to a different message than the one
    /// given.
    /// </summary>
    public static StoredAttachment? Get(
        ElvitiaDatabase db, string mailboxId, string messageId, string attachmentId)
    {
        RequireMessage(db, mailboxId, messageId);
        var result = MailSql.Query(db, """
            SELECT id, message_id, name, content_type, size_bytes, content_id, is_inline
            FROM attachments WHERE id = @id AND message_id = @m
            """, MailSql.P(("@id", MailSql.Str(attachmentId)), ("@m", MailSql.Str(messageId))));
        return result.Rows.Count == 0 ? null : Read(result.Rows[0]);
    }

    /// <summary>
    /// Loads the metadata through Get and then the blob path in a second query, reading the whole
    /// file into memory; a missing attachment or blob row throws KeyNotFoundException.
    /// </summary>
    public static (StoredAttachment Attachment, byte[] Bytes) ReadContent(
        ElvitiaDatabase db, string mailboxId, string messageId, string attachmentId)
    {
        var attachment = Get(db, mailboxId, messageId, attachmentId)
            ?? throw new KeyNotFoundException(attachmentId);
        var result = MailSql.Query(db, """
            SELECT path FROM blobs WHERE id = (SELECT blob_id FROM attachments WHERE id = @id)
            """, MailSql.P(("@id", MailSql.Str(attachmentId))));
        if (result.Rows.Count == 0)
            throw new KeyNotFoundException(attachmentId);
        return (attachment, File.ReadAllBytes(result.Rows[0][0].AsString));
    }

    /// <summary>
    /// The draft check can be skipped with requireDraft false; the other checks still run. Every
    /// added attachment counts its full byte length against the quota and the message size, even
    /// when its content is already stored as a shared blob.
    /// </summary>
    public static StoredAttachment Add(
        ElvitiaDatabase db,
        string mailboxId,
        string messageId,
        string blobsDirectory,
        string name,
        string contentType,
        byte[] bytes,
        DateTimeOffset now,
        string? contentId = null,
        bool inline = false,
        bool requireDraft = true)
    {
        // 26214400 is 25 × 1024 × 1024, so an attachment of exactly 25 MiB is accepted.
        if (bytes.Length > 26214400)
            throw new InvalidOperationException("Attachment exceeds 25 MiB.");

        using var tx = db.BeginTransaction(false);
        var message = MailSql.Query(db, tx, "SELECT flags, size_bytes FROM messages WHERE id = @id AND mailbox_id = @m",
            MailSql.P(("@id", MailSql.Str(messageId)), ("@m", MailSql.Str(mailboxId))));
        if (message.Rows.Count == 0)
            throw new KeyNotFoundException(messageId);
        var flags = (MessageFlags)(int)message.Rows[0][0].AsInt64;
        if (requireDraft && !flags.HasFlag(MessageFlags.Draft))
            throw new InvalidOperationException("Attachments can only be added to a draft.");

        var mailbox = MailSql.Query(db, tx, "SELECT quota_bytes, used_bytes FROM mailboxes WHERE id = @id", MailSql.P(("@id", MailSql.Str(mailboxId))));
        // For example, with used 90 and quota 100, a 10-byte file gives 100, which passes, while
        // 11 bytes throws.
        if (mailbox.Rows[0][1].AsInt64 + bytes.Length > mailbox.Rows[0][0].AsInt64)
            throw new InvalidOperationException("Mailbox quota exceeded.");

        // The lowercase 64-character hex digest serves both as the blob row id and as the file
        // name, so equal bytes always map to the same path.
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();
        Directory.CreateDirectory(blobsDirectory);
        var blobPath = Path.Combine(blobsDirectory, hash);
        // An existing file with this hash already holds these bytes, so it is reused rather than
        // written again.
        if (!File.Exists(blobPath))
            File.WriteAllBytes(blobPath, bytes);

        // A new hash gets a row with ref_count 1; a known hash gets one more reference for this
        // attachment.
        var existingBlob = MailSql.Query(db, tx, "SELECT ref_count FROM blobs WHERE id = @id", MailSql.P(("@id", MailSql.Str(hash))));
        if (existingBlob.Rows.Count == 0)
            MailSql.Exec(db, tx, """
                INSERT INTO blobs (id, size_bytes, path, created_utc, ref_count)
                VALUES (@id, @sz, @p, @u, 1)
                """,
                MailSql.P(("@id", MailSql.Str(hash)), ("@sz", MailSql.Int(bytes.Length)), ("@p", MailSql.Str(blobPath)), ("@u", MailSql.Str(now.UtcDateTime.ToString("o")))));
        else
            MailSql.Exec(db, tx, "UPDATE blobs SET ref_count = ref_count + 1 WHERE id = @id", MailSql.P(("@id", MailSql.Str(hash))));

        var attachmentId = Guid.NewGuid().ToString("D");
        MailSql.Exec(db, tx, """
            INSERT INTO attachments (id, message_id, name, content_type, size_bytes, content_id, is_inline, blob_id)
            VALUES (@id, @m, @n, @ct, @sz, @cid, @inl, @b)
            """,
            MailSql.P(
                ("@id", MailSql.Str(attachmentId)),
                ("@m", MailSql.Str(messageId)),
                ("@n", MailSql.Str(name)),
                ("@ct", MailSql.Str(string.IsNullOrWhiteSpace(contentType) ? "application/octet-stream" : contentType)),
                ("@sz", MailSql.Int(bytes.Length)),
                ("@cid", MailSql.Str(contentId)),
                ("@inl", MailSql.Int(inline ? 1 : 0)),
                ("@b", MailSql.Str(hash))));

        // Uses the message size read at the start of this transaction, plus the new bytes.
        var newSize = (int)message.Rows[0][1].AsInt64 + bytes.Length;
        // Taken inside the same transaction that inserts the log entry, so the message's
        // change_seq and the log row share one number.
        var seq = NextChange(db, tx, mailboxId);
        MailSql.Exec(db, tx, "UPDATE messages SET has_attachments = 1, size_bytes = @sz, change_seq = @s WHERE id = @id",
            MailSql.P(("@sz", MailSql.Int(newSize)), ("@s", MailSql.Int(seq)), ("@id", MailSql.Str(messageId))));
        MailSql.Exec(db, tx, "UPDATE mailboxes SET used_bytes = used_bytes + @sz WHERE id = @id",
            MailSql.P(("@sz", MailSql.Int(bytes.Length)), ("@id", MailSql.Str(mailboxId))));
        MailSql.Exec(db, tx, """
            INSERT INTO change_log (mailbox_id, seq, resource, resource_id, op, at_utc)
            VALUES (@m, @s, 'message', @id, 'upd', @u)
            """,
            MailSql.P(("@m", MailSql.Str(mailboxId)), ("@s", MailSql.Int(seq)), ("@id", MailSql.Str(messageId)), ("@u", MailSql.Str(now.UtcDateTime.ToString("o")))));

        tx.Commit();
        return new StoredAttachment(attachmentId, messageId, name, contentType, bytes.Length, contentId, inline ? 1 : 0);
    }

    public static void Remove(
        ElvitiaDatabase db,
        string mailboxId,
        string messageId,
        string attachmentId,
        string blobsDirectory,
        DateTimeOffset now)
    {
        // Same checks as Add, but the Draft flag is always required here.
        using var tx = db.BeginTransaction(false);
        var message = MailSql.Query(db, tx, "SELECT flags, size_bytes FROM messages WHERE id = @id AND mailbox_id = @m",
            MailSql.P(("@id", MailSql.Str(messageId)), ("@m", MailSql.Str(mailboxId))));
        if (message.Rows.Count == 0)
            throw new KeyNotFoundException(messageId);
        if (!((MessageFlags)(int)message.Rows[0][0].AsInt64).HasFlag(MessageFlags.Draft))
            throw new InvalidOperationException("Attachments can only be removed from a draft.");

        var attachment = MailSql.Query(db, tx, "SELECT blob_id, size_bytes FROM attachments WHERE id = @id AND message_id = @m",
            MailSql.P(("@id", MailSql.Str(attachmentId)), ("@m", MailSql.Str(messageId))));
        if (attachment.Rows.Count == 0)
            throw new KeyNotFoundException(attachmentId);
        var blobId = attachment.Rows[0][0].AsString;
        var size = (int)attachment.Rows[0][1].AsInt64;

        MailSql.Exec(db, tx, "DELETE FROM attachments WHERE id = @id", MailSql.P(("@id", MailSql.Str(attachmentId))));
        var freed = new List<(string Id, string Path)>();
        // Removes this attachment's single reference to the blob; if that was the last reference,
        // its path is collected in freed instead of being deleted now.
        Release(db, tx, blobId, blobsDirectory, freed);

        // Counted after the delete, so the message keeps has_attachments only if other attachments
        // remain.
        var remaining = MailSql.Query(db, tx, "SELECT COUNT(*) FROM attachments WHERE message_id = @id", MailSql.P(("@id", MailSql.Str(messageId))));
        var hasAttachments = remaining.Rows[0][0].AsInt64 > 0 ? 1 : 0;

        var seq = NextChange(db, tx, mailboxId);
        MailSql.Exec(db, tx, "UPDATE messages SET has_attachments = @h, size_bytes = @sz, change_seq = @s WHERE id = @id",
            MailSql.P(
                ("@h", MailSql.Int(hasAttachments)),
                ("@sz", MailSql.Int(Math.Max(0, (int)message.Rows[0][1].AsInt64 - size))),
                ("@s", MailSql.Int(seq)),
                ("@id", MailSql.Str(messageId))));
        // Gives back the same byte count that Add charged to the quota.
        MailSql.Exec(db, tx, "UPDATE mailboxes SET used_bytes = used_bytes - @sz WHERE id = @id",
            MailSql.P(("@sz", MailSql.Int(size)), ("@id", MailSql.Str(mailboxId))));
        MailSql.Exec(db, tx, """
            INSERT INTO change_log (mailbox_id, seq, resource, resource_id, op, at_utc)
            VALUES (@m, @s, 'message', @id, 'upd', @u)
            """,
            MailSql.P(("@m", MailSql.Str(mailboxId)), ("@s", MailSql.Int(seq)), ("@id", MailSql.Str(messageId)), ("@u", MailSql.Str(now.UtcDateTime.ToString("o")))));

        tx.Commit();
        // The blob file goes only once the removal of its row is committed.
        DeleteFreed(db, freed);
    }

    /// <summary>Drops a deleted/expunged message's attachments and releases their
    /// blobs (deleting the blob row once no reference remains; its file goes in freed). Caller commits.</summary>
    public static void PurgeForMessage(
        ElvitiaDatabase db,
        ElvitiaTransaction tx,
        string messageId,
        string blobsDirectory,
        ICollection<(string Id, string Path)>? freed = null)
    {
        // Each attachment is released one at a time, so two attachments that share a blob
        // decrement its count twice. Unlike Remove, this does not touch the message size, the
        // quota or the change log.
        var attachments = MailSql.Query(db, tx, "SELECT id, blob_id FROM attachments WHERE message_id = @id",
            MailSql.P(("@id", MailSql.Str(messageId)))).Rows;
        foreach (var attachment in attachments)
        {
            MailSql.Exec(db, tx, "DELETE FROM attachments WHERE id = @id", MailSql.P(("@id", MailSql.Str(attachment[0].AsString))));
            Release(db, tx, attachment[1].AsString, blobsDirectory, freed);
        }
    }

    /// <summary>The stored mail's persisted attachments (with the paths of their
    /// blob files) for MIME rendering.</summary>
    public static IReadOnlyList<(string Name, string ContentType, string BlobPath, string? ContentId, bool Inline)> ForMime(
        ElvitiaDatabase db, string messageId)
    {
        // The inner join skips any attachment whose blob row is missing; a nonzero is_inline
        // becomes true.
        return MailSql.Query(db, """
            SELECT a.name, a.content_type, b.path, a.content_id, a.is_inline
            FROM attachments a
            INNER JOIN blobs b ON b.id = a.blob_id
            WHERE a.message_id = @id
            """, MailSql.P(("@id", MailSql.Str(messageId))))
            .Rows.Select(r => (
                Name: r[0].AsString,
                ContentType: r[1].AsString,
                BlobPath: r[2].AsString,
                ContentId: r[3].IsNullLike ? (string?)null : r[3].AsString,
                Inline: r[4].AsInt64 != 0))
            .ToList();
    }

    /// <summary>
    /// Returns without effect when the blob row does not exist, so releasing an unknown id is
    /// harmless.
    /// </summary>
    public static void Release(ElvitiaDatabase db, ElvitiaTransaction? tx, string blobId, string blobsDirectory,
        ICollection<(string Id, string Path)>? freed = null)
    {
        var blob = MailSql.Query(db, tx, "SELECT ref_count, path FROM blobs WHERE id = @id", MailSql.P(("@id", MailSql.Str(blobId))));
        if (blob.Rows.Count == 0)
            return;
        // This is the count after this release. A blob at 1 reaches 0, and its row is removed; its
        // file is removed here only when no transaction is given, since a rollback restores the
        // row, and otherwise by DeleteFreed after the commit.
        var refs = blob.Rows[0][0].AsInt64 - 1;
        // For example, a count of 3 becomes 2 and the row stays; a count of 1 becomes 0 and the
        // row is deleted below.
        if (refs > 0)
        {
            MailSql.Exec(db, tx, "UPDATE blobs SET ref_count = @r WHERE id = @id", MailSql.P(("@r", MailSql.Int(refs)), ("@id", MailSql.Str(blobId))));
            return;
        }
        MailSql.Exec(db, tx, "DELETE FROM blobs WHERE id = @id", MailSql.P(("@id", MailSql.Str(blobId))));
        var path = blob.Rows[0][1].AsString;
        // Inside a transaction the file is handed to freed, for DeleteFreed after the commit.
        if (tx != null)
            freed?.Add((blobId, path));
        // A failed delete with IOException is ignored, leaving the file on disk while its row is
        // already gone.
        try { if (tx == null && File.Exists(path)) File.Delete(path); }
        catch (IOException) { }
    }

    /// <summary>Deletes the files of blobs released in a committed transaction whose rows are
    /// still gone.</summary>
    public static void DeleteFreed(ElvitiaDatabase db, IEnumerable<(string Id, string Path)> freed)
    {
        // The row is checked again because after the commit an Add of the same content may have
        // recreated it, and that Add reuses the existing file; deleting it then would lose the
        // bytes.
        foreach (var (id, path) in freed)
        {
            if (MailSql.Query(db, "SELECT 1 FROM blobs WHERE id = @id", MailSql.P(("@id", MailSql.Str(id)))).Rows.Count > 0)
                continue;
            // IOException is ignored, so one undeletable file does not stop the rest of the list.
            try { if (File.Exists(path)) File.Delete(path); }
            catch (IOException) { }
        }
    }

    private static void RequireMessage(ElvitiaDatabase db, string mailboxId, string messageId)
    {
        // Relies on MailboxMail.Get returning null when the message is not in this mailbox.
        if (MailboxMail.Get(db, mailboxId, messageId) == null)
            throw new KeyNotFoundException(messageId);
    }

    private static long NextChange(ElvitiaDatabase db, ElvitiaTransaction tx, string mailboxId)
    {
        var result = MailSql.Query(db, tx, "SELECT MAX(seq) FROM change_log WHERE mailbox_id = @m", MailSql.P(("@m", MailSql.Str(mailboxId))));
        // MAX over no rows yields a single null, which maps to 1; otherwise the next number
        // follows, as 41 gives 42.
        return result.Rows.Count == 0 || result.Rows[0][0].IsNullLike ? 1 : result.Rows[0][0].AsInt64 + 1;
    }

    /// <summary>
    /// Column order must match the SELECT lists in List and Get; a null content_id becomes null,
    /// and is_inline stays an integer.
    /// </summary>
    private static StoredAttachment Read(Row row) => new(
        row[0].AsString,
        row[1].AsString,
        row[2].AsString,
        row[3].AsString,
        (int)row[4].AsInt64,
        row[5].IsNullLike ? null : row[5].AsString,
        (int)row[6].AsInt64);
}
