namespace Elvitia.Mail.Host;

/// <summary>
/// What <c>serve</c> was started with (see <see cref="CommandLine.Parse"/>).
/// </summary>
public sealed class ServeOptions
{
    public required string MailboxDirectory { get; init; }
    public string Address { get; init; } = "127.0.0.1";
    public int Port { get; init; }
    public string SmtpAddress { get; init; } = "127.0.0.1";
    /// <summary>0 turns inbound SMTP off.</summary>
    public int SmtpPort { get; init; }
    public bool SmtpProxyProtocol { get; init; }
    /// <summary>host:port of the HTTP CONNECT relay for outbound mail.</summary>
    public string? OutboundProxy { get; init; }
    /// <summary>host:port of an SMTP server every remote message is handed to directly.</summary>
    public string? DeliverySink { get; init; }
    public string TokensPath { get; init; } = "";
    public string SecretsDirectory { get; init; } = "";
    public required string MailDomain { get; init; }
    public IReadOnlyList<string> MailDomains { get; init; } = Array.Empty<string>();
    public string Hostname { get; init; } = "";
    public string DkimSelector { get; init; } = "elvitia";

    /// <summary>The --hostname given, else this machine's name.</summary>
    public string EffectiveHostname => string.IsNullOrWhiteSpace(Hostname) ? Environment.MachineName : Hostname;

    /// <summary>A blank domain means the primary mail domain; any other is normalized.</summary>
    public string ResolveDomain(string? domain) =>
        string.IsNullOrWhiteSpace(domain)
            ? MailDomain
            : Elvitia.Mail.Store.MailDomains.Normalize(domain) ?? MailDomain;
}
