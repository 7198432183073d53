/*
 * Builds a delivery status notice for one recipient, either a failure or, when retryUntil is set,
 * a delay; that one value switches the heading, the Action field, the subject and the
 * Will-Retry-Until field. Rfc3464 puts the HumanText output first in a multipart/report, adds a
 * machine-readable delivery-status part after it, and serializes the whole message to bytes.
 */
using MimeKit;

namespace Elvitia.Mail.Smtp;

/// <summary>Builds non-delivery and delivery-delay notifications.</summary>
public static class DsnReport
{
    /// <summary>Plain-text body that says what happened to the message and what to do.</summary>
    public static string HumanText(string hostname, string envelopeTo, string diagnostic, int smtpCode,
        string status = "5.0.0", DateTimeOffset? retryUntil = null)
    {
        // A null retryUntil means the failure is final; otherwise the retry deadline is shown in
        // UTC to the minute.
        var heading = retryUntil is null
            ? $"Your message to {envelopeTo} could not be delivered."
            : $"Your message to {envelopeTo} has not been delivered yet. The mail system will keep trying " +
              $"until {retryUntil.Value.UtcDateTime:yyyy-MM-dd HH:mm} UTC. You do not need to resend it.";
        // The trailing fields repeat the per-recipient status block so that a plain-text reader
        // sees the same Action and Status values.
        return $"This is the mail system at {hostname}.\n\n{heading}\n\nDiagnostic: {smtpCode} {diagnostic}\n\n" +
               $"Reporting-MTA: dns; {hostname}\nFinal-Recipient: rfc822; {envelopeTo}\nAction: {(retryUntil is null ? "failed" : "delayed")}\nStatus: {status}";
    }

    /// <summary>A multipart/report DSN. <paramref name="messageId"/> sets the notice's own Message-ID.</summary>
    public static byte[] Rfc3464(string hostname, string envelopeTo, string diagnostic, int smtpCode,
        string originalSubject, string status = "5.0.0", string messageId = null, DateTimeOffset? retryUntil = null)
    {
        var message = new MimeMessage();
        message.From.Add(new MailboxAddress("Mail Delivery Subsystem", "mailer-daemon@" + hostname));
        message.To.Add(MailboxAddress.Parse(envelopeTo));
        message.Subject = retryUntil is null ? Subject(originalSubject) : DelaySubject(originalSubject);
        // Any angle brackets are stripped, so a messageId such as <a@b> is stored as a@b.
        if (!string.IsNullOrWhiteSpace(messageId))
            message.MessageId = messageId.Trim('<', '>');

        var report = new MultipartReport("delivery-status");
        report.Add(new TextPart("plain") { Text = HumanText(hostname, envelopeTo, diagnostic, smtpCode, status, retryUntil) });

        var status2 = new MessageDeliveryStatus();
        // The per-message group has to come before the per-recipient group, which is why this
        // group is added first and the recipient group is added at 178.
        status2.StatusGroups.Add(new HeaderList { { "Reporting-MTA", $"dns; {hostname}" } });
        // OneLine keeps a multi-line diagnostic on one header line.
        var recipient = new HeaderList
        {
            { "Final-Recipient", $"rfc822; {envelopeTo}" },
            { "Action", retryUntil is null ? "failed" : "delayed" },
            { "Status", status },
            { "Diagnostic-Code", $"smtp; {smtpCode} {OneLine(diagnostic)}" }
        };
        // Only a delay notice promises further attempts, and the deadline is written in RFC 822
        // date form.
        if (retryUntil is not null)
            recipient.Add("Will-Retry-Until", MimeKit.Utils.DateUtils.FormatDate(retryUntil.Value));
        status2.StatusGroups.Add(recipient);
        report.Add(status2);
        message.Body = report;

        using var stream = new MemoryStream();
        message.WriteTo(stream);
        return stream.ToArray();
    }

    /// <summary>Subject for an outbound non-delivery notification.</summary>
    public static string Subject(string originalSubject) =>
        "Undelivered Mail Returned to Sender" + (string.IsNullOrWhiteSpace(originalSubject) ? "" : ": " + originalSubject);

    /// <summary>Subject for an outbound delay notification.</summary>
    public static string DelaySubject(string originalSubject) =>
        "Delivery Status Notification (Delay)" + (string.IsNullOrWhiteSpace(originalSubject) ? "" : ": " + originalSubject);

    /// <summary>
    /// Each control character becomes one space without collapsing, so the length stays the same:
    /// "550\r\nNo" becomes "550  No".
    /// </summary>
    private static string OneLine(string value) => new(value.Select(c => char.IsControl(c) ? ' ' : c).ToArray());
}
