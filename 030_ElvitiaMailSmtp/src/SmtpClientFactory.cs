using MailKit.Net.Smtp;

namespace Elvitia.Mail.Smtp;

/// <summary>MailKit clients for anonymous MX-to-MX delivery.</summary>
public static class SmtpClientFactory
{
    /// <summary>A client announcing <paramref name="heloName"/> (MailKit's default when null).</summary>
    public static SmtpClient CreateForMx(string? heloName)
    {
        var client = new SmtpClient { Timeout = (int)TimeSpan.FromMinutes(2).TotalMilliseconds };
        if (!string.IsNullOrWhiteSpace(heloName))
            client.LocalDomain = heloName;
        return client;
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
