/*
 * Stores and manages mail for a single mailbox in database tables: inbound delivery, drafts,
 * replies, sends, reads, flag changes, moves, two-stage deletion and a per-mailbox change log.
 * Every new message goes through InsertMessage, which writes the thread, message, body, recipient
 * and search-token rows, charges the mailbox's used bytes, bumps the folder counters and can queue
 * one send row per recipient. Each method that changes a message in one transaction takes a new
 * sequence from NextSeq, stamps it on the message as change_seq, and records the same number
 * through LogChange. Delta then reads that log back in sequence order, so the sequence rises only
 * when a LogChange insert commits.
 */
using System.Security.Cryptography;
using AlnoVio.Execution;
using AlnoVio.Transactions;
using AlnoVio.Values;

namespace Elvitia.Mail.Store;

/// <summary>
/// Mailbox-scoped message storage: inbound delivery, drafts, sending, listing,
/// flags, moves, deletion and the per-mailbox change log.
/// </summary>
public static class MailboxMail
{
  /// <summary>Per-message body size ceiling.</summary>
  public const int MaxMessageBytes = 25 * 1024 * 1024;

  /// <summary>Recipient ceiling per send.</summary>
  public const int MaxRecipients = 100;

  /// <summary>
  /// Resolves an inbound <c>RCPT TO</c> to a mailbox id. Accepted only when the
  /// address is a mailbox or an alias of one, and that mailbox is not disabled.
  /// </summary>
  public static string? ResolveLocalMailbox(ElvitiaDatabase db, string rcpt)
  {
    // Normalizes the recipient before the lookup, so " <User@Host> " becomes "user@host"; both the
    // mailbox and alias queries then compare against this lower-cased form.
    var address = rcpt.Trim().Trim('<', '>').ToLowerInvariant();
    var at = address.IndexOf('@');
    // An index of -1 (no '@') or 0 (empty local part) cannot be split, so the recipient is
    // rejected.
    if (at <= 0)
      return null;
    var local = address[..at];
    var domain = address[(at + 1)..];

    // A direct mailbox match is checked first, so an alias with the same address is never
    // consulted when the mailbox row exists.
    var hit = MailSql.Query(db,
        "SELECT id, disabled FROM mailboxes WHERE local_part = @l AND domain = @d",
        MailSql.P(("@l", MailSql.Str(local)), ("@d", MailSql.Str(domain))));
    // Column 1 is the disabled flag; any nonzero value rejects the recipient outright instead of
    // falling through to the alias table.
    if (hit.Rows.Count > 0)
      return hit.Rows[0][1].AsInt64 == 0 ? hit.Rows[0][0].AsString : null;

    // The alias lookup uses the whole normalized address, not the split parts.
    var alias = MailSql.Query(db,
        "SELECT mailbox_id FROM aliases WHERE address = @a",
        MailSql.P(("@a", MailSql.Str(address))));
    if (alias.Rows.Count == 0)
      return null;
    var mailboxId = alias.Rows[0][0].AsString;
    // The alias target is checked again, so an alias pointing at a disabled or missing mailbox
    // also resolves to null.
    var owner = MailSql.Query(db,
        "SELECT disabled FROM mailboxes WHERE id = @id",
        MailSql.P(("@id", MailSql.Str(mailboxId))));
    return owner.Rows.Count > 0 && owner.Rows[0][0].AsInt64 == 0 ? mailboxId : null;
  }

  /// <summary>True when the mailbox already holds a message with this
  /// Internet-Message-Id — dedup for inbound delivery.</summary>
  public static bool IsDuplicate(ElvitiaDatabase db, string mailboxId, string internetMessageId)
  {
    // A blank Message-Id never counts as a duplicate, so messages without one are always
    // delivered.
    if (string.IsNullOrWhiteSpace(internetMessageId))
      return false;
    var rows = MailSql.Query(db,
        "SELECT mailbox_id FROM inbound_dupes WHERE mailbox_id = @m AND internet_message_id = @id",
        MailSql.P(("@m", MailSql.Str(mailboxId)), ("@id", MailSql.Str(internetMessageId))));
    return rows.Rows.Count > 0;
  }

  /// <summary>Inbound delivery into one mailbox's Inbox: the parsed message as
  /// received, no outbound fields. <paramref name="rawRfc822"/> is the full
  /// message exactly as received — when given, it is stored content-addressed
  /// under <paramref name="blobsDirectory"/> and kept on the row. Returns an
  /// empty id when the message was already delivered.</summary>
  public static string DeliverInbound(ElvitiaDatabase db, string mailboxId,
      string fromAddress, string? fromName, string? subject,
      string? text, string? html, string internetMessageId, string? envelopeFrom,
      IReadOnlyList<MailAddress> to, DateTimeOffset now,
      byte[]? rawRfc822 = null, string? blobsDirectory = null)
  {
    var extraBytes = rawRfc822?.Length ?? 0;
    // Checks only the raw RFC822 size here, and this read happens outside the transaction;
    // InsertMessage checks the body length against the quota again inside it.
    if (!FitsQuota(db, mailboxId, extraBytes))
      throw new InvalidOperationException("Mailbox quota exceeded.");

    // Delivery needs the mailbox to have a folder registered under the "inbox" role; without one,
    // nothing is written.
    var folderId = WellKnownFolderId(db, mailboxId, "inbox")
        ?? throw new InvalidOperationException("Mailbox has no inbox.");
    // Inbound mail is wrapped as an OutboundMessage with empty Cc and Bcc, so InsertMessage can be
    // reused; only the To list is recorded as recipients.
    var message = new OutboundMessage(subject, text, html, to, [], [],
        internetMessageId, now);

    using var tx = db.BeginTransaction();
    // Dedup inside the same transaction as the insert.
    if (!string.IsNullOrWhiteSpace(internetMessageId) && MailSql.Query(db, tx,
        "SELECT mailbox_id FROM inbound_dupes WHERE mailbox_id = @m AND internet_message_id = @id",
        MailSql.P(("@m", MailSql.Str(mailboxId)), ("@id", MailSql.Str(internetMessageId)))).Rows.Count > 0)
    {
      // The duplicate case commits the transaction even though nothing was written, and the empty
      // string tells the caller nothing was stored.
      tx.Commit();
      return "";
    }

    // Recent without Seen means InsertMessage also raises the Inbox unread count, and queue: false
    // keeps inbound mail out of the send queue.
    var messageId = InsertMessage(db, tx, mailboxId, folderId, fromAddress, message,
        now, MessageFlags.Recent, queue: false, senderAddress: null);
    // The dedup key is recorded in the same transaction as the message, so a later delivery with
    // this Message-Id finds it.
    if (!string.IsNullOrWhiteSpace(internetMessageId))
      MailSql.Exec(db, tx,
          "INSERT INTO inbound_dupes (mailbox_id, internet_message_id, received_utc) VALUES (@m, @id, @u)",
          MailSql.P(("@m", MailSql.Str(mailboxId)), ("@id", MailSql.Str(internetMessageId)),
              ("@u", MailSql.Str(now.UtcDateTime.ToString("o")))));
    // InsertMessage stores envelope_from as the header From and from_name as NULL; these updates
    // replace them with the SMTP envelope sender and display name when supplied.
    if (envelopeFrom is not null)
      MailSql.Exec(db, tx,
          "UPDATE messages SET envelope_from = @e, from_name = @n WHERE id = @id",
          MailSql.P(("@e", MailSql.Str(envelopeFrom)), ("@n", MailSql.Str(fromName)),
              ("@id", MailSql.Str(messageId))));
    else if (fromName is not null)
      MailSql.Exec(db, tx, "UPDATE messages SET from_name = @n WHERE id = @id",
          MailSql.P(("@n", MailSql.Str(fromName)), ("@id", MailSql.Str(messageId))));

    // The raw copy is stored only when there are bytes and a blobs directory; otherwise the row
    // keeps raw_blob_id NULL and ReadRawBlob returns null.
    if (rawRfc822 is not null && rawRfc822.Length > 0 && !string.IsNullOrWhiteSpace(blobsDirectory))
      StoreRaw(db, tx, mailboxId, messageId, rawRfc822, blobsDirectory, now);

    tx.Commit();
    return messageId;
  }

