using AlnoVio.Execution;
using AlnoVio.Values;
using Elvitia.Mail.Store;

namespace Elvitia.Mail.Smtp;

/// <summary>Delivers queued outbound messages and bounces the ones that fail.
///
/// One pass picks up everything that is due (<c>state</c> queued or deferred, <c>next_attempt</c>
/// at or before now), delivers each row locally or hands it to the delivery client, and writes
/// the outcome back. A permanent refusal (5xx) becomes a DSN and goes no further. A transient
/// failure is put back behind an exponential backoff until the age or attempts cap, at which
/// point it is finalized exactly like a permanent failure: bounced to the sender, and marked
/// with whatever is known about the last cause rather than nothing.
///
/// Local recipients are recognized through <see cref="MailboxMail.ResolveLocalMailbox"/> and
/// delivered directly through <see cref="MailboxMail.DeliverInbound"/>.</summary>
public sealed class QueueDrainer
{
    public QueueDrainer(ISmtpDelivery delivery, string mailDomain, string dkimSelector, string dkimPem, string? blobsDirectory = null, string? reportingMta = null)
    {
        Delivery = delivery;
        MailDomain = mailDomain;
        DkimSelector = dkimSelector;
        DkimPem = dkimPem;
        BlobsDirectory = blobsDirectory;
        m_reportingMta = reportingMta;
    }

    /// <summary>What goes in the Reporting-MTA field: the configured hostname, with the mail
    /// domain as the fallback.</summary>
    public string ReportingMta => string.IsNullOrWhiteSpace(m_reportingMta) ? MailDomain : m_reportingMta;

    private readonly string? m_reportingMta;

    public ISmtpDelivery Delivery { get; }
    private readonly string MailDomain;
    private readonly string DkimSelector;
    private readonly string DkimPem;
    private readonly string? BlobsDirectory;

    /// <summary>How long a message is allowed to sit before it is given up on.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(4);

    /// <summary>How long a message must have been failing before the sender is told, once,
    /// that it is delayed.</summary>
    public static readonly TimeSpan DelayNoticeAfter = TimeSpan.FromHours(4);

    /// <summary>Delivery attempts per message before it is given up on.</summary>
    public const int MaxAttempts = 40;

    /// <summary>The retry backoff for attempt number <paramref name="attempt"/>: progressively
    /// longer gaps, so a remote system that is actually down is not hammered.</summary>
    public static TimeSpan Backoff(int attempt) => attempt switch
    {
        <= 1 => TimeSpan.FromMinutes(1),
        2 => TimeSpan.FromMinutes(5),
        3 => TimeSpan.FromMinutes(15),
        4 => TimeSpan.FromMinutes(30),
        5 => TimeSpan.FromHours(1),
        6 => TimeSpan.FromHours(2),
        _ => TimeSpan.FromHours(4),
    };

