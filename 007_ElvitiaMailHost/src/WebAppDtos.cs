namespace Elvitia.Mail.Host;

/// <summary>
/// One calendar event as the calendar page sees it.
/// </summary>
public sealed record CalendarEventDto
{
    public required string Id { get; init; }
    public required string Uid { get; init; }
    public string? Summary { get; init; }
    public required string Start { get; init; }
    public required string End { get; init; }
    public bool AllDay { get; init; }
    public required string Status { get; init; }
    public required string MyResponse { get; init; }
    public string? Organizer { get; init; }
    public int Sequence { get; init; }
    /// <summary>
    /// An omitted list stays the empty array, not null; an explicit JSON null still replaces it.
    /// </summary>
    public IReadOnlyList<CalendarAttendeeDto> Attendees { get; init; } = Array.Empty<CalendarAttendeeDto>();
}

/// <summary>
/// One attendee of a calendar event.
/// </summary>
public sealed record CalendarAttendeeDto
{
    public required string Address { get; init; }
    public string? Name { get; init; }
    public required string Status { get; init; }
    public required string Role { get; init; }
}

/// <summary>
/// Body for creating a calendar event.
/// </summary>
public sealed record CreateEventRequest
{
    public string? Summary { get; init; }
    /// <summary>
    /// System.Text.Json rejects a body missing a required member, so Start and End must always be
    /// sent.
    /// </summary>
    public required string Start { get; init; }
    public required string End { get; init; }
    public bool AllDay { get; init; }
    public IReadOnlyList<CalendarAttendeeDto> Attendees { get; init; } = Array.Empty<CalendarAttendeeDto>();
    /// <summary>
    /// Omitted reads as false, so no invite is sent unless asked for.
    /// </summary>
    public bool SendInvite { get; init; }
}

/// <summary>
/// Body for changing a calendar event; unset fields stay as they are.
/// </summary>
public sealed record PatchEventRequest
{
    public string? Summary { get; init; }
    public string? Start { get; init; }
    public string? End { get; init; }
    /// <summary>
    /// Nullable so an absent value differs from false; null leaves the all-day flag unchanged.
    /// </summary>
    public bool? AllDay { get; init; }
    /// <summary>
    /// Omitted reads as false, so no update is sent unless asked for.
    /// </summary>
    public bool SendUpdate { get; init; }
}

/// <summary>
/// Body for creating a mail folder.
/// </summary>
public sealed record FolderCreateRequest
{
    public required string Name { get; init; }
    public string? ParentId { get; init; }
}

/// <summary>
/// Body for renaming or moving a mail folder.
/// </summary>
public sealed record FolderPatchRequest
{
    public string? Name { get; init; }
    public string? ParentId { get; init; }
}

/// <summary>
/// The sender allow-list: its mode and the listed addresses.
/// </summary>
public sealed record AllowlistResponse
{
    public required string Mode { get; init; }
    public required IReadOnlyList<string> Addresses { get; init; }
}