  /// <summary>Room for <paramref name="extraBytes"/> more against the mailbox's
  /// quota.</summary>
  public static bool FitsQuota(ElvitiaDatabase db, string mailboxId, long extraBytes)
  {
    // A missing mailbox reports no room instead of throwing.
    var row = MailSql.Query(db,
        "SELECT quota_bytes, used_bytes FROM mailboxes WHERE id = @id",
        MailSql.P(("@id", MailSql.Str(mailboxId))));
    if (row.Rows.Count == 0)
      return false;
    // The limit is inclusive: with quota 100 and used 90, an extra 10 fits (100 <= 100) but 11
    // does not.
    return row.Rows[0][1].AsInt64 + extraBytes <= row.Rows[0][0].AsInt64;
  }

  /// <summary>The stored raw RFC822 of one mailbox-owned message. Null when the
  /// message has no raw copy or is gone.</summary>
  public static byte[]? ReadRawBlob(ElvitiaDatabase db, string mailboxId, string messageId)
  {
    // Going through Get first means a message owned by another mailbox reads as absent.
    if (Get(db, mailboxId, messageId) is null)
      return null;
    var hit = MailSql.Query(db,
        "SELECT raw_blob_id FROM messages WHERE id = @id AND mailbox_id = @m",
        MailSql.P(("@id", MailSql.Str(messageId)), ("@m", MailSql.Str(mailboxId))));
    // A NULL raw_blob_id means the raw copy was never stored.
    if (hit.Rows.Count == 0 || hit.Rows[0][0].IsNullLike)
      return null;
    var path = MailSql.Query(db, "SELECT path FROM blobs WHERE id = @id",
        MailSql.P(("@id", MailSql.Str(hit.Rows[0][0].AsString))));
    // Both a missing blobs row and a missing file on disk yield null, not an exception.
    return path.Rows.Count == 0 || !File.Exists(path.Rows[0][0].AsString)
        ? null
        : File.ReadAllBytes(path.Rows[0][0].AsString);
  }

  /// <summary>Creates a reply draft in this mailbox's Drafts, addressed back to
  /// the original sender with the quoted original text and the original's
  /// Internet-Message-Id as <c>in_reply_to</c>; the original is marked
  /// answered.</summary>
  public static string CreateReply(ElvitiaDatabase db, string mailboxId, string messageId,
      string fromAddress, DateTimeOffset now)
  {
    // The original must belong to this mailbox; its body is read through the same ownership check.
    var original = Get(db, mailboxId, messageId)
        ?? throw new KeyNotFoundException(messageId);
    var (text, _) = GetBody(db, mailboxId, messageId);

    // Adds the prefix once: "Hello" becomes "Re: Hello", an empty subject becomes "Re:", and "RE:
    // Hello" stays as it is because of the case-insensitive check.
    var subject = original.Subject ?? "";
    if (!subject.StartsWith("Re:", StringComparison.OrdinalIgnoreCase))
      subject = string.IsNullOrWhiteSpace(subject) ? "Re:" : "Re: " + subject;

    // The quoted header uses the stored DateUtc string and sender address verbatim, followed by a
    // blank line and the original plain text.
    var quoted = "On " + original.DateUtc + " " + original.FromAddress + " wrote:\r\n\r\n" + text;
    // The reply goes to the original sender alone, with no Cc or Bcc, and is created in Drafts
    // through CreateDraft, which commits on its own.
    var draft = CreateDraft(db, mailboxId, fromAddress,
        new OutboundMessage(subject, quoted, null,
            [new MailAddress(original.FromAddress, original.FromName)], [], [], null, now), now);
    // This second transaction runs after the draft already exists, setting in_reply_to on the
    // draft and the Answered flag on the original.
    using var tx = db.BeginTransaction();
    MailSql.Exec(db, tx,
        "UPDATE messages SET in_reply_to = @r WHERE id = @id",
        MailSql.P(("@r", MailSql.Str(original.InternetMessageId)), ("@id", MailSql.Str(draft))));
    // OR-ing keeps the original's existing flags; this update does not touch change_seq or the
    // change log.
    var answered = (MessageFlags)(original.Flags | (int)MessageFlags.Answered);
    MailSql.Exec(db, tx, "UPDATE messages SET flags = @f WHERE id = @id",
        MailSql.P(("@f", MailSql.Int((int)answered)), ("@id", MailSql.Str(messageId))));
    tx.Commit();
    return draft;
  }

  /// <summary>The mailbox's folder holding a well-known role, or null when
  /// the mailbox has none.</summary>
  public static string? WellKnownFolderId(ElvitiaDatabase db, string mailboxId, string wellKnown)
  {
    // Resolves a role name such as "inbox", "drafts", "sentitems", "outbox" or "deleteditems" to
    // this mailbox's folder id through folder_well_known.
    var hit = MailSql.Query(db,
        "SELECT folder_id FROM folder_well_known WHERE mailbox_id = @m AND well_known = @w",
        MailSql.P(("@m", MailSql.Str(mailboxId)), ("@w", MailSql.Str(wellKnown))));
    return hit.Rows.Count == 0 ? null : hit.Rows[0][0].AsString;
  }

