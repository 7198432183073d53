using AlnoVio.Execution;
using Elvitia.Mail.Store;
using MimeKit;

namespace Elvitia.Mail.Smtp;

/// <summary>
/// Rebuilds a stored message as MIME: header fields from the messages row, To/Cc from its
/// recipients (Bcc stays on the envelope only), text/HTML from bodies and the attachment blobs.
/// </summary>
public static class MimeFactory
{
    public static MimeMessage Build(ElvitiaDatabase db, string messageId)
    {
        // The column order here fixes the indices below: 0 from address, 1 from name, 2 sender, 3
        // subject, 4 message id, 5 in-reply-to, 6 date.
        var rows = MailSql.Query(db,
            "SELECT from_addr, from_name, sender_addr, subject, internet_message_id, in_reply_to, date_utc\n" +
            "FROM messages WHERE id = @id",
            MailSql.P(("@id", MailSql.Str(messageId)))).Rows;
        if (rows.Count == 0)
            throw new InvalidOperationException($"Message '{messageId}' not found.");
        var row = rows[0];
        // Null-like columns read as null.
        string? Text(int i) => row[i].IsNullLike ? null : row[i].AsString;

        var mime = new MimeMessage();
        // A missing display name becomes empty; the address column is read directly.
        mime.From.Add(new MailboxAddress(Text(1) ?? string.Empty, row[0].AsString));
        // The Sender header names who actually sent on behalf of From (a shared mailbox member).
        if (Text(2) is { Length: > 0 } sender && !string.Equals(sender, row[0].AsString, StringComparison.OrdinalIgnoreCase))
            mime.Sender = new MailboxAddress(string.Empty, sender);
        foreach (var to in MailboxMail.Recipients(db, messageId, "to"))
            mime.To.Add(new MailboxAddress(to.Name ?? string.Empty, to.Address));
        foreach (var cc in MailboxMail.Recipients(db, messageId, "cc"))
            mime.Cc.Add(new MailboxAddress(cc.Name ?? string.Empty, cc.Address));
        mime.Subject = Text(3) ?? string.Empty;
        // Stored ids may carry angle brackets; MimeKit takes the bare id.
        if (Text(4) is { Length: > 0 } internetId)
            mime.MessageId = internetId.Trim('<', '>');
        if (Text(5) is { Length: > 0 } inReplyTo)
            mime.InReplyTo = inReplyTo.Trim('<', '>');
        // A missing or unreadable date leaves whatever Date the new message already had.
        // RoundtripKind keeps the stored offset.
        if (DateTimeOffset.TryParse(Text(6), System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out var date))
            mime.Date = date;

        var body = MailSql.Query(db, "SELECT text_plain, text_html FROM bodies WHERE message_id = @id",
            MailSql.P(("@id", MailSql.Str(messageId)))).Rows;
        var builder = new BodyBuilder();
        // A message without a bodies row gets an empty body.
        if (body.Count > 0)
        {
            builder.TextBody = body[0][0].IsNullLike ? null : body[0][0].AsString;
            builder.HtmlBody = body[0][1].IsNullLike ? null : body[0][1].AsString;
        }
        foreach (var attachment in MailboxAttachments.ForMime(db, messageId))
        {
            // Each blob is read whole into memory.
            var bytes = File.ReadAllBytes(attachment.BlobPath);
            // Inline parts become linked resources so the HTML can reference them by Content-ID.
            var part = attachment.Inline
                ? builder.LinkedResources.Add(attachment.Name, bytes, ContentType.Parse(attachment.ContentType))
                : builder.Attachments.Add(attachment.Name, bytes, ContentType.Parse(attachment.ContentType));
            if (attachment.ContentId is { Length: > 0 } cid)
                part.ContentId = cid.Trim('<', '>');
        }
        mime.Body = builder.ToMessageBody();
        return mime;
    }

    public static byte[] ToBytes(ElvitiaDatabase db, string messageId)
    {
        // The message is disposed once it has been written.
        using var mime = Build(db, messageId);
        using var stream = new MemoryStream();
        mime.WriteTo(stream);
        return stream.ToArray();
    }
}
