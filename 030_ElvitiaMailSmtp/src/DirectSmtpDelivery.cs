using MimeKit;

namespace Elvitia.Mail.Smtp;

/// <summary>
/// Direct SMTP to an MX host, to reach other mail systems without routing through a gateway.
/// No authentication: port-25 delivery between mail systems is anonymous by convention; the
/// recipient's own policy decides what it accepts.
/// </summary>
public sealed class DirectSmtpDelivery : ISmtpDelivery
{
    public DirectSmtpDelivery(string host, int port, string heloName = null)
    {
        _host = host;
        _port = port;
        _heloName = heloName; // name announced to the remote; unset leaves it to the client factory
    }

    private readonly string _host;
    private readonly int _port;
    private readonly string _heloName;

    public async Task DeliverAsync(string envelopeFrom, string envelopeTo, MimeMessage message, CancellationToken cancellationToken)
    {
        // The same hop text goes to the log and into the failure message, so every failure names
        // the recipient and host:port.
        var hop = $"to={envelopeTo} via smtp {_host}:{_port}";
        MailLog.Info($"outbound {hop} connecting");
        try
        {
            // Disposed on every path, including a failed connect.
            using var client = SmtpClientFactory.CreateForMx(_heloName);
            await client.ConnectAsync(_host, _port, MailKit.Security.SecureSocketOptions.StartTlsWhenAvailable, cancellationToken)
                        .ConfigureAwait(false);
            await SmtpClientFactory.SendAsync(client, envelopeFrom, envelopeTo, message, cancellationToken).ConfigureAwait(false);
        }
        // 5xx receiver verdicts stay typed and are never retried. Anything else is wrapped in an
        // IOException whose message carries the whole exception chain and the hop.
        catch (SmtpPermanentFailureException) { throw; }
        catch (Exception ex)
        {
            // Cancellation and transient failures are wrapped here too. A wrapped transient
            // failure keeps its SenderReason only on InnerException.
            throw new IOException(MailDeliveryError.Format(ex, hop), ex);
        }
    }
}