  /// <summary>Creates a draft in this mailbox's Drafts folder (<c>Draft</c> in
  /// its flags).</summary>
  public static string CreateDraft(ElvitiaDatabase db, string mailboxId,
      string fromAddress, OutboundMessage message, DateTimeOffset now)
  {
    // A draft is stored with Draft as its only flag, so it counts as unread in Drafts until it is
    // marked read.
    var folderId = WellKnownFolderId(db, mailboxId, "drafts")
        ?? throw new InvalidOperationException("Mailbox has no drafts folder.");
    using var tx = db.BeginTransaction();
    var id = InsertMessage(db, tx, mailboxId, folderId, fromAddress, message, now,
        MessageFlags.Draft, queue: false, senderAddress: null);
    tx.Commit();
    return id;
  }

  /// <summary>Sends a new message: validated, allow-listed, stored in Sent Items
  /// when <paramref name="saveToSentItems"/> (else in the Outbox), and queued
  /// once per recipient.</summary>
  public static string Send(ElvitiaDatabase db, string mailboxId, string fromAddress,
      OutboundMessage message, DateTimeOffset now, bool saveToSentItems,
      string? senderAddress = null)
  {
    // Validation and the allow-list check run before any transaction opens; a failure in either
    // throws with nothing written.
    ValidateSend(message);
    // To, Cc and Bcc are all checked together, so one disallowed Bcc address blocks the whole
    // send.
    MailboxAllowlist.EnsureAllowed(db, mailboxId, message.To.Concat(message.Cc).Concat(message.Bcc));
    // Sent Items must exist even when the message will be stored in the Outbox instead.
    var sentItems = WellKnownFolderId(db, mailboxId, "sentitems")
        ?? throw new InvalidOperationException("Mailbox has no sentitems folder.");
    using var tx = db.BeginTransaction();
    var folderId = saveToSentItems ? sentItems : WellKnownFolderId(db, mailboxId, "outbox");
    // Seen keeps the folder's unread count unchanged, and queue: true makes InsertMessage add one
    // send row per recipient in this same transaction.
    var id = InsertMessage(db, tx, mailboxId, folderId!, fromAddress, message, now,
        MessageFlags.Seen, queue: true, senderAddress: senderAddress);
    tx.Commit();
    return id;
  }

  /// <summary>Sends an existing draft: it moves to Sent Items as a seen,
  /// non-draft message and is queued once per recipient.</summary>
  public static void SendDraft(ElvitiaDatabase db, string mailboxId, string messageId,
      string fromAddress, DateTimeOffset now, string? senderAddress = null)
  {
    // The Sent Items lookup happens before the transaction, so a mailbox without one fails before
    // anything is read or changed.
    var sentItems = WellKnownFolderId(db, mailboxId, "sentitems")
        ?? throw new InvalidOperationException("Mailbox has no sentitems folder.");
    using var tx = db.BeginTransaction();
    var hit = MailSql.Query(db, tx,
        "SELECT flags, subject, from_addr, from_name, size_bytes, folder_id FROM messages WHERE id = @id AND mailbox_id = @m",
        MailSql.P(("@id", MailSql.Str(messageId)), ("@m", MailSql.Str(mailboxId))));
    if (hit.Rows.Count == 0)
      throw new KeyNotFoundException(messageId);
    // Only a message that still carries the Draft flag can be sent; a message that was already
    // sent has lost that flag.
    if (!((MessageFlags)hit.Rows[0][0].AsInt64).HasFlag(MessageFlags.Draft))
      throw new InvalidOperationException("Only a draft can be sent.");

    // Recipients come from the stored rows, not from the caller, so the draft's last saved To, Cc
    // and Bcc are what get queued and checked.
    var recipients = LoadRecipients(db, tx, messageId);
    if (recipients.Count == 0)
      throw new InvalidOperationException("A send needs at least one recipient.");
    if (recipients.Count > MaxRecipients)
      throw new InvalidOperationException($"A send may have at most {MaxRecipients} recipients.");
    MailboxAllowlist.EnsureAllowed(db, mailboxId, recipients);

    var date = now.UtcDateTime.ToString("o");
    // One sequence number covers the message's change_seq and its change-log entry.
    var seq = NextSeq(db, tx, mailboxId);
    var draftFolder = hit.Rows[0][5].AsString;
    // The Seen check uses the draft's current flags, so a draft that was marked read does not
    // lower its folder's unread count.
    var draftUnread = ((MessageFlags)hit.Rows[0][0].AsInt64).HasFlag(MessageFlags.Seen) ? 0 : 1;
    // The draft leaves its current folder, which is not assumed to be Drafts. Sent Items gains
    // only total_count, since the message is stored as Seen below.
    MailSql.Exec(db, tx,
        "UPDATE folders SET total_count = total_count - 1, unread_count = unread_count - @u WHERE id = @id",
        MailSql.P(("@u", MailSql.Int(draftUnread)), ("@id", MailSql.Str(draftFolder))));
    MailSql.Exec(db, tx,
        "UPDATE folders SET total_count = total_count + 1 WHERE id = @id",
        MailSql.P(("@id", MailSql.Str(sentItems))));
    // The flags are replaced by Seen alone, which drops Draft and any other flags, and both dates
    // are reset to the send time.
    MailSql.Exec(db, tx,
        "UPDATE messages SET folder_id = @f, flags = @flags, date_utc = @d, received_utc = @d,\n    change_seq = @seq, sender_addr = @sender\nWHERE id = @id",
        MailSql.P(("@f", MailSql.Str(sentItems)), ("@flags", MailSql.Int((int)MessageFlags.Seen)),
            ("@d", MailSql.Str(date)), ("@seq", MailSql.Int(seq)),
            ("@sender", MailSql.Str(senderAddress)), ("@id", MailSql.Str(messageId))));
    // The queued rows share the date used on the message, so next_attempt equals the send time.
    Enqueue(db, tx, mailboxId, messageId, fromAddress, recipients, date);
    LogChange(db, tx, mailboxId, seq, "message", messageId, "upsert", date);
    tx.Commit();
  }