    /// <summary>Runs one pass over the queue. Returns the number of messages it dealt with.</summary>
    public async Task<int> DrainOnceAsync(ElvitiaDatabase db, DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        // next_attempt is compared as text, so every writer must store it in the same UTC
        // round-trip ("o") form, which sorts in time order.
        var rs = MailSql.Query(db,
            "SELECT id, mailbox_id, message_id, envelope_from, envelope_to, attempts, created_utc, last_error\n" +
            "FROM send_queue\n" +
            "WHERE (state = 'queued' OR state = 'deferred') AND next_attempt <= @now",
            MailSql.P(("@now", MailSql.Str(now.UtcDateTime.ToString("o")))));

        // The pass works on this snapshot: rows that become due while it runs wait for the next
        // pass.
        var jobs = rs.Rows.Select(row => (
            Id: row[0].AsString, MailboxId: row[1].AsString, MessageId: row[2].AsString,
            EnvelopeFrom: row[3].AsString, EnvelopeTo: row[4].AsString,
            Attempts: (int)row[5].AsInt64, Created: DateTimeOffset.Parse(row[6].AsString),
            LastError: row[7].IsNullLike ? null : row[7].AsString)).ToList();

        var count = 0;
        foreach (var job in jobs)
        {
            // Cancellation is honoured only between messages, so each row's outcome is written in
            // full; rows not reached stay due for the next pass.
            cancellationToken.ThrowIfCancellationRequested();
            var (id, _, messageId, from, to, attempts, created, _) = job;

            // The age and attempts caps apply regardless of outcome: such a message is finalized
            // exactly like a permanent failure, bounced to the sender with the reason that ended it.
            if (attempts >= MaxAttempts || now - created >= MaxAge)
            {
                // Checked before any attempt, so a row already at a cap is not tried again. The
                // sender gets a plain reason, while the stored diagnostic keeps the last technical
                // error.
                Bounce(db, job.MailboxId, id, messageId, from, to, attempts, now,
                    diagnostic: ExpiredDiagnostic(attempts, now - created, job.LastError),
                    senderText: ExpiredDiagnostic(attempts, now - created, "the recipient's mail server did not accept the message in time"),
                    smtpCode: 550, status: "4.4.7");
                count++;
                continue;
            }

            try
            {
                // The same classification the write path uses decides whether the recipient is local.
                var localId = MailboxMail.ResolveLocalMailbox(db, to);
                if (localId is not null)
                {
                    // Local delivery skips DKIM signing and the delivery client entirely.
                    var local = MimeFactory.Build(db, messageId);
                    DeliverLocal(db, localId, from, to, local, now);
                    // Counts as an attempt and records 250 even though no SMTP exchange took
                    // place; the "local" diagnostic marks the difference.
                    Mark(db, id, "delivered", attempts + 1, now, null, 250);
                    RecordEvent(db, id, now, "delivered", smtpCode: 250, diagnostic: "local");
                    count++;
                    // Skips the shared count++ at the bottom so the row is counted once.
                    continue;
                }

                // An IOException lands in the general catch, so a missing path is deferred and
                // retried like a network failure.
                if (Delivery is null) throw new IOException("No outbound SMTP path is configured.");
                MailLog.Info($"outbound attempt to={to} from={from} attempt={attempts + 1}");

                var mime = MimeFactory.Build(db, messageId);
                // Signing happens after the message is built and before it is handed over. The
                // signing domain follows the envelope sender's domain.
                if (DkimPem is not null) Dkim.Sign(mime, DkimPem, DkimDomain(from, MailDomain), DkimSelector);
                await Delivery.DeliverAsync(from, to, mime, cancellationToken).ConfigureAwait(false);
                MailLog.Info($"outbound delivered to={to} from={from}");

                // `delivered` is terminal and the row stays.
                Mark(db, id, "delivered", attempts + 1, now, null, 250);
                RecordEvent(db, id, now, "delivered", smtpCode: 250, diagnostic: null);
            }
            catch (SmtpPermanentFailureException ex)
            {
                // A refusal is final: bounce now, and never put the row back to be tried again.
                var diagnostic = MailDeliveryError.Format(ex, $"to={to} from={from} attempt={attempts + 1}");
                MailLog.Warn($"outbound bounced {diagnostic}");
                // The attempt just made counts. There is no continue, so the row is counted by the
                // count++ at the bottom of the loop.
                Bounce(db, job.MailboxId, id, messageId, from, to, attempts + 1, now, diagnostic, ex.SenderReason,
                    smtpCode: ex.StatusCode, status: "5.0.0");
            }
            catch (Exception ex)
            {
                // Cut to 500 characters, the size stored in last_error.
                var error = MailDeliveryError.Truncate(MailDeliveryError.Format(ex, $"to={to} from={from} attempt={attempts + 1}"), 500);
                // Wording for the sender, kept apart from the technical error above.
                var reason = SenderReason.Of(ex);
                // The gap follows the attempt just made; the first failure (attempts 0) waits 1
                // minute.
                var next = now + Backoff(attempts + 1);
                // Expiry is judged on when the next try would happen, so a retry that would only
                // expire is bounced now. With prompt passes the gaps total about 3h51m by attempt
                // 7, then 4h each. Attempt 30 comes at about 95h51m, and its next try would be
                // past 96h, so the age cap usually ends a message before MaxAttempts.
                if (attempts + 1 >= MaxAttempts || next - created >= MaxAge)
                {
                    MailLog.Warn($"outbound expired {error}");
                    var expired = ExpiredDiagnostic(attempts + 1, now - created, error);
                    Bounce(db, job.MailboxId, id, messageId, from, to, attempts + 1, now,
                        diagnostic: expired,
                        senderText: ExpiredDiagnostic(attempts + 1, now - created, reason),
                        smtpCode: 550, status: "4.4.7");
                    count++;
                    continue;
                }
                MailLog.Warn($"outbound deferred {error}");
                // smtp_code is left untouched here; only Mark writes it.
                MailSql.Exec(db,
                    "UPDATE send_queue\n" +
                    "SET state = 'deferred', attempts = @a, next_attempt = @n, last_error = @e, updated_utc = @u\n" +
                    "WHERE id = @id",
                    MailSql.P(("@a", MailSql.Int(attempts + 1)), ("@n", MailSql.Str(next.UtcDateTime.ToString("o"))),
                        ("@e", MailSql.Str(error)), ("@u", MailSql.Str(now.UtcDateTime.ToString("o"))), ("@id", MailSql.Str(id))));
                RecordEvent(db, id, now, "deferred", null, error);

                // The sender gets one delayed-DSN, once, the first time a message has been
                // failing for `DelayNoticeAfter`. Checked against the events that already exist
                // rather than a flag, so there is no state to keep consistent across a crash: if
                // the notice was written, it is there, and if not, the next tick tries again.
                if (now - created >= DelayNoticeAfter)
                    NotifyDelayOnce(db, job.MailboxId, id, messageId, from, to, now, created + MaxAge, reason);
            }
            count++;
        }
        return count;
    }

