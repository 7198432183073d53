using System.Linq;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using AlnoVio.Execution;
using Elvitia.Mail.Store;
using MimeKit;

namespace Elvitia.Mail.Smtp;

/// <summary>
/// Public SMTP listener for messages arriving from other mail systems. Deliberately NOT authenticated,
/// unlike the submission ports: authentication is how senders identify themselves, but anyone may
/// legitimately send TO an address this server is authoritative for. Every other guard applies.
/// </summary>
public sealed class InboundSmtpServer : IAsyncDisposable
{
    /// <summary>A message is already a bounded thing; an unbounded one is a DoS, not mail.</summary>
    public const int MaxMessageBytes = 25 * 1024 * 1024;

    private readonly TcpListener _listener;
    private readonly Task _accept;
    private readonly CancellationTokenSource _cts = new();

    public InboundSmtpServer(ElvitiaDatabase db, string mailDomain, string hostname,
        IPAddress bind, int port, bool requireProxy, string blobsDirectory = null,
        X509Certificate2 startTlsCertificate = null)
    {
        Database = db;
        MailDomain = mailDomain;
        Hostname = hostname;
        RequireProxy = requireProxy;
        BlobsDirectory = blobsDirectory;
        StartTlsCertificate = startTlsCertificate;
        _listener = new TcpListener(bind, port);
        _listener.Start();
        // Read after Start, so an asked port of 0 reports the port actually assigned.
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        // The listener accepts as soon as it is constructed. Only DisposeAsync stops the loop.
        _accept = Task.Run(() => AcceptLoopAsync(_cts.Token));
    }

    /// <summary>Where inbound attachments are materialized. Null keeps everything inline.</summary>
    private string BlobsDirectory { get; }

    /// <summary>Optional TLS identity. Null keeps delivery plaintext-only.</summary>
    private X509Certificate2 StartTlsCertificate { get; }

    /// <summary>The actual bound port (useful when 0 was asked for an ephemeral port).</summary>
    public int Port { get; }

    /// <summary>
    /// True when every inbound connection must open with a PROXY preamble. The listener will not
    /// silently fall back to the socket address.
    /// </summary>
    public bool RequireProxy { get; }

    /// <summary>Domain this listener is authoritative for.</summary>
    public string MailDomain { get; }

    /// <summary>Name announced in EHLO/banner lines.</summary>
    public string Hostname { get; }

    private ElvitiaDatabase Database { get; }