  /// <summary>The mailbox's messages, newest first, optionally within one
  /// folder: skips <paramref name="skip"/>, returns at most
  /// <paramref name="top"/>.</summary>
  public static IReadOnlyList<StoredMessage> List(ElvitiaDatabase db, string mailboxId,
      string? folderId, int top, int skip)
  {
    // The whole mailbox or folder is fetched newest first; paging is then done in memory.
    var sql = folderId is null
        ? "SELECT id, folder_id, thread_id, internet_message_id, subject, from_addr, from_name,\n       date_utc, received_utc, size_bytes, flags, importance, has_attachments, snippet, change_seq\nFROM messages WHERE mailbox_id = @m\nORDER BY date_utc DESC"
        : "SELECT id, folder_id, thread_id, internet_message_id, subject, from_addr, from_name,\n       date_utc, received_utc, size_bytes, flags, importance, has_attachments, snippet, change_seq\nFROM messages WHERE mailbox_id = @m AND folder_id = @f\nORDER BY date_utc DESC";
    var rows = folderId is null
        ? MailSql.Query(db, sql, MailSql.P(("@m", MailSql.Str(mailboxId))))
        : MailSql.Query(db, sql, MailSql.P(("@m", MailSql.Str(mailboxId)), ("@f", MailSql.Str(folderId))));
    var page = new List<StoredMessage>();
    var i = 0;
    // With skip 2 and top 3 over ten rows, rows 0 and 1 are passed over, rows 2 to 4 are added,
    // and the loop stops on row 5 because the page already holds three.
    foreach (var row in rows.Rows)
    {
      // The post-increment counts every row, so exactly skip rows are dropped before any are kept.
      if (i++ < skip)
        continue;
      // A top of zero or less returns an empty page.
      if (page.Count >= top)
        break;
      page.Add(ReadStored(row));
    }
    return page;
  }

  /// <summary>Metadata for one mailbox-owned message.</summary>
  public static StoredMessage? Get(ElvitiaDatabase db, string mailboxId, string messageId)
  {
    // The column list must match the positions ReadStored reads.
    var rows = MailSql.Query(db,
        "SELECT id, folder_id, thread_id, internet_message_id, subject, from_addr, from_name,\n       date_utc, received_utc, size_bytes, flags, importance, has_attachments, snippet, change_seq\nFROM messages WHERE mailbox_id = @m AND id = @id",
        MailSql.P(("@m", MailSql.Str(mailboxId)), ("@id", MailSql.Str(messageId))));
    return rows.Rows.Count == 0 ? null : ReadStored(rows.Rows[0]);
  }

  /// <summary>A message's text and HTML bodies; both null when the mailbox
  /// does not own the message.</summary>
  public static (string? Text, string? Html) GetBody(ElvitiaDatabase db, string mailboxId, string messageId)
  {
    // Ownership first: a message is only readable through its own mailbox.
    if (MailSql.Query(db,
            "SELECT id FROM messages WHERE mailbox_id = @m AND id = @id",
            MailSql.P(("@m", MailSql.Str(mailboxId)), ("@id", MailSql.Str(messageId)))).Rows.Count == 0)
      return (null, null);
    // A missing body row reads as an empty body, not a missing message.
    var hit = MailSql.Query(db,
        "SELECT text_plain, text_html FROM bodies WHERE message_id = @id",
        MailSql.P(("@id", MailSql.Str(messageId))));
    // An owned message without a bodies row yields an empty string for text.
    if (hit.Rows.Count == 0)
      return ("", null);
    // NULL columns become null, so a message with only HTML returns a null text part.
    var text = hit.Rows[0][0].IsNullLike ? null : hit.Rows[0][0].AsString;
    var html = hit.Rows[0][1].IsNullLike ? null : hit.Rows[0][1].AsString;
    return (text, html);
  }

  /// <summary>Partial update: read and flagged state, and a whole-draft
  /// rewrite — but only while the message is a draft.</summary>
  public static StoredMessage Patch(ElvitiaDatabase db, string mailboxId, string messageId,
      bool? isRead, bool? isFlagged, OutboundMessage? draft, DateTimeOffset now)
  {
    // The read, both flag changes, the optional draft rewrite and the counter update share one
    // transaction.
    using var tx = db.BeginTransaction();
    var hit = MailSql.Query(db, tx,
        "SELECT flags, folder_id FROM messages WHERE id = @id AND mailbox_id = @m",
        MailSql.P(("@id", MailSql.Str(messageId)), ("@m", MailSql.Str(mailboxId))));
    if (hit.Rows.Count == 0)
      throw new KeyNotFoundException(messageId);
    var flags = (MessageFlags)hit.Rows[0][0].AsInt64;
    var folderId = hit.Rows[0][1].AsString;
    // The unread state before the change is kept so the folder's unread count can be moved by
    // exactly one below.
    var wasUnread = !flags.HasFlag(MessageFlags.Seen);

    // Each null argument leaves its flag as stored; true sets the bit and false clears it.
    if (isRead is true)
      flags |= MessageFlags.Seen;
    else if (isRead is false)
      flags &= ~MessageFlags.Seen;
    if (isFlagged is true)
      flags |= MessageFlags.Flagged;
    else if (isFlagged is false)
      flags &= ~MessageFlags.Flagged;

    // The Draft check uses the flags after the read and flagged changes; those changes never touch
    // Draft.
    if (draft is not null)
    {
      if (!flags.HasFlag(MessageFlags.Draft))
        throw new InvalidOperationException("Only a draft can be rewritten.");
      // The snippet is the first 256 characters of the text body, or of the HTML body when there
      // is no text.
      var snippetSource = draft.TextBody ?? draft.HtmlBody ?? "";
      var snippet = snippetSource.Length <= 256 ? snippetSource : snippetSource[..256];
      MailSql.Exec(db, tx,
          "UPDATE messages SET subject = @s, snippet = @snip WHERE id = @id",
          MailSql.P(("@s", MailSql.Str(draft.Subject)), ("@snip", MailSql.Str(snippet)),
              ("@id", MailSql.Str(messageId))));
      // Bodies are stored cut to 4000 characters by Truncate, and size_bytes is not recalculated
      // by a rewrite.
      MailSql.Exec(db, tx, "UPDATE bodies SET text_plain = @t, text_html = @h WHERE message_id = @id",
          MailSql.P(("@t", MailSql.Str(Truncate(draft.TextBody))),
              ("@h", MailSql.Str(Truncate(draft.HtmlBody))), ("@id", MailSql.Str(messageId))));
      // Recipients are replaced wholesale, so an empty To, Cc or Bcc list in the rewrite removes
      // that kind.
      MailSql.Exec(db, tx, "DELETE FROM recipients WHERE message_id = @id",
          MailSql.P(("@id", MailSql.Str(messageId))));
      InsertRecipients(db, tx, messageId, "to", draft.To);
      InsertRecipients(db, tx, messageId, "cc", draft.Cc);
      InsertRecipients(db, tx, messageId, "bcc", draft.Bcc);
      // Search tokens are rebuilt from the new subject, snippet and text body.
      MailSql.Exec(db, tx, "DELETE FROM search_tokens WHERE message_id = @id",
          MailSql.P(("@id", MailSql.Str(messageId))));
      foreach (var token in SearchTokenizer.Tokenize(draft.Subject, snippet, draft.TextBody))
        MailSql.Exec(db, tx,
            "INSERT INTO search_tokens (mailbox_id, message_id, token) VALUES (@m, @id, @t)",
            MailSql.P(("@m", MailSql.Str(mailboxId)), ("@id", MailSql.Str(messageId)),
                ("@t", MailSql.Str(token))));
    }

    var date = now.UtcDateTime.ToString("o");
    // The change sequence advances even when no flag or body actually changed.
    var seq = NextSeq(db, tx, mailboxId);
    MailSql.Exec(db, tx, "UPDATE messages SET flags = @f, change_seq = @s WHERE id = @id",
        MailSql.P(("@f", MailSql.Int((int)flags)), ("@s", MailSql.Int(seq)),
            ("@id", MailSql.Str(messageId))));
    var nowUnread = !flags.HasFlag(MessageFlags.Seen);
    // The unread count moves only on a real change: an unread message marked read gives -1,
    // marking it read again gives nothing.
    if (wasUnread != nowUnread)
      MailSql.Exec(db, tx, "UPDATE folders SET unread_count = unread_count + @d WHERE id = @id",
          MailSql.P(("@d", MailSql.Int(nowUnread ? 1 : -1)), ("@id", MailSql.Str(folderId))));
    LogChange(db, tx, mailboxId, seq, "message", messageId, "upd", date);
    tx.Commit();
    // Reads the message again after the commit, so the caller sees the stored state.
    return Get(db, mailboxId, messageId)!;
  }

