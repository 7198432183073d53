/*
 * Carries the health status: the SMTP port and bind, STARTTLS, the outbound proxy, and the HELO
 * name with its validity flag.
 */
namespace Elvitia.Mail.Host;

/// <summary>What <c>DmailEndpoints.Health</c> returns.</summary>
public sealed record HealthResponse
{
    public required string Status { get; init; }
    public int SmtpPort { get; init; }
    public required string SmtpBind { get; init; }
    public bool StartTls { get; init; }
    public required string OutboundProxy { get; init; }
    /// <summary>
    /// Starts as an empty string rather than null when not set.
    /// </summary>
    public string OutboundHelo { get; init; } = "";
    public bool OutboundHeloValid { get; init; }
}
