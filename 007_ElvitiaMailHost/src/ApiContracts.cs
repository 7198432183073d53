/*
 * Immutable records that define the wire shapes for composing, patching and moving messages, for
 * listing and adding attachments, and for a mail discovery document. AttachmentListResponse wraps
 * AttachmentDto items, and PatchMessageRequest mirrors ComposeMessageDto's fields as nullable
 * versions.
 */
namespace Elvitia.Mail.Host;

/// <summary>
/// Every member has a default, so a compose body that leaves fields out gives an empty subject,
/// body and recipient lists rather than nulls.
/// </summary>
public sealed record ComposeMessageDto
{
    public string Subject { get; init; } = "";
    public MessageBodyDto Body { get; init; } = new();
    public IReadOnlyList<RecipientDto> ToRecipients { get; init; } = Array.Empty<RecipientDto>();
    public IReadOnlyList<RecipientDto> CcRecipients { get; init; } = Array.Empty<RecipientDto>();
    public IReadOnlyList<RecipientDto> BccRecipients { get; init; } = Array.Empty<RecipientDto>();
}

/// <summary>
/// Each member is nullable, so a null can mark a field that was not supplied, unlike in
/// ComposeMessageDto.
/// </summary>
public sealed record PatchMessageRequest
{
    public bool? IsRead { get; init; }
    public bool? IsFlagged { get; init; }
    public string? Subject { get; init; }
    public MessageBodyDto? Body { get; init; }
    public IReadOnlyList<RecipientDto>? ToRecipients { get; init; }
    public IReadOnlyList<RecipientDto>? CcRecipients { get; init; }
    public IReadOnlyList<RecipientDto>? BccRecipients { get; init; }
}

public sealed record MoveMessageRequest
{
    public required string DestinationFolderId { get; init; }
}

public sealed record AttachmentDto
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string ContentType { get; init; }
    public int Size { get; init; }
    public string? ContentId { get; init; }
    public bool IsInline { get; init; }
}

public sealed record AttachmentListResponse
{
    public required IReadOnlyList<AttachmentDto> Items { get; init; }
}

public sealed record AddAttachmentRequest
{
    public required string Name { get; init; }
    /// <summary>
    /// When ContentType is not set, it falls back to the generic binary type
    /// application/octet-stream.
    /// </summary>
    public string ContentType { get; init; } = "application/octet-stream";
    /// <summary>
    /// The attachment bytes travel as Base64 text.
    /// </summary>
    public required string ContentBase64 { get; init; }
    public string? ContentId { get; init; }
    public bool IsInline { get; init; }
}

public sealed record WellKnownMail
{
    public required string Api { get; init; }
    public required string Domain { get; init; }
    /// <summary>
    /// Domains defaults to an empty array, while Domain must always be set.
    /// </summary>
    public IReadOnlyList<string> Domains { get; init; } = Array.Empty<string>();
    public required IReadOnlyList<string> Auth { get; init; }
    public required string SsoAudience { get; init; }
}