  /// <summary>Moves a message to another folder of the same mailbox, keeping
  /// both folders' total and unread counts in step.</summary>
  public static StoredMessage Move(ElvitiaDatabase db, string mailboxId, string messageId,
      string destinationFolderId, DateTimeOffset now)
  {
    using var tx = db.BeginTransaction();
    var hit = MailSql.Query(db, tx,
        "SELECT flags, folder_id FROM messages WHERE id = @id AND mailbox_id = @m",
        MailSql.P(("@id", MailSql.Str(messageId)), ("@m", MailSql.Str(mailboxId))));
    if (hit.Rows.Count == 0)
      throw new KeyNotFoundException(messageId);
    // The destination must belong to the same mailbox, so a folder id from another mailbox is
    // rejected.
    if (MailSql.Query(db, tx, "SELECT id FROM folders WHERE id = @id AND mailbox_id = @m",
            MailSql.P(("@id", MailSql.Str(destinationFolderId)), ("@m", MailSql.Str(mailboxId)))).Rows.Count == 0)
      throw new InvalidOperationException("Destination folder not found.");

    var flags = (MessageFlags)hit.Rows[0][0].AsInt64;
    var fromFolder = hit.Rows[0][1].AsString;
    // Moving into the current folder is a no-op that leaves the counters and change log untouched.
    if (StringComparer.Ordinal.Equals(fromFolder, destinationFolderId))
    {
      tx.Commit();
      return Get(db, mailboxId, messageId)!;
    }

    // An unread message carries its unread count from the old folder to the new one; a Seen one
    // moves only total_count.
    var unread = flags.HasFlag(MessageFlags.Seen) ? 0 : 1;
    MailSql.Exec(db, tx,
        "UPDATE folders SET total_count = total_count - 1, unread_count = unread_count - @u WHERE id = @id",
        MailSql.P(("@u", MailSql.Int(unread)), ("@id", MailSql.Str(fromFolder))));
    MailSql.Exec(db, tx,
        "UPDATE folders SET total_count = total_count + 1, unread_count = unread_count + @u WHERE id = @id",
        MailSql.P(("@u", MailSql.Int(unread)), ("@id", MailSql.Str(destinationFolderId))));
    var date = now.UtcDateTime.ToString("o");
    var seq = NextSeq(db, tx, mailboxId);
    MailSql.Exec(db, tx, "UPDATE messages SET folder_id = @f, change_seq = @s WHERE id = @id",
        MailSql.P(("@f", MailSql.Str(destinationFolderId)), ("@s", MailSql.Int(seq)),
            ("@id", MailSql.Str(messageId))));
    LogChange(db, tx, mailboxId, seq, "message", messageId, "upd", date);
    tx.Commit();
    return Get(db, mailboxId, messageId)!;
  }

