/*
 * Records for the request and response bodies of the mail host's API, covering allowlists,
 * aliases, mailbox requests, mail domains and calendar events; list responses wrap their entries
 * in Items or Addresses.
 */
using Elvitia.Mail.Store;

namespace Elvitia.Mail.Host;

public sealed record AllowlistPutRequest
{
    /// <summary>
    /// Defaults to an empty array, so a body that omits Addresses yields an empty list instead of
    /// null.
    /// </summary>
    public IReadOnlyList<string> Addresses { get; init; } = Array.Empty<string>();
}

public sealed record AliasesResponse
{
    /// <summary>
    /// Because it is required, every AliasesResponse must set Addresses in its initializer.
    /// </summary>
    public required IReadOnlyList<string> Addresses { get; init; }
}

public sealed record AliasesPutRequest
{
    public IReadOnlyList<string> Addresses { get; init; } = Array.Empty<string>();
}

/// <summary>
/// DTO for a mailbox request.
/// </summary>
public sealed record MailboxRequestDto
{
    public required string Id { get; init; }
    public required string Principal { get; init; }
    public required string LocalPart { get; init; }
    /// <summary>
    /// Domain and DisplayName may be null, unlike the required members, which the record cannot be
    /// built without.
    /// </summary>
    public string? Domain { get; init; }
    public string? DisplayName { get; init; }
    public required string Status { get; init; }
    /// <summary>
    /// Status and CreatedUtc are carried as plain strings, not as an enum or a DateTime.
    /// </summary>
    public required string CreatedUtc { get; init; }
}

public sealed record MailboxRequestListResponse
{
    public required IReadOnlyList<MailboxRequestDto> Items { get; init; }
}

public sealed record MailDomainDto
{
    public required string Domain { get; init; }
    public required string AccountId { get; init; }
    public required string CreatedUtc { get; init; }
}

public sealed record MailDomainListResponse
{
    public required IReadOnlyList<MailDomainDto> Items { get; init; }
}

public sealed record PutMailDomainRequest
{
    public required string Domain { get; init; }
    public required string AccountId { get; init; }
}

public sealed record CreateMailboxRequestBody
{
    public required string LocalPart { get; init; }
    public string? Domain { get; init; }
    public string? DisplayName { get; init; }
}

/// <summary>REST shape for a list of calendar events.</summary>
public sealed record EventListResponse
{
    public required IReadOnlyList<CalendarEventDto> Items { get; init; }
}
