namespace Elvitia.Mail.Store;

/// <summary>
/// One recipient address used in OutboundMessage. Name is optional and may be null.
/// </summary>
public sealed record MailAddress(string Address, string? Name);

/// <summary>Everything needed to render an RFC 5322 message for an
/// outbound submission.</summary>
public sealed record OutboundMessage(
    string? Subject,
    string? TextBody,
    string? HtmlBody,
    IReadOnlyList<MailAddress> To,
    IReadOnlyList<MailAddress>? Cc,
    IReadOnlyList<MailAddress>? Bcc,
    string InternetMessageId,
    DateTimeOffset? Date);
