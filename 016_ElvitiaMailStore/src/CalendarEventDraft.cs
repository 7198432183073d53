/*
 * Immutable value record for one calendar event, with its attendees held as a read-only list of
 * CalendarAttendeeDraft records.
 */
using System;
using System.Collections.Generic;

namespace Elvitia.Mail.Store;

/// <summary>
/// Record equality compares Attendees by list reference, not by the attendees it contains.
/// </summary>
public sealed record CalendarEventDraft(
    string? Method,
    string Uid,
    string? RecurrenceId,
    string? Summary,
    DateTimeOffset StartUtc,
    DateTimeOffset EndUtc,
    bool AllDay,
    string Status,
    string OrganizerAddress,
    string? Rrule,
    int Sequence,
    IReadOnlyList<CalendarAttendeeDraft> Attendees);
