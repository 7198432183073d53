/*
 * Sealed records carry mailbox and token data as plain values, with no behaviour of their own. The
 * list responses each wrap a read-only item list. The user list reuses the mailbox detail shape,
 * which pairs a profile with its members.
 */
namespace Elvitia.Mail.Host;

public sealed record PatchMailboxRequest
{
    /// <summary>
    /// Both fields are nullable, so a patch request can carry either one, both or neither.
    /// </summary>
    public string? DisplayName { get; init; }
    public bool? Disabled { get; init; }
}

public sealed record IssuedTokenDto
{
    public required string Token { get; init; }
    public required string Principal { get; init; }
}

public sealed record MailTokenListItemDto
{
    public required string Id { get; init; }
    public required string DisplayPrefix { get; init; }
    public required string Principal { get; init; }
    public required string Address { get; init; }
    public required string CreatedUtc { get; init; }
    /// <summary>
    /// Revoked is the only member of this record that is not required, and it is false when not
    /// set.
    /// </summary>
    public bool Revoked { get; init; }
}

public sealed record MailTokenListResponse
{
    public required IReadOnlyList<MailTokenListItemDto> Items { get; init; }
}

public sealed record MailboxSwitchDto
{
    public required string Id { get; init; }
    public required string Address { get; init; }
    public required string Kind { get; init; }
    public required string Access { get; init; }
    public string? DisplayName { get; init; }
}

public sealed record MailboxListResponse
{
    public required IReadOnlyList<MailboxSwitchDto> Items { get; init; }
}

public sealed record UserListResponse
{
    /// <summary>
    /// Each user entry is a full MailboxDetail, so it carries the profile together with its member
    /// list.
    /// </summary>
    public required IReadOnlyList<MailboxDetail> Items { get; init; }
}

public sealed record MailboxDetail
{
    public required MailboxProfile Mailbox { get; init; }
    public required IReadOnlyList<MemberDto> Members { get; init; }
}

public sealed record MailboxProfile
{
    public required string Id { get; init; }
    public required string Address { get; init; }
    public required string Kind { get; init; }
    public string? DisplayName { get; init; }
    public required string Principal { get; init; }
    public bool Disabled { get; init; }
    /// <summary>
    /// Defaults to an empty array, so a profile built without aliases gets an empty list rather
    /// than null.
    /// </summary>
    public IReadOnlyList<string> Aliases { get; init; } = Array.Empty<string>();
}
