namespace Elvitia.Mail.Host;

/// <summary>
/// An Orc member row for an account.
/// </summary>
public sealed record MemberDto
{
    /// <summary>
    /// These records carry caller-supplied values as plain strings; nothing here validates them.
    /// </summary>
    public required string Principal { get; init; }
    public required string Access { get; init; }
}

/// <summary>
/// Asks for a mailbox to be created for a signed-in account.
/// </summary>
public sealed record CreateUserRequest
{
    /// <summary>
    /// <c>personal</c> (default), <c>group</c>, or <c>bot</c>.
    /// </summary>
    public string Kind { get; init; } = "personal";

    /// <summary>
    /// The local part of the address, without the domain.
    /// </summary>
    public required string LocalPart { get; init; }

    /// <summary>
    /// The domain; defaults to the host's <c>--mail-domain</c>.
    /// </summary>
    public string? Domain { get; init; }

    /// <summary>
    /// Optional; may be null when the caller sends no display name.
    /// </summary>
    public string? DisplayName { get; init; }

    /// <summary>
    /// The Orc principal that owns the mailbox.
    /// </summary>
    public string? Principal { get; init; }

    /// <summary>
    /// The account's Orc members.
    /// </summary>
    public IReadOnlyList<MemberDto>? Members { get; init; }

    /// <summary>
    /// A bot mailbox accepted only from these senders.
    /// </summary>
    public bool AllowlistOnly { get; init; }
}
