using System.Security.Cryptography.X509Certificates;
using Elvitia.Mail.Smtp;
using Elvitia.Mail.Store;

namespace Elvitia.Mail.Host;

/// <summary>
/// Builds the optional inbound SMTP listener at host startup. Returns null when
/// the operator hasn't asked for inbound SMTP.
/// </summary>
internal static class InboundSmtpFactory
{
    public static InboundSmtpServer? TryCreate(ServeOptions options, MailboxStore store)
    {
        // A port of zero or less turns inbound SMTP off.
        if (options.SmtpPort <= 0) return null;
        var bind = SmtpBindAddress.Resolve(options.SmtpAddress);
        return new InboundSmtpServer(
            store.Database,
                options.MailDomain,
            options.EffectiveHostname,
            bind,
            options.SmtpPort,
            options.SmtpProxyProtocol,
            store.BlobsDirectory,
            LoadSmtpCertificate(options.SecretsDirectory));
    }

    /// <summary>
    /// Optional TLS cert + key for inbound SMTP STARTTLS, read from the secrets
    /// directory. Returns null when it is absent or cannot be loaded.
    /// </summary>
    private static X509Certificate2? LoadSmtpCertificate(string? secretsDirectory)
    {
        if (string.IsNullOrWhiteSpace(secretsDirectory)) return null;
        var certPath = Path.Combine(secretsDirectory, "smtp.pfx");
        if (!File.Exists(certPath)) return null;
        // An unset variable is passed as an empty password, never null.
        var password = Environment.GetEnvironmentVariable("DMAIL_SMTP_PFX_PASSWORD") ?? "";
        try
        {
            // Any load failure, such as a wrong password or a corrupt file, yields null. The
            // listener is then still built, only without a certificate.
            return X509CertificateLoader.LoadPkcs12FromFile(
                certPath, password, X509KeyStorageFlags.DefaultKeySet);
        }
        catch
        {
            return null;
        }
    }
}