  /// <summary>
  /// Deletes a message. Outside Deleted Items it is moved there (returns false);
  /// inside Deleted Items it is removed for good and its storage reclaimed
  /// (returns true).
  /// </summary>
  public static bool Delete(ElvitiaDatabase db, string mailboxId, string messageId,
      DateTimeOffset now, string? blobsDirectory = null)
  {
    // Ownership is checked through Get, so another mailbox's message is reported as not found.
    var existing = Get(db, mailboxId, messageId);
    if (existing is null)
      throw new KeyNotFoundException(messageId);
    var deletedItems = WellKnownFolderId(db, mailboxId, "deleteditems");
    if (deletedItems is null)
      throw new InvalidOperationException("Mailbox has no deleteditems folder.");
    // A message outside Deleted Items goes through Move, which keeps counters and the change log;
    // only a second delete removes it for good.
    if (!StringComparer.Ordinal.Equals(existing.FolderId, deletedItems))
    {
      Move(db, mailboxId, messageId, deletedItems, now);
      return false;
    }

    // From here the message is purged permanently inside one transaction.
    using var tx = db.BeginTransaction();
    var freed = new List<(string Id, string Path)>();
    var flags = (MessageFlags)existing.Flags;
    var unread = flags.HasFlag(MessageFlags.Seen) ? 0 : 1;
    MailSql.Exec(db, tx,
        "UPDATE folders SET total_count = total_count - 1, unread_count = unread_count - @u WHERE id = @id",
        MailSql.P(("@u", MailSql.Int(unread)), ("@id", MailSql.Str(existing.FolderId))));
    // SizeBytes includes both the body length and any raw copy added by StoreRaw, so the mailbox
    // gets back all it was charged.
    MailSql.Exec(db, tx, "UPDATE mailboxes SET used_bytes = used_bytes - @sz WHERE id = @id",
        MailSql.P(("@sz", MailSql.Int(existing.SizeBytes)), ("@id", MailSql.Str(mailboxId))));
    // Without a blobs directory, the attachment and raw-blob references are left as they are and
    // only the rows below are removed.
    if (!string.IsNullOrWhiteSpace(blobsDirectory))
    {
      // Release this message's own attachments and its raw blob before the
      // message row goes.
      MailboxAttachments.PurgeForMessage(db, tx, messageId, blobsDirectory, freed);
      var blob = MailSql.Query(db, tx, "SELECT raw_blob_id FROM messages WHERE id = @id",
          MailSql.P(("@id", MailSql.Str(messageId))));
      if (blob.Rows.Count > 0 && !blob.Rows[0][0].IsNullLike)
        MailboxAttachments.Release(db, tx, blob.Rows[0][0].AsString, blobsDirectory, freed);
    }
    // Child rows go before the message row, and any queued sends for the message are dropped with
    // it.
    MailSql.Exec(db, tx, "DELETE FROM recipients WHERE message_id = @id",
        MailSql.P(("@id", MailSql.Str(messageId))));
    MailSql.Exec(db, tx, "DELETE FROM bodies WHERE message_id = @id",
        MailSql.P(("@id", MailSql.Str(messageId))));
    MailSql.Exec(db, tx, "DELETE FROM search_tokens WHERE message_id = @id",
        MailSql.P(("@id", MailSql.Str(messageId))));
    MailSql.Exec(db, tx, "DELETE FROM send_queue WHERE message_id = @id",
        MailSql.P(("@id", MailSql.Str(messageId))));
    MailSql.Exec(db, tx, "DELETE FROM messages WHERE id = @id",
        MailSql.P(("@id", MailSql.Str(messageId))));
    // The "del" entry is logged under a fresh sequence so delta readers see the removal.
    var date = now.UtcDateTime.ToString("o");
    var seq = NextSeq(db, tx, mailboxId);
    LogChange(db, tx, mailboxId, seq, "message", messageId, "del", date);
    tx.Commit();
    // The freed files are deleted only after the commit, so files are removed once the rows that
    // referred to them are gone for good.
    MailboxAttachments.DeleteFreed(db, freed);
    return true;
  }

  /// <summary>Changes for one mailbox after <paramref name="cursor"/>, oldest
  /// first, at most <paramref name="take"/>: resource, resource id, operation
  /// and sequence number.</summary>
  public static IReadOnlyList<(string, string, string, long)>
      Delta(ElvitiaDatabase db, string mailboxId, long cursor, int take)
  {
    // Every change after the cursor is fetched in ascending sequence; the take limit is applied
    // while reading.
    var rows = MailSql.Query(db,
        "SELECT seq, resource, resource_id, op\nFROM change_log\nWHERE mailbox_id = @m AND seq > @c\nORDER BY seq",
        MailSql.P(("@m", MailSql.Str(mailboxId)), ("@c", MailSql.Int(cursor))));
    var changes = new List<(string, string, string, long)>();
    foreach (var row in rows.Rows)
    {
      // The tuple reorders the columns to resource, resource id, operation and then sequence.
      changes.Add((row[1].AsString, row[2].AsString, row[3].AsString, row[0].AsInt64));
      if (changes.Count >= take)
        break;
    }
    return changes;
  }

  /// <summary>A message's recipients of one kind (<c>to</c>, <c>cc</c>,
  /// <c>bcc</c>).</summary>
  public static IReadOnlyList<MailAddress> Recipients(ElvitiaDatabase db,
      string messageId, string kind)
  {
    // The rows are looked up by message id and kind only; the display name is null when the column
    // is NULL.
    var rows = MailSql.Query(db,
        "SELECT address, display_name FROM recipients WHERE message_id = @id AND kind = @k",
        MailSql.P(("@id", MailSql.Str(messageId)), ("@k", MailSql.Str(kind))));
    var list = new List<MailAddress>();
    foreach (var row in rows.Rows)
      list.Add(new MailAddress(row[0].AsString, row[1].IsNullLike ? null : row[1].AsString));
    return list;
  }

  /// <summary>
  /// Counts To, Cc and Bcc together: zero or more than 100 in total is rejected.
  /// </summary>
  private static void ValidateSend(OutboundMessage message)
  {
    var recipients = message.To.Count + message.Cc.Count + message.Bcc.Count;
    if (recipients == 0)
      throw new InvalidOperationException("A send needs at least one recipient.");
    if (recipients > MaxRecipients)
      throw new InvalidOperationException($"A send may have at most {MaxRecipients} recipients.");
  }