    private async Task AcceptLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var client = await _listener.AcceptTcpClientAsync(cancellationToken).ConfigureAwait(false);
                // Sessions are fire-and-forget: their exceptions never reach this loop, and
                // DisposeAsync does not wait for them. They share the token, so cancelling reaches
                // them.
                _ = Task.Run(() => SessionAsync(client, cancellationToken), cancellationToken);
            }
        }
        // Both are the normal way this loop ends: a cancel request, or DisposeAsync's
        // _listener.Stop() racing this await.
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
    }

    private async Task SessionAsync(TcpClient client, CancellationToken cancellationToken)
    {
        // Disposes the client on every exit, including the early return after a bad preamble.
        using var _ = client;
        await using var stream = client.GetStream();
        // A fronted deployment must name the real peer: without the preamble the only address here
        // is the proxy's. Any failure — including a client that did not send the preamble at all —
        // drops the session.
        ProxySource? peer = null;
        if (RequireProxy)
        {
            // peer stays null when no preamble is required, and the Received header then says
            // "from unknown".
            try { peer = await ProxyPreamble.ReadAsync(stream, cancellationToken).ConfigureAwait(false); }
            catch { return; }
        }
        // The writer's newline is CRLF because it terminates SMTP response lines.
        Stream smtp = stream;
        // Latin-1 maps each byte to one char, so lines survive byte-for-byte. Decoding as text
        // happens per command below and in the DATA buffer.
        var reader = new StreamReader(smtp, Encoding.Latin1, false, -1, leaveOpen: true);
        // AutoFlush sends every reply before the next read. UTF8Encoding(false) writes no BOM into
        // the reply stream.
        var writer = new StreamWriter(smtp, new UTF8Encoding(false), -1, leaveOpen: true) { NewLine = "\r\n", AutoFlush = true };
        await writer.WriteLineAsync("220 " + Hostname + " ESMTP elvitia-mail").ConfigureAwait(false);

        string mailFrom = null;
        var rcpt = new List<string>();
        // Each local mailbox is a recipient once per transaction, however many RCPT lines name it.
        var rcptMailboxes = new HashSet<string>();
        var tls = false;
        while (!cancellationToken.IsCancellationRequested)
        {
            var line = await ReadLineAsync(reader, cancellationToken).ConfigureAwait(false);
            if (line is null)
                break;
            // The Latin-1 round trip restores the raw bytes, which are then read as UTF-8 for
            // SMTPUTF8 addresses. Invalid sequences become replacement characters.
            line = Encoding.UTF8.GetString(Encoding.Latin1.GetBytes(line));

            // EHLO and HELO get the same reply and leave any transaction state intact.
            if (Starts(line, "EHLO") || Starts(line, "HELO"))
            {
                await writer.WriteLineAsync("250-" + Hostname).ConfigureAwait(false);
                // Advertises the same limit that the DATA handling enforces.
                await writer.WriteLineAsync("250-SIZE " + MaxMessageBytes).ConfigureAwait(false);
                await writer.WriteLineAsync("250-8BITMIME").ConfigureAwait(false);
                await writer.WriteLineAsync("250-ENHANCEDSTATUSCODES").ConfigureAwait(false);
                // Advertised only when a certificate identity is loaded and the channel is plaintext;
                // otherwise a client that takes the offer would have nothing to upgrade with.
                if (StartTlsCertificate is not null && !tls)
                    await writer.WriteLineAsync("250-STARTTLS").ConfigureAwait(false);
                // The hyphen-free "250 " line ends the multi-line reply, so it must stay last.
                await writer.WriteLineAsync("250 SMTPUTF8").ConfigureAwait(false);
                continue;
            }

            if (Starts(line, "STARTTLS"))
            {
                if (StartTlsCertificate is null || tls)
                {
                    await writer.WriteLineAsync("454 4.7.0 TLS not available").ConfigureAwait(false);
                    continue;
                }
                await writer.WriteLineAsync("220 2.0.0 Ready to start TLS").ConfigureAwait(false);
                // The 220 must leave in plaintext before any handshake bytes.
                await writer.FlushAsync(cancellationToken).ConfigureAwait(false);
                // Encryption only: the peer proves nothing by this handshake, so nothing derived from
                // the channel is ever presented as an authentication result.
                reader.Dispose();
                await writer.DisposeAsync().ConfigureAwait(false);
                // leaveInnerStreamOpen keeps the network stream owned by the await using above.
                var ssl = new SslStream(stream, leaveInnerStreamOpen: true);
                await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                {
                    ServerCertificate = StartTlsCertificate,
                    // The certificate is for wire encryption only, so no revocation check is made.
                    ClientCertificateRequired = false,
                    CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                }, cancellationToken).ConfigureAwait(false);
                // Reassigned so the cleanup after the loop disposes the SslStream.
                smtp = ssl;
                tls = true;
                reader = new StreamReader(smtp, Encoding.Latin1, false, -1, leaveOpen: true);
                writer = new StreamWriter(smtp, new UTF8Encoding(false), -1, leaveOpen: true) { NewLine = "\r\n", AutoFlush = true };
                continue;
            }

            if (Starts(line, "MAIL FROM:"))
            {
                // Starts a new transaction and drops earlier recipients. "<>" yields an empty,
                // non-null sender, which still satisfies the DATA check.
                mailFrom = ExtractAddress(line["MAIL FROM:".Length..]);
                rcpt.Clear();
                rcptMailboxes.Clear();
                await writer.WriteLineAsync("250 2.1.0 OK").ConfigureAwait(false);
                continue;
            }

            if (Starts(line, "RCPT TO:"))
            {
                var to = ExtractAddress(line["RCPT TO:".Length..]);
                // Only recipients this instance is authoritative for are accepted: otherwise a public
                // listener is an open relay, refused with a hard SMTP code so the sender is told.
                var mailbox = MailboxMail.ResolveLocalMailbox(Database, to);
                if (mailbox is null)
                {
                    await writer.WriteLineAsync("550 5.1.1 User unknown").ConfigureAwait(false);
                    continue;
                }
                // A second RCPT resolving to the same mailbox still gets 250 but adds nothing. The
                // first spelling is kept.
                if (rcptMailboxes.Add(mailbox))
                    rcpt.Add(to);
                await writer.WriteLineAsync("250 2.1.5 OK").ConfigureAwait(false);
                continue;
            }

            if (Starts(line, "DATA"))
            {
                // A 503 leaves the transaction state as it was.
                if (mailFrom is null || rcpt.Count == 0)
                {
                    await writer.WriteLineAsync("503 5.5.1 Need MAIL and RCPT").ConfigureAwait(false);
                    continue;
                }
                await writer.WriteLineAsync("354 Start mail input").ConfigureAwait(false);
                // Null means the connection closed before the terminating dot; the session ends
                // without a reply.
                var data = await ReadDataAsync(reader, cancellationToken).ConfigureAwait(false);
                if (data is null)
                    break;
                // The buffer stops growing just past the limit, so this check sees any runaway
                // body.
                if (data.Length > MaxMessageBytes)
                {
                    await writer.WriteLineAsync("552 5.3.4 Message too large").ConfigureAwait(false);
                    continue;
                }
                try
                {
                    // Runs synchronously on the session task. Only an InvalidOperationException
                    // mentioning "quota" or "25 MiB" earns 552. Every other failure, including
                    // "Need a From address." and "User unknown", earns 451.
                    Deliver(data, mailFrom, rcpt, peer);
                    await writer.WriteLineAsync("250 2.0.0 Queued").ConfigureAwait(false);
                }
                catch (InvalidOperationException quota) when (
                       quota.Message.Contains("quota", StringComparison.OrdinalIgnoreCase) ||
                       quota.Message.Contains("25 MiB", StringComparison.OrdinalIgnoreCase))
                {
                    // The recipient is, permanently, out of room: say so, instead of the 451 a
                    // genuine transient failure earns.
                    await writer.WriteLineAsync("552 5.3.4 " + quota.Message).ConfigureAwait(false);
                }
                catch
                {
                    // Transient (index busy, store error): tell the sender to retry rather than lose it.
                    await writer.WriteLineAsync("451 4.3.0 Temporary error").ConfigureAwait(false);
                }
                continue;
            }

            if (Starts(line, "RSET"))
            {
                mailFrom = null;
                rcpt.Clear();
                rcptMailboxes.Clear();
                await writer.WriteLineAsync("250 2.0.0 OK").ConfigureAwait(false);
                continue;
            }

            if (Starts(line, "VRFY") || Starts(line, "EXPN"))
            {
                await writer.WriteLineAsync("502 5.5.1 Not implemented").ConfigureAwait(false);
                continue;
            }

            if (Starts(line, "QUIT")) { await writer.WriteLineAsync("221 2.0.0 Bye").ConfigureAwait(false); break; }
            if (Starts(line, "NOOP")) { await writer.WriteLineAsync("250 2.0.0 OK").ConfigureAwait(false); continue; }
            // Unknown commands are refused, but the session continues.
            await writer.WriteLineAsync("502 5.5.1 Unrecognized").ConfigureAwait(false);
        }
        // The reader and writer leave their stream open, so the SslStream is disposed separately.
        // The network stream and client close through their using declarations.
        reader.Dispose();
        await writer.DisposeAsync().ConfigureAwait(false);
        if (smtp is SslStream upgraded)
            await upgraded.DisposeAsync().ConfigureAwait(false);
    }

    private void Deliver(byte[] data, string mailFrom, List<string> rcpt, ProxySource? peer)
    {
        // A message MimeKit cannot parse throws here and is answered 451.
        using var mime = MimeMessage.Load(new MemoryStream(data));
        // Store the From the MESSAGE carries, not the envelope sender: the mailbox owner expects to
        // see who the conversation is from.
        var from = mime.From.Mailboxes.FirstOrDefault();
        // Falls back to the envelope sender when the header From is missing or blank. If both are
        // blank, nothing is stored.
        var headerAddress = string.IsNullOrWhiteSpace(from?.Address) ? mailFrom : from.Address;
        if (string.IsNullOrWhiteSpace(headerAddress))
            throw new InvalidOperationException("Need a From address.");
        // Message-IDs are stored angle-bracketed. MimeKit may expose the inner id, so preserve the
        // wire form for References, In-Reply-To, and client threading.
        var messageId = mime.MessageId is null ? null : "<" + mime.MessageId.Trim('<', '>') + ">";
        var text = mime.TextBody;
        var html = mime.HtmlBody;

        // Stamp BEFORE storing so the stored copy carries it.
        var relayed = peer is { } p ? $"from {p.Address} by {Hostname} with ESMTP; {DateTimeOffset.UtcNow:r}" :
            $"from unknown by {Hostname} with ESMTP; {DateTimeOffset.UtcNow:r}";
        // Inserted at index 0 so the newest Received header is on top.
        mime.Headers.Insert(0, MimeKit.HeaderId.Received, relayed);

        // Serialized ONCE, not per recipient.
        using var bytes = new MemoryStream();
        mime.WriteTo(bytes);
        var prepared = bytes.ToArray();

        foreach (var recipient in rcpt)
        {
            // Re-resolved per recipient. If a mailbox vanished after RCPT, this throws and skips
            // the remaining recipients, while earlier ones stay stored.
            var mailboxId = MailboxMail.ResolveLocalMailbox(Database, recipient)
                           ?? throw new InvalidOperationException("User unknown");
            // A message already held in this mailbox under the same Message-ID is not stored again.
            if (!string.IsNullOrEmpty(messageId) && MailboxMail.IsDuplicate(Database, mailboxId, messageId))
                continue;
            var recipients = mime.To.Mailboxes.Select(m => new MailAddress(m.Address, m.Name)).ToList();
            // A message with no To header is listed under its envelope recipient.
            if (recipients.Count == 0) recipients.Add(new MailAddress(recipient, null));
            var messageRow = MailboxMail.DeliverInbound(Database, mailboxId,
                headerAddress, from?.Name, mime.Subject,
                text, html, messageId, mailFrom, recipients, DateTimeOffset.UtcNow, prepared,
                BlobsDirectory);
            // Without a stored row there is nothing to attach calendar data or blobs to.
            if (string.IsNullOrEmpty(messageRow))
                continue;
            // Calendar objects are extracted AFTER the message row is stored and never alter delivery.
            ApplyCalendarParts(Database, mailboxId, messageRow, mime);
            // Real attachment bytes get materialized as mailbox blobs; text/html parts stay inline.
            ImportAttachments(Database, mailboxId, messageRow, mime);
        }
    }

    /// <summary>Materializes real attachments from an inbound MIME message as mailbox blobs (text/* parts
    /// stay inline body text). Best effort per part: one malformed part must never fail the whole inbound
    /// delivery, and an unconfigured blob directory keeps everything inline.</summary>
    private void ImportAttachments(ElvitiaDatabase db, string mailboxId, string messageId, MimeMessage mime)
    {
        if (string.IsNullOrWhiteSpace(BlobsDirectory))
            return;
        foreach (var part in mime.BodyParts.OfType<MimePart>())
        {
            var type = part.ContentType;
            // These types are body text or calendar data, handled elsewhere.
            var isText = type.IsMimeType("text", "plain") || type.IsMimeType("text", "html") ||
                         type.IsMimeType("text", "calendar") || type.IsMimeType("application", "ics");
            if (isText || type.IsMimeType("multipart", "*"))
                continue;
            // A part with neither a file name nor an attachment disposition counts as body content
            // and is skipped.
            if (string.IsNullOrEmpty(part.FileName) && !part.IsAttachment)
                continue;
            try
            {
                using var bytes = new MemoryStream();
                part.Content.DecodeTo(bytes);
                if (bytes.Length == 0)
                    continue;
                // A part without a file name is stored as "attachment".
                MailboxAttachments.Add(db, mailboxId, messageId, BlobsDirectory,
                    part.FileName ?? "attachment", type.MimeType, bytes.ToArray(), DateTimeOffset.UtcNow,
                    part.ContentId, part.ContentDisposition?.Disposition == "inline", false);
            }
            catch
            {
                // skip the part; surrounding attachments and the message itself are unaffected
            }
        }
    }

    /// <summary>
    /// Applies calendar objects carried by an inbound message to the recipient's calendar.
    /// Extraction runs after the message is stored and is wrapped so it can never lose the message.
    /// </summary>
    private static void ApplyCalendarParts(ElvitiaDatabase db, string mailboxId, string messageId, MimeMessage mime)
    {
        // The owner's own address is rebuilt from the mailbox row. Without a row, no calendar data
        // is applied.
        var owner = MailSql.Query(db, "SELECT local_part, domain FROM mailboxes WHERE id = @id",
            MailSql.P(("@id", MailSql.Str(mailboxId)))).Rows;
        if (owner.Count == 0)
            return;
        var me = owner[0][0].AsString + "@" + owner[0][1].AsString;
        foreach (var part in mime.BodyParts.OfType<TextPart>())
        {
            if (!part.ContentType.IsMimeType("text", "calendar") && !part.ContentType.IsMimeType("application", "ics"))
                continue;
            try { MailboxCalendar.ApplyIcs(db, mailboxId, me, messageId, part.Text, DateTimeOffset.UtcNow); }
            catch { /* extraction failure never affects delivery */ }
        }
        if (mime.Body is TextPart whole &&
            (whole.ContentType.IsMimeType("text", "calendar") || whole.ContentType.IsMimeType("application", "ics")))
        {
            try { MailboxCalendar.ApplyIcs(db, mailboxId, me, messageId, whole.Text, DateTimeOffset.UtcNow); }
            catch { /* extraction failure never affects delivery */ }
        }
    }

    private static async Task<byte[]> ReadDataAsync(StreamReader reader, CancellationToken cancellationToken)
    {
        using var ms = new MemoryStream();
        var latin1 = Encoding.Latin1;
        var oversized = false;
        string line;
        while ((line = await ReadLineAsync(reader, cancellationToken).ConfigureAwait(false)) is not null)
        {
            // Checked before dot-unstuffing, so a ".." line becomes "." content rather than the
            // terminator.
            if (line == ".") return ms.ToArray();
            // Past the limit the rest of the body is still consumed, so it is never read as commands.
            if (oversized) continue;
            if (line.StartsWith("..", StringComparison.Ordinal)) line = line[1..];
            // Latin-1 restores the original bytes, and every line is stored with CRLF whatever
            // ending it arrived with.
            var bytes = latin1.GetBytes(line + "\r\n");
            ms.Write(bytes);
            // Stop buffering a runaway body; the caller answers 552.
            if (ms.Length > MaxMessageBytes) oversized = true;
        }
        return null;
    }

    /// <summary>Reads one line, never holding more than <see cref="MaxMessageBytes"/> characters of it.</summary>
    private static async Task<string> ReadLineAsync(StreamReader reader, CancellationToken cancellationToken)
    {
        var sb = new StringBuilder();
        // One char at a time, so the cap is checked before each append. StreamReader still buffers
        // underneath.
        var buffer = new char[1];
        while (true)
        {
            var read = await reader.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false);
            // A partial last line at end of stream is returned. Only an empty remainder gives
            // null.
            if (read == 0)
                return sb.Length == 0 ? null : sb.ToString();
            var c = buffer[0];
            if (c == '\n')
            {
                // Both CRLF and a bare LF end a line, and only one CR is removed.
                if (sb.Length > 0 && sb[^1] == '\r')
                    sb.Length--;
                return sb.ToString();
            }
            // Counted in chars, which equal bytes under Latin-1. The exception ends the session.
            if (sb.Length >= MaxMessageBytes)
                throw new InvalidDataException("Line too long.");
            sb.Append(c);
        }
    }

    private static string ExtractAddress(string value)
    {
        var trimmed = value.Trim();
        var open = trimmed.IndexOf('<');
        var close = trimmed.IndexOf('>');
        if (open >= 0 && close > open)
            return trimmed[(open + 1)..close];
        return trimmed.Split(' ', 2)[0];
    }

    private static bool Starts(string line, string prefix) =>
        line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);

    public async ValueTask DisposeAsync()
    {
        await _cts.CancelAsync().ConfigureAwait(false);
        // Stop unblocks the pending accept. The loop absorbs the resulting
        // ObjectDisposedException.
        _listener.Stop();
        // Only the accept loop is awaited; running sessions are not.
        try { await _accept.ConfigureAwait(false); } catch (OperationCanceledException) { }
        _cts.Dispose();
    }
}
