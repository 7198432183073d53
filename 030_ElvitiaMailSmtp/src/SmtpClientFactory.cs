using MailKit.Net.Smtp;
using MimeKit;

namespace Elvitia.Mail.Smtp;

/// <summary>MailKit clients for anonymous MX-to-MX delivery.</summary>
public static class SmtpClientFactory
{
    /// <summary>A client announcing <paramref name="heloName"/> (MailKit's default when null).</summary>
    public static SmtpClient CreateForMx(string? heloName)
    {
        var client = new SmtpClient { Timeout = (int)TimeSpan.FromMinutes(2).TotalMilliseconds };
        // Opportunistic TLS: a certificate that can't be verified still beats plain text.
        client.ServerCertificateValidationCallback = (_, _, _, _) => true;
        if (!string.IsNullOrWhiteSpace(heloName))
            client.LocalDomain = heloName;
        return client;
    }

    /// <summary>
    /// Sends over a connected <paramref name="client"/>, then QUIT. A 5xx answer becomes a
    /// <see cref="SmtpPermanentFailureException"/>, which is never retried.
    /// </summary>
    public static async Task SendAsync(SmtpClient client, string envelopeFrom, string envelopeTo, MimeMessage message, CancellationToken cancellationToken)
    {
        try
        {
            await client.SendAsync(message, new MailboxAddress(string.Empty, envelopeFrom),
                new[] { new MailboxAddress(string.Empty, envelopeTo) }, cancellationToken).ConfigureAwait(false);
        }
        catch (SmtpCommandException ex) when ((int)ex.StatusCode >= 500)
        {
            throw new SmtpPermanentFailureException((int)ex.StatusCode, ex.Message,
                SenderReason.Remote((int)ex.StatusCode, ex.Message));
        }
        finally
        {
            // Polite disconnect; failures here are ignored.
            await QuitQuietlyAsync(client).ConfigureAwait(false);
        }
    }

    /// <summary>Sends QUIT when still connected; any failure doing so is ignored.</summary>
    public static async Task QuitQuietlyAsync(SmtpClient client)
    {
        try
        {
            if (client.IsConnected)
                await client.DisconnectAsync(true).ConfigureAwait(false);
        }
        catch
        {
            // The message outcome is already decided.
        }
    }
}