  /// <summary>
  /// Writes a new message with its thread, body, recipients, tokens and counters inside the
  /// caller's transaction; the caller commits.
  /// </summary>
  private static string InsertMessage(ElvitiaDatabase db, ElvitiaTransaction tx,
      string mailboxId, string folderId, string fromAddress, OutboundMessage message,
      DateTimeOffset now, MessageFlags flags, bool queue, string? senderAddress)
  {
    // Only one body counts toward size: the UTF-8 length of the text body, or of the HTML body
    // when text is null, so "héllo" counts 6 bytes.
    var bodyLength = System.Text.Encoding.UTF8.GetByteCount(
        message.TextBody ?? message.HtmlBody ?? "");
    if (bodyLength > MaxMessageBytes)
      throw new InvalidOperationException("Message exceeds 25 MiB.");
    var quota = MailSql.Query(db, tx, "SELECT quota_bytes, used_bytes FROM mailboxes WHERE id = @id",
        MailSql.P(("@id", MailSql.Str(mailboxId))));
    var used = quota.Rows[0][1].AsInt64;
    var max = quota.Rows[0][0].AsInt64;
    // The quota check runs inside the transaction and assumes the mailbox row exists.
    if (used + bodyLength > max)
      throw new InvalidOperationException("Mailbox quota exceeded.");

    // The message's own date wins over now, and the same date fills date_utc, received_utc and the
    // thread's last_utc.
    var date = (message.Date ?? now).UtcDateTime.ToString("o");
    var id = Guid.NewGuid().ToString();
    // Each message gets a new thread of its own; nothing here joins it to an earlier thread.
    var threadId = Guid.NewGuid().ToString();
    // Without a Message-ID, one is made from the id and the sender's domain.
    var domain = fromAddress.Contains('@', StringComparison.Ordinal)
        ? fromAddress[(fromAddress.IndexOf('@') + 1)..] : "local";
    // A missing Message-Id is synthesized as "<id@domain>", where domain is the text after the
    // first '@' of the sender, or "local" when there is none.
    var internetId = string.IsNullOrWhiteSpace(message.InternetMessageId)
        ? $"<{id}@{domain}>"
        : message.InternetMessageId;
    var snippetSource = message.TextBody ?? message.HtmlBody ?? "";
    var snippet = snippetSource.Length <= 256 ? snippetSource : snippetSource[..256];
    var seq = NextSeq(db, tx, mailboxId);
    string? fromName = null;

    // The thread keeps the normalized subject, with reply and forward prefixes, case and extra
    // spaces removed.
    MailSql.Exec(db, tx,
        "INSERT INTO threads (id, mailbox_id, subject_norm, last_utc)\nVALUES (@id, @m, @s, @u)",
        MailSql.P(("@id", MailSql.Str(threadId)), ("@m", MailSql.Str(mailboxId)),
            ("@s", MailSql.Str(NormalizeSubject(message.Subject))), ("@u", MailSql.Str(date))));
    // Defaults are fixed here: no in_reply_to, from_name or raw blob, importance 1, no
    // attachments, and envelope_from equal to the header From.
    MailSql.Exec(db, tx,
        "INSERT INTO messages\n    (id, mailbox_id, folder_id, thread_id, internet_message_id, in_reply_to, date_utc, received_utc,\n     from_addr, from_name, sender_addr, subject, snippet, size_bytes, has_attachments, importance,\n     flags, envelope_from, raw_blob_id, change_seq)\nVALUES\n    (@id, @m, @f, @th, @mid, NULL, @d, @d, @from, NULL, @sender, @subj, @snip, @sz, 0, 1, @flags, @from, NULL, @seq)",
        MailSql.P(
            ("@id", MailSql.Str(id)), ("@m", MailSql.Str(mailboxId)), ("@f", MailSql.Str(folderId)),
            ("@th", MailSql.Str(threadId)), ("@mid", MailSql.Str(internetId)),
            ("@d", MailSql.Str(date)), ("@from", MailSql.Str(fromAddress)),
            ("@subj", MailSql.Str(message.Subject)), ("@snip", MailSql.Str(snippet)),
            ("@sz", MailSql.Int(bodyLength)), ("@flags", MailSql.Int((int)flags)),
            ("@sender", MailSql.Str(senderAddress)), ("@seq", MailSql.Int(seq))));
    // Stored bodies are cut to 4000 characters, while size_bytes above counts the full body.
    MailSql.Exec(db, tx,
        "INSERT INTO bodies (message_id, text_plain, text_html) VALUES (@id, @t, @h)",
        MailSql.P(("@id", MailSql.Str(id)), ("@t", MailSql.Str(Truncate(message.TextBody))),
            ("@h", MailSql.Str(Truncate(message.HtmlBody)))));
    InsertRecipients(db, tx, id, "to", message.To);
    InsertRecipients(db, tx, id, "cc", message.Cc);
    InsertRecipients(db, tx, id, "bcc", message.Bcc);
    // The mailbox is charged the same body length that passed the quota check.
    MailSql.Exec(db, tx,
        "UPDATE mailboxes SET used_bytes = used_bytes + @sz WHERE id = @id",
        MailSql.P(("@sz", MailSql.Int(bodyLength)), ("@id", MailSql.Str(mailboxId))));
    // total_count is raised here, and unread_count too when the message is not Seen.
    MailSql.Exec(db, tx,
        "UPDATE folders SET total_count = total_count + 1, unread_count = unread_count + @u WHERE id = @id",
        MailSql.P(("@u", MailSql.Int(flags.HasFlag(MessageFlags.Seen) ? 0 : 1)), ("@id", MailSql.Str(folderId))));

    // fromName is always null here, so the display name is not tokenized at insert time.
    foreach (var token in SearchTokenizer.Tokenize(
        message.Subject, fromAddress, fromName, snippet, message.TextBody))
      MailSql.Exec(db, tx,
          "INSERT INTO search_tokens (mailbox_id, message_id, token) VALUES (@m, @id, @t)",
          MailSql.P(("@m", MailSql.Str(mailboxId)), ("@id", MailSql.Str(id)),
              ("@t", MailSql.Str(token))));
    // Only Send passes queue: true; drafts and inbound mail are never queued.
    if (queue)
    {
      var recipients = message.To.Concat(message.Cc).Concat(message.Bcc).ToList();
      Enqueue(db, tx, mailboxId, id, fromAddress, recipients, date);
    }
    LogChange(db, tx, mailboxId, seq, "message", id, "upsert", date);
    return id;
  }

  /// <summary>Stores a message's raw RFC822 as a ref-counted, content-addressed
  /// blob, charging its size to the message row and the mailbox's used
  /// bytes.</summary>
  private static void StoreRaw(ElvitiaDatabase db, ElvitiaTransaction tx, string mailboxId,
      string messageId, byte[] raw, string blobsDirectory, DateTimeOffset now)
  {
    // The lower-case SHA-256 hex of the bytes serves as both the blob id and the file name, so
    // identical raw messages share one file.
    var hash = Convert.ToHexString(SHA256.HashData(raw)).ToLowerInvariant();
    Directory.CreateDirectory(blobsDirectory);
    var path = Path.Combine(blobsDirectory, hash);
    // An existing file with this hash is not written again.
    if (!File.Exists(path))
      File.WriteAllBytes(path, raw);
    // The first reference creates the blobs row with ref_count 1; each later identical message
    // increments it.
    var exists = MailSql.Query(db, tx, "SELECT ref_count FROM blobs WHERE id = @id",
        MailSql.P(("@id", MailSql.Str(hash)))).Rows.Count > 0;
    if (!exists)
      MailSql.Exec(db, tx,
          "INSERT INTO blobs (id, size_bytes, path, created_utc, ref_count)\nVALUES (@id, @sz, @p, @u, 1)",
          MailSql.P(("@id", MailSql.Str(hash)), ("@sz", MailSql.Int(raw.Length)),
              ("@p", MailSql.Str(path)), ("@u", MailSql.Str(now.UtcDateTime.ToString("o")))));
    else
      MailSql.Exec(db, tx, "UPDATE blobs SET ref_count = ref_count + 1 WHERE id = @id",
          MailSql.P(("@id", MailSql.Str(hash))));
    // The raw size is added on top of the body length already stored, and the mailbox is charged
    // for it even when the file was shared.
    MailSql.Exec(db, tx, "UPDATE messages SET raw_blob_id = @b, size_bytes = size_bytes + @sz WHERE id = @id",
        MailSql.P(("@b", MailSql.Str(hash)), ("@sz", MailSql.Int(raw.Length)), ("@id", MailSql.Str(messageId))));
    MailSql.Exec(db, tx, "UPDATE mailboxes SET used_bytes = used_bytes + @sz WHERE id = @id",
        MailSql.P(("@sz", MailSql.Int(raw.Length)), ("@id", MailSql.Str(mailboxId))));
  }

