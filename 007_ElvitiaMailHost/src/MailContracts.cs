namespace Elvitia.Mail.Host;

/// <summary>What <c>DmailEndpoints.SendMail</c> takes.</summary>
public sealed record SendMailRequest
{
    /// <summary>
    /// Required, so a request without a message does not bind.
    /// </summary>
    public required ComposeMessageDto Message { get; init; }

    /// <summary>
    /// File the sent copy into the sender's sent items. On by default.
    /// </summary>
    public bool SaveToSentItems { get; init; } = true;
}

/// <summary>What <c>DmailEndpoints.SendMail</c> returns.</summary>
public sealed record SendMailResponse
{
    public required string Id { get; init; }
}

/// <summary>What <c>DmailEndpoints.GetBody</c> returns.</summary>
public sealed record BodyResponse
{
    public required string ContentType { get; init; }
    public required string Content { get; init; }
}
