namespace Elvitia.Mail.Host;

// Request/response DTOs for the Component's minimum Graph subset (mail.folders, mail.messages,
// mail.send, autodiscover). IDs are overloaded by design (SPEC §Protocol mapping):
//   mail.folders.id  = FolderName
//   mail.messages.id = MessageUid
//   mail.thread.id   = raw References chain root (blocked in SKIP)
// All dates are ISO-8601 UTC. All inputs are owner-controlled — responses to a /request are
// encrypted to I1 (the requesting IOO local key), enforced by the SDK/SkipKey, never here.

public sealed record FolderDto {
    public required string Id { get; init; }          // FolderName — the well-known name
    public required string Name { get; init; }
    public required string WellKnown { get; init; }   // inbox | sentitems | drafts | junkemail | deleteditems | archive
    public required string ParentId { get; init; }    // "" for top-level
    /// <summary>
    /// Both counts default to 0 when unset, and nothing here keeps UnreadCount at or below
    /// TotalCount.
    /// </summary>
    public int UnreadCount { get; init; }             // derived at projection time (spec: derived, not stored)
    public int TotalCount { get; init; }
}

/// <summary>
/// Record equality compares Items by reference, so two responses holding equal folders in different
/// list instances are not equal.
/// </summary>
public sealed record FolderListResponse {
    public required IReadOnlyList<FolderDto> Items { get; init; }
}

public sealed record RecipientDto {
    public required string Address { get; init; }
    public string Name { get; init; }
}

public sealed record MessageBodyDto {
    public string ContentType { get; init; } = "text"; // "text" (v1 parses only text; "html" deferred)
    public string Content { get; init; } = "";
}

public sealed record MessageDto {
    public required string Id { get; init; }         // MessageUid.Hex (hex of the 32-byte uid)
    public required string FolderId { get; init; }
    public required string ThreadId { get; init; }
    public string? InternetMessageId { get; init; }
    public string Subject { get; init; } = "";
    public required RecipientDto From { get; init; }
    /// <summary>
    /// Both recipient lists default to an empty array, so an unset list is empty rather than null.
    /// </summary>
    public IReadOnlyList<RecipientDto> ToRecipients { get; init; } = Array.Empty<RecipientDto>();
    public IReadOnlyList<RecipientDto> CcRecipients { get; init; } = Array.Empty<RecipientDto>();
    /// <summary>
    /// Kept as plain strings, so nothing here checks the ISO-8601 UTC format; whoever builds the
    /// DTO formats them.
    /// </summary>
    public required string ReceivedDateTime { get; init; }
    public required string SentDateTime { get; init; }
    public bool IsRead { get; init; }
    public bool IsDraft { get; init; }
    public bool HasAttachments { get; init; }
    /// <summary>
    /// Free string; values outside low|normal|high are not rejected here.
    /// </summary>
    public string Importance { get; init; } = "normal"; // low|normal|high
    public string BodyPreview { get; init; } = "";
    public int Size { get; init; }   // optimization hint only (get-mime.size-kb hint)
    public long ChangeSeq { get; init; }
}

public sealed record MessageListResponse {
    public required IReadOnlyList<MessageDto> Items { get; init; } // 50/batch, newest first (received_date DESC)
}
