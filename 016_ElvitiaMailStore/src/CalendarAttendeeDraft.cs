/*
 * Immutable value record for one calendar attendee: a required address plus optional DisplayName,
 * Partstat and Role.
 */
namespace Elvitia.Mail.Store;

public sealed record CalendarAttendeeDraft(
    string Address,
    string? DisplayName,
    string? Partstat,
    string? Role);