    /// <summary>
    /// next_attempt is not changed. Delivered and bounced rows leave the queue only because the
    /// drain query selects by state.
    /// </summary>
    private static void Mark(ElvitiaDatabase db, string id, string state, int attempts, DateTimeOffset now, string? error, int code) =>
        MailSql.Exec(db,
            "UPDATE send_queue\n" +
            "SET state = @s, attempts = @a, last_error = @e, smtp_code = @c, updated_utc = @u\n" +
            "WHERE id = @id",
            MailSql.P(("@s", MailSql.Str(state)), ("@a", MailSql.Int(attempts)), ("@e", MailSql.Str(error)),
                ("@c", MailSql.Int(code)), ("@u", MailSql.Str(now.UtcDateTime.ToString("o"))), ("@id", MailSql.Str(id))));

    /// <summary>Marks the queue entry bounced and, when it can, tells the sender: a real
    /// RFC 3464 report message appended to the Inbox, byte for byte what `DsnReport` generates.</summary>
    private void Bounce(ElvitiaDatabase db, string mailboxId, string queueId, string messageId,
        string envelopeFrom, string envelopeTo, int attempts, DateTimeOffset now, string diagnostic, string senderText, int smtpCode, string status = "5.0.0")
    {
        // The row is final before any report is built.
        Mark(db, queueId, "bounced", attempts, now, MailDeliveryError.Truncate(diagnostic, 500), smtpCode);

        // The null Return-Path suppression applies: a DSN about a DSN would loop forever.
        if (string.IsNullOrEmpty(envelopeFrom)) { RecordEvent(db, queueId, now, "bounced", smtpCode, diagnostic); return; }

        // The original may be absent; the subject is then passed as null.
        var original = MailboxMail.Get(db, mailboxId, messageId);
        // Both parts identify the reporting MTA (RFC 3464 Reporting-MTA).
        var reporting = ReportingMta;
        var humanText = DsnReport.HumanText(reporting, envelopeTo, senderText, smtpCode, status);
        var report = DsnReport.Rfc3464(reporting, envelopeTo, senderText, smtpCode, original?.Subject,
            status: status, messageId: "dsn-" + queueId + "@" + MailDomain);
        MailboxMail.DeliverInbound(db, mailboxId, fromAddress: "mailer-daemon@" + MailDomain,
            fromName: "Mail Delivery Subsystem", subject: DsnReport.Subject(original?.Subject),
            text: humanText, html: null, internetMessageId: "<dsn-" + queueId + "@" + MailDomain + ">",
            "", to: new[] { new MailAddress(envelopeFrom, null) }, now, rawRfc822: report, blobsDirectory: BlobsDirectory);
        // With a sender, the event is dsn_sent; the bounced event is recorded only when there is
        // no sender.
        RecordEvent(db, queueId, now, "dsn_sent", smtpCode, diagnostic);
    }

    /// <summary>
    /// Days fold into hours and minutes are zero-padded: 3 attempts over 1 day 3h 5m gives "expired
    /// after 3 attempts over 27h05m".
    /// </summary>
    public static string ExpiredDiagnostic(int attempts, TimeSpan age, string? lastError) =>
        $"expired after {attempts} attempt{(attempts == 1 ? "" : "s")} over {(int)age.TotalHours}h{age.Minutes:00}m" +
        (string.IsNullOrWhiteSpace(lastError) ? "" : $"; last error: {lastError.Trim()}");