  /// <summary>One queued send row per recipient.</summary>
  private static void Enqueue(ElvitiaDatabase db, ElvitiaTransaction tx, string mailboxId,
      string messageId, string from, IReadOnlyList<MailAddress> recipients, string utc)
  {
    // One row per recipient, so a message to three addresses queues three independent deliveries,
    // and a repeated address is queued twice.
    foreach (var rcpt in recipients)
    {
      // New rows start as 'queued' with zero attempts and next_attempt equal to the send time;
      // only the bare address goes into envelope_to, without the display name.
      MailSql.Exec(db, tx,
          "INSERT INTO send_queue\n    (id, mailbox_id, message_id, envelope_from, envelope_to, state, attempts,\n     next_attempt, last_error, remote_mx, smtp_code, created_utc, updated_utc)\nVALUES\n    (@id, @m, @mid, @from, @to, 'queued', 0, @utc, NULL, NULL, NULL, @utc, @utc)",
          MailSql.P(
              ("@id", MailSql.Str(Guid.NewGuid().ToString())),
              ("@m", MailSql.Str(mailboxId)),
              ("@mid", MailSql.Str(messageId)),
              ("@from", MailSql.Str(from)),
              ("@to", MailSql.Str(rcpt.Address)),
              ("@utc", MailSql.Str(utc))));
    }
  }

  private static void InsertRecipients(ElvitiaDatabase db, ElvitiaTransaction tx,
      string messageId, string kind, IReadOnlyList<MailAddress> list)
  {
    // One row per address, all of the given kind, keeping the optional display name.
    foreach (var a in list)
      MailSql.Exec(db, tx,
          "INSERT INTO recipients (message_id, kind, address, display_name) VALUES (@id, @k, @a, @n)",
          MailSql.P(("@id", MailSql.Str(messageId)), ("@k", MailSql.Str(kind)),
              ("@a", MailSql.Str(a.Address)), ("@n", MailSql.Str(a.Name))));
  }

  /// <summary>
  /// Merges To, Cc and Bcc into one list for queueing and allow-list checks.
  /// </summary>
  private static List<MailAddress> LoadRecipients(ElvitiaDatabase db, ElvitiaTransaction tx,
      string messageId)
  {
    var rows = MailSql.Query(db, tx,
        "SELECT address, display_name FROM recipients WHERE message_id = @id AND kind IN ('to', 'cc', 'bcc')",
        MailSql.P(("@id", MailSql.Str(messageId))));
    var list = new List<MailAddress>();
    foreach (var row in rows.Rows)
      list.Add(new MailAddress(row[0].AsString, row[1].IsNullLike ? null : row[1].AsString));
    return list;
  }

  /// <summary>
  /// The next number is one above the highest logged sequence for this mailbox.
  /// </summary>
  private static long NextSeq(ElvitiaDatabase db, ElvitiaTransaction tx, string mailboxId)
  {
    var rows = MailSql.Query(db, tx,
        "SELECT MAX(seq) FROM change_log WHERE mailbox_id = @m",
        MailSql.P(("@m", MailSql.Str(mailboxId))));
    // A mailbox with no log entries starts at 1; with a highest seq of 7 the next is 8.
    return rows.Rows.Count == 0 || rows.Rows[0][0].IsNullLike ? 1 : rows.Rows[0][0].AsInt64 + 1;
  }

  /// <summary>
  /// Appends one entry to the mailbox's change log that Delta reads.
  /// </summary>
  private static void LogChange(ElvitiaDatabase db, ElvitiaTransaction tx, string mailboxId,
      long seq, string resource, string resourceId, string op, string utc)
  {
    MailSql.Exec(db, tx,
        "INSERT INTO change_log (mailbox_id, seq, resource, resource_id, op, at_utc)\nVALUES (@m, @s, @r, @id, @op, @u)",
        MailSql.P(("@m", MailSql.Str(mailboxId)), ("@s", MailSql.Int(seq)), ("@r", MailSql.Str(resource)),
            ("@id", MailSql.Str(resourceId)), ("@op", MailSql.Str(op)), ("@u", MailSql.Str(utc))));
  }

  /// <summary>
  /// Maps the fixed 15-column SELECT used by List and Get onto StoredMessage by position; columns
  /// 3, 4, 6 and 13 may be NULL.
  /// </summary>
  private static StoredMessage ReadStored(Row row) => new(
      row[0].AsString, row[1].AsString, row[2].AsString,
      row[3].IsNullLike ? null : row[3].AsString,
      row[4].IsNullLike ? null : row[4].AsString, row[5].AsString,
      row[6].IsNullLike ? null : row[6].AsString, row[7].AsString, row[8].AsString,
      (int)row[9].AsInt64, (int)row[10].AsInt64, (int)row[11].AsInt64, (int)row[12].AsInt64,
      row[13].IsNullLike ? null : row[13].AsString, row[14].AsInt64);

  /// <summary>
  /// Produces the thread subject key; blank or null subjects give an empty string.
  /// </summary>
  private static string NormalizeSubject(string? subject)
  {
    if (string.IsNullOrWhiteSpace(subject))
      return "";
    var value = subject.Trim();
    // Strips repeated prefixes: "  Re: FW:  Project   Plan " loses "Re:" and then "FW:", leaving
    // "Project   Plan".
    while (value.StartsWith("re:", StringComparison.OrdinalIgnoreCase) ||
           value.StartsWith("fw:", StringComparison.OrdinalIgnoreCase) ||
           value.StartsWith("fwd:", StringComparison.OrdinalIgnoreCase))
      value = value[(value.IndexOf(':') + 1)..].Trim();
    // Lower-cases and collapses whitespace runs to single spaces, so the example ends as "project
    // plan".
    return string.Join(' ', value.ToLowerInvariant().Split(
        (char[]?)null, StringSplitOptions.RemoveEmptyEntries));
  }

  /// <summary>
  /// Caps stored bodies at 4000 characters; null stays null.
  /// </summary>
  private static string? Truncate(string? value)
      => value is null ? null
          : value.Length > 4000 ? value[..4000] : value;
}
