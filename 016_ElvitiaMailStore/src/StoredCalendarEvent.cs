/*
 * Immutable record for one stored calendar event; equality compares all fourteen positional
 * fields.
 */
namespace Elvitia.Mail.Store;

/// <summary>
/// StartUtc and EndUtc are plain strings, and AllDay is an int rather than a bool.
/// </summary>
public sealed record StoredCalendarEvent(
    string Id,
    string Uid,
    string? RecurrenceId,
    string? Summary,
    string StartUtc,
    string? EndUtc,
    int AllDay,
    string? Status,
    string? MyPartstat,
    string? OrganizerAddress,
    string? Rrule,
    int Sequence,
    string SourceMessageId,
    long ChangeSeq);