    /// <summary>Tells the sender, once, that a message they sent is being delayed, and that it
    /// is still being delivered. Written the same way and through the same door as a bounce,
    /// so it shows up in their Inbox. Skipped when there is no envelope sender, for the same
    /// reason a bounce is: a DSN about a DSN is how mail loops forever.</summary>
    private void NotifyDelayOnce(ElvitiaDatabase db, string mailboxId, string queueId, string messageId,
        string envelopeFrom, string envelopeTo, DateTimeOffset now, DateTimeOffset retryUntil, string senderText)
    {
        if (string.IsNullOrEmpty(envelopeFrom)) return;
        // The existing delay_dsn event is the only record that the notice went out.
        if (MailSql.Query(db, "SELECT id FROM delivery_events WHERE queue_id = @q AND event = 'delay_dsn'",
            MailSql.P(("@q", MailSql.Str(queueId)))).Rows.Count > 0) return;

        var original = MailboxMail.Get(db, mailboxId, messageId);
        var reporting = ReportingMta;
        // 451 and 4.0.0 say the message is still being tried, until retryUntil.
        var humanText = DsnReport.HumanText(reporting, envelopeTo, senderText, 451, "4.0.0", retryUntil);
        var report = DsnReport.Rfc3464(reporting, envelopeTo, senderText, 451, original?.Subject,
            status: "4.0.0", messageId: "dsn-delay-" + queueId + "@" + MailDomain, retryUntil: retryUntil);
        MailboxMail.DeliverInbound(db, mailboxId, fromAddress: "mailer-daemon@" + MailDomain,
            fromName: "Mail Delivery Subsystem", subject: DsnReport.DelaySubject(original?.Subject),
            text: humanText, html: null, internetMessageId: "<dsn-delay-" + queueId + "@" + MailDomain + ">",
            "", to: new[] { new MailAddress(envelopeFrom, null) }, now, rawRfc822: report, blobsDirectory: BlobsDirectory);
        RecordEvent(db, queueId, now, "delay_dsn", 451, senderText);
    }

    /// <summary>Hands a message for a local mailbox straight to this side's own store, over the
    /// same wire-level representation, because that is how the store takes things in anyway.</summary>
    private void DeliverLocal(ElvitiaDatabase db, string mailboxId, string envelopeFrom, string envelopeTo, MimeKit.MimeMessage mime, DateTimeOffset now)
    {
        // The header From is preferred; the envelope sender stands in when it is missing or blank.
        var from = mime.From.Mailboxes.FirstOrDefault();
        var fromAddress = string.IsNullOrWhiteSpace(from?.Address) ? envelopeFrom : from!.Address;
        // Normalized to exactly one pair of angle brackets.
        var messageId = mime.MessageId is null ? null : "<" + mime.MessageId.Trim('<', '>') + ">";

        using var raw = new MemoryStream();
        // The serialized bytes are stored as the message's raw form alongside the parsed fields.
        mime.WriteTo(raw);
        MailboxMail.DeliverInbound(db, mailboxId, fromAddress, fromName: from?.Name,
            subject: mime.Subject, text: mime.TextBody, html: mime.HtmlBody,
            internetMessageId: messageId, envelopeFrom, to: new[] { new MailAddress(envelopeTo, null) }, now, rawRfc822: raw.ToArray(), blobsDirectory: BlobsDirectory);
    }

    /// <summary>Appends a delivery_events row. <paramref name="name"/> is one of: delivered,
    /// deferred, bounced, dsn_sent, delay_dsn.</summary>
    private static void RecordEvent(ElvitiaDatabase db, string queueId, DateTimeOffset now, string name, int? smtpCode, string? diagnostic) =>
        MailSql.Exec(db,
            "INSERT INTO delivery_events (id, queue_id, at_utc, event, remote_mx, smtp_code, diagnostic)\n" +
            "VALUES (@id, @q, @u, @e, NULL, @c, @d)",
            MailSql.P(("@id", MailSql.Str(Guid.NewGuid().ToString("D"))), ("@q", MailSql.Str(queueId)),
                ("@u", MailSql.Str(now.UtcDateTime.ToString("o"))), ("@e", MailSql.Str(name)),
                ("@c", smtpCode is { } code ? MailSql.Int(code) : MailSql.Str(null)),
                ("@d", MailSql.Str(diagnostic is { Length: > 1024 } d ? d[..1024] : diagnostic))));

    /// <summary>
    /// Takes the text after the last '@', trimmed and lower-cased. A missing, leading or trailing
    /// '@' gives the fallback.
    /// </summary>
    private static string DkimDomain(string envelopeFrom, string fallback)
    {
        var at = envelopeFrom.LastIndexOf('@');
        return at > 0 && at < envelopeFrom.Length - 1 ? envelopeFrom[(at + 1)..].Trim().ToLowerInvariant() : fallback;
    }
}
