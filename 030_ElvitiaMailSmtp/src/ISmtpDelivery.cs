using MimeKit;

namespace Elvitia.Mail.Smtp;

/// <summary>
/// The outbound side of the protocol layer.
///
/// This interface exists so the relay worker can be written, and tested, against
/// something that is not a socket.
/// </summary>
public interface ISmtpDelivery
{
    /// <summary>
    /// SmtpPermanentFailureException means final refusal; any other exception is retried by the
    /// drainer.
    /// </summary>
    Task DeliverAsync(string envelopeFrom, string envelopeTo, MimeMessage message, CancellationToken cancellationToken);
}
