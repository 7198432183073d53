/*
 * Keeps a mailbox's calendar events in relational tables, driven by iCalendar text. ApplyIcs
 * parses a payload with CalendarIcs and, inside one transaction, sends it to a request, cancel or
 * reply handler keyed on (uid, recurrence_id). Create, Update and Cancel do not write rows
 * themselves: they format an ICS from an event record and feed it back through ApplyIcs, then mail
 * that same text to attendees. Rsvp instead writes directly and mails a reply to the organizer.
 * Each write takes the next per-mailbox number from NextSeq, stores it as change_seq and appends a
 * matching change_log row, so NextSeq and LogChange must run in the same transaction as the write
 * they describe.
 */
namespace Elvitia.Mail.Store;

//J0213 — calendar events for a mailbox (iCalendar on the wire via CalendarIcs;
// storage is plain relational tables). An event is keyed by (uid, recurrence_id);
// apply is guarded by the RFC 5545 sequence so older revisions are ignored.

/// <summary>Calendar event ingest/store — apply iCalendar payloads, manage organizer events, RSVP.</summary>
public static class MailboxCalendar
{
    /// <summary>
    /// Apply an iCalendar payload (REQUEST/CANCEL/REPLY) for one mailbox.
    /// Sequence-guarded upsert on (uid, recurrence_id); cancel flips status; reply
    /// updates attendee partstat.
    /// </summary>
    public static void ApplyIcs(AlnoVio.Execution.ElvitiaDatabase db, string mailboxId,
        string mailboxAddress, string sourceMessageId, string ics, DateTimeOffset now)
    {
        // A payload that fails to parse is dropped without opening a transaction, so callers get
        // no error and nothing is stored.
        if (!CalendarIcs.TryParse(ics, out CalendarEventDraft? draft) || draft is null) return;
        using AlnoVio.Transactions.ElvitiaTransaction tx = db.BeginTransaction(false);
        // The match is an exact, case-sensitive string comparison; any other method value,
        // including an empty one, falls to the request upsert.
        switch (draft.Method)
        {
            case "CANCEL": ApplyCancel(db, tx, mailboxId, draft, sourceMessageId, now); break;
            case "REPLY": ApplyReply(db, tx, mailboxId, draft, now); break;
            default: ApplyRequest(db, tx, mailboxId, mailboxAddress, sourceMessageId, draft, ics, now); break;
        }
        tx.Commit();
    }

    /// <summary>Get an event by id for a mailbox (any window), or null.</summary>
    public static StoredCalendarEvent? Get(AlnoVio.Execution.ElvitiaDatabase db, string mailboxId, string eventId)
    {
        AlnoVio.Execution.QueryResult result = MailSql.Query(db,
            """
            SELECT id, uid, recurrence_id, summary, dtstart_utc, dtend_utc, all_day, status,
                   my_partstat, organizer_addr, rrule, sequence, source_message_id, change_seq
            FROM calendar_events
            WHERE mailbox_id = @m AND id = @id
            """,
            MailSql.P(("@m", MailSql.Str(mailboxId)), ("@id", MailSql.Str(eventId))));
        // Only the first row is read; ReadEvent depends on the column order of this SELECT list.
        return result.Rows.Count == 0 ? null : ReadEvent(result.Rows[0]);
    }

    /// <summary>Attendees of an event.</summary>
    public static IReadOnlyList<CalendarAttendeeDraft> Attendees(AlnoVio.Execution.ElvitiaDatabase db, string eventId) =>
        MailSql.Query(db,
            "SELECT address, display_name, partstat, attendee_role FROM calendar_attendees WHERE event_id = @e",
                MailSql.P(("@e", MailSql.Str(eventId))))
            .Rows.Select(r => new CalendarAttendeeDraft(r[0].AsString,
                r[1].IsNullLike ? null : r[1].AsString, r[2].AsString, r[3].AsString)).ToList();

    /// <summary>
    /// Create an organizer event and optionally mail an invitation (J0213). The ICS is
    /// built from the event record and applied like any received payload, so the wire
    /// shape matches what receivers parse.
    /// </summary>
    public static StoredCalendarEvent Create(AlnoVio.Execution.ElvitiaDatabase db, string mailboxId,
        string mailboxAddress, string? summary, DateTimeOffset start, DateTimeOffset end,
        bool allDay, IReadOnlyList<CalendarAttendeeDraft> attendees, bool sendInvite,
        DateTimeOffset now, string? senderAddress = null)
    {
        StoredCalendarEvent ev = new(Guid.NewGuid().ToString("D"),
            Guid.NewGuid().ToString("N") + "@" + mailboxAddress[(mailboxAddress.IndexOf('@') + 1)..],
            string.Empty, summary, start.UtcDateTime.ToString("o"), end.UtcDateTime.ToString("o"),
            allDay ? 1 : 0, "confirmed", "accepted", mailboxAddress, string.Empty, 0, string.Empty, 0);
        // The stored row is built by parsing this text, so local storage and what attendees
        // receive come from the same ICS.
        string ics = CalendarIcs.FormatRequest(ev, attendees);
        // An empty source message id marks the event as created locally rather than received.
        ApplyIcs(db, mailboxId, mailboxAddress, string.Empty, ics, now);
        // ApplyRequest generates its own row id, so the event is found again by UID in a window
        // widened by one minute on each side. First throws if no row was written, for example when
        // the formatted ICS failed to parse.
        StoredCalendarEvent stored = ListWindow(db, mailboxId, start.AddMinutes(-1), end.AddMinutes(1))
            .First(e => e.Uid == ev.Uid);
        if (sendInvite)
        {
            // Each attendee gets a separate message with the ICS as its body, and each copy is
            // saved to sent items.
            foreach (CalendarAttendeeDraft att in attendees)
            {
                OutboundMessage invite = new(summary ?? "Invitation", ics, null,
                    new[] { new MailAddress(att.Address, att.DisplayName) }, [], [], null, now);
                MailboxMail.Send(db, mailboxId, mailboxAddress, invite, now, saveToSentItems: true,
                    senderAddress: senderAddress);
            }
        }
        return stored;
    }

    /// <summary>Move/rename an organizer event; bumps SEQUENCE and (optionally) mails an update.</summary>
    public static StoredCalendarEvent Update(AlnoVio.Execution.ElvitiaDatabase db, string mailboxId,
        string eventId, string mailboxAddress, string? summary, DateTimeOffset? start,
        DateTimeOffset? end, bool? allDay, bool sendUpdate, DateTimeOffset now, string? senderAddress = null)
    {
        // The lookup is scoped to this mailbox, so an id owned by another mailbox throws just like
        // an unknown id.
        StoredCalendarEvent cur = Get(db, mailboxId, eventId)
            ?? throw new KeyNotFoundException(eventId);
        // A null argument keeps the current value, and allDay maps true to 1, false to 0 and null
        // to unchanged. Sequence rises by one so ApplyRequest's guard accepts the revision: a
        // stored 3 is sent as 4.
        StoredCalendarEvent next = cur with
        {
            Summary = summary ?? cur.Summary,
            StartUtc = start?.UtcDateTime.ToString("o") ?? cur.StartUtc,
            EndUtc = end?.UtcDateTime.ToString("o") ?? cur.EndUtc,
            AllDay = allDay == true ? 1 : allDay == false ? 0 : cur.AllDay,
            Sequence = cur.Sequence + 1,
        };
        // The ICS is built from the stored attendee rows, and ApplyRequest then rewrites those
        // rows from the parsed ICS.
        IReadOnlyList<CalendarAttendeeDraft> att = Attendees(db, eventId);
        string ics = CalendarIcs.FormatRequest(next, att);
        // The original source message id is passed through, so updating does not change which
        // message the event is linked to.
        ApplyIcs(db, mailboxId, mailboxAddress, cur.SourceMessageId, ics, now);
        if (sendUpdate)
        {
            foreach (CalendarAttendeeDraft a in att)
            {
                OutboundMessage u = new(next.Summary ?? "Updated invitation", ics, null,
                    new[] { new MailAddress(a.Address, a.DisplayName) }, [], [], null, now);
                MailboxMail.Send(db, mailboxId, mailboxAddress, u, now, saveToSentItems: true,
                    senderAddress: senderAddress);
            }
        }
        // Re-read so the caller sees the values and change_seq actually written by ApplyRequest.
        return Get(db, mailboxId, eventId)!;
    }

    /// <summary>Cancel an event: flips status and, when this mailbox is the organizer, mails attendees.</summary>
    public static void Cancel(AlnoVio.Execution.ElvitiaDatabase db, string mailboxId, string eventId,
        string mailboxAddress, DateTimeOffset now, string? senderAddress = null)
    {
        StoredCalendarEvent cur = Get(db, mailboxId, eventId)
            ?? throw new KeyNotFoundException(eventId);
        // Only the sequence changes; the bump lets ApplyCancel's guard accept it (stored 2 goes
        // out as 3).
        StoredCalendarEvent next = cur with { Sequence = cur.Sequence + 1 };
        string ics = CalendarIcs.FormatCancel(next);
        ApplyIcs(db, mailboxId, mailboxAddress, cur.SourceMessageId, ics, now);
        // Attendees are mailed only when this mailbox is the organizer, compared
        // case-insensitively; otherwise the cancellation stays local.
        if (string.Equals(cur.OrganizerAddress, mailboxAddress, StringComparison.OrdinalIgnoreCase))
        {
            // ApplyCancel leaves attendee rows alone, so this still lists everyone the event was
            // sent to.
            foreach (CalendarAttendeeDraft a in Attendees(db, eventId))
            {
                OutboundMessage c = new("Cancelled: " + (cur.Summary ?? "event"), ics, null,
                    new[] { new MailAddress(a.Address, a.DisplayName) }, [], [], null, now);
                MailboxMail.Send(db, mailboxId, mailboxAddress, c, now, saveToSentItems: true,
                    senderAddress: senderAddress);
            }
        }
    }

    /// <summary>
    /// RSVP on someone else's invitation. Flips the local partstat and the
    /// mailbox's attendee row, logs the change, and mails a REPLY to the
    /// organizer. Returns the event.
    /// </summary>
    public static StoredCalendarEvent Rsvp(AlnoVio.Execution.ElvitiaDatabase db, string mailboxId,
        string eventId, string mailboxAddress, string partstat, DateTimeOffset now,
        string? senderAddress = null)
    {
        StoredCalendarEvent cur = Get(db, mailboxId, eventId)
            ?? throw new KeyNotFoundException(eventId);
        // A reply needs an addressee, so an event without an organizer cannot be answered.
        if (string.IsNullOrWhiteSpace(cur.OrganizerAddress))
        {
            throw new InvalidOperationException("Event has no organizer.");
        }

        // Input is trimmed and lowercased before matching, so " Accepted " becomes "accepted";
        // anything else throws before any write.
        string normalized = partstat.Trim().ToLowerInvariant() switch
        {
            "accepted" => "accepted",
            "declined" => "declined",
            "tentative" => "tentative",
            _ => throw new InvalidOperationException("RSVP must be accepted, declined, or tentative."),
        };
        string ics = CalendarIcs.FormatReply(cur, mailboxAddress, normalized);
        string utc = now.UtcDateTime.ToString("o");
        // The blob id is the lowercase hex SHA-256 of the ICS's UTF-8 bytes, the same scheme
        // ApplyRequest uses.
        string blobHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(ics))).ToLowerInvariant();
        using (AlnoVio.Transactions.ElvitiaTransaction tx = db.BeginTransaction(false))
        {
            // The change number is taken inside the transaction that writes it and logs it.
            long seq = NextSeq(db, tx, mailboxId);
            MailSql.Exec(db, tx,
                """
                UPDATE calendar_events
                SET my_partstat = @p, ical_blob_id = @blob, change_seq = @cs, updated_utc = @u
                WHERE id = @id
                """,
                MailSql.P(("@p", MailSql.Str(normalized)), ("@blob", MailSql.Str(blobHash)),
                    ("@cs", MailSql.Int(seq)), ("@u", MailSql.Str(utc)), ("@id", MailSql.Str(eventId))));
            // The mailbox address is trimmed and lowercased before matching; if no attendee row
            // has exactly that address, no row changes and only the event's own partstat moves.
            MailSql.Exec(db, tx,
                """
                UPDATE calendar_attendees SET partstat = @p
                WHERE event_id = @e AND address = @a
                """,
                MailSql.P(("@p", MailSql.Str(normalized)), ("@e", MailSql.Str(eventId)),
                    ("@a", MailSql.Str(mailboxAddress.Trim().ToLowerInvariant()))));
            // The log entry is written before Commit so the event update and its change_log row
            // are saved together.
            LogChange(db, tx, mailboxId, seq, eventId, "upd", utc);
            tx.Commit();
        }

        // The subject verb follows the normalized partstat, e.g. "accepted" with summary "Standup"
        // gives "Accepted: Standup", or just "Accepted" when the summary is blank.
        string verb = normalized switch
        {
            "accepted" => "Accepted",
            "declined" => "Declined",
            _ => "Tentative",
        };
        string subject = string.IsNullOrWhiteSpace(cur.Summary) ? verb : verb + ": " + cur.Summary;
        OutboundMessage reply = new(subject, ics, null,
            new[] { new MailAddress(cur.OrganizerAddress!, null) }, [], [], null, now);
        // The reply is sent after the commit, so if sending fails the local RSVP is already saved.
        MailboxMail.Send(db, mailboxId, mailboxAddress, reply, now, saveToSentItems: true,
            senderAddress: senderAddress);
        return Get(db, mailboxId, eventId)!;
    }

    /// <summary>List events overlapping a half-open window.</summary>
    public static IReadOnlyList<StoredCalendarEvent> ListWindow(AlnoVio.Execution.ElvitiaDatabase db, string mailboxId,
        DateTimeOffset start, DateTimeOffset end)
    {
        // Overlap test on round-trip ISO strings, which all share one fixed-width UTC layout, so
        // string order matches time order. The window is half-open: an event ending exactly at
        // start, or starting exactly at end, is excluded.
        AlnoVio.Execution.QueryResult result = MailSql.Query(db,
            """
            SELECT id, uid, recurrence_id, summary, dtstart_utc, dtend_utc, all_day, status,
                   my_partstat, organizer_addr, rrule, sequence, source_message_id, change_seq
            FROM calendar_events
            WHERE mailbox_id = @m AND dtstart_utc < @end AND dtend_utc > @start
            ORDER BY dtstart_utc
            """,
            MailSql.P(("@m", MailSql.Str(mailboxId)), ("@start", MailSql.Str(start.UtcDateTime.ToString("o"))),
                ("@end", MailSql.Str(end.UtcDateTime.ToString("o")))));
        List<StoredCalendarEvent> events = new(result.Rows.Count);
        foreach (AlnoVio.Execution.Row row in result.Rows)
        {
            events.Add(ReadEvent(row));
        }

        return events;
    }

    /// <summary>
    /// Maps columns by position to match both SELECT lists; summary and organizer may be null, and
    /// all_day and sequence are narrowed to int.
    /// </summary>
    private static StoredCalendarEvent ReadEvent(AlnoVio.Execution.Row row) => new(
        row[0].AsString, row[1].AsString, row[2].AsString, row[3].IsNullLike ? null : row[3].AsString,
        row[4].AsString, row[5].AsString, (int)row[6].AsInt64, row[7].AsString, row[8].AsString,
        row[9].IsNullLike ? null : row[9].AsString, row[10].AsString, (int)row[11].AsInt64,
        row[12].AsString, row[13].AsInt64);

    private static void ApplyRequest(AlnoVio.Execution.ElvitiaDatabase db, AlnoVio.Transactions.ElvitiaTransaction tx,
        string mailboxId, string mailboxAddress, string sourceMessageId, CalendarEventDraft draft, string ics, DateTimeOffset now)
    {
        AlnoVio.Execution.QueryResult existing = MailSql.Query(db, tx,
            """
            SELECT id, sequence FROM calendar_events
            WHERE mailbox_id = @m AND uid = @u AND recurrence_id = @r
            """,
            MailSql.P(("@m", MailSql.Str(mailboxId)), ("@u", MailSql.Str(draft.Uid)),
                ("@r", MailSql.Str(draft.RecurrenceId))));
        // Only a lower sequence is ignored; an equal one is applied again. With stored 2, incoming
        // 1 is dropped and incoming 2 overwrites the row.
        if (existing.Rows.Count > 0 && draft.Sequence < (int)existing.Rows[0][1].AsInt64)
        {
            return;
        }

        string utc = now.UtcDateTime.ToString("o");
        // The change number is taken only after the guard passes, so an ignored payload uses no
        // number.
        long seq = NextSeq(db, tx, mailboxId);
        // The organizer's own copy counts as accepted; otherwise the partstat comes from this
        // mailbox's entry in the attendee list, matched case-insensitively, and defaults to
        // "needs-action".
        string myPartstat = string.Equals(draft.OrganizerAddress, mailboxAddress, StringComparison.OrdinalIgnoreCase)
            ? "accepted"
            : draft.Attendees.FirstOrDefault(a => string.Equals(a.Address, mailboxAddress, StringComparison.OrdinalIgnoreCase))?.Partstat ?? "needs-action";
        string blobHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(ics))).ToLowerInvariant();
        // An existing row keeps its id, so links to it still work; every other field is
        // overwritten from the draft.
        if (existing.Rows.Count > 0)
        {
            string id = existing.Rows[0][0].AsString;
            MailSql.Exec(db, tx,
                """
                UPDATE calendar_events
                SET summary = @s, dtstart_utc = @a, dtend_utc = @b, all_day = @d, status = @st,
                    my_partstat = @p, organizer_addr = @o, rrule = @rr, sequence = @seq,
                    source_message_id = @src, ical_blob_id = @blob, change_seq = @cs, updated_utc = @u
                WHERE id = @id
                """,
                MailSql.P(("@s", MailSql.Str(draft.Summary)), ("@a", MailSql.Str(draft.StartUtc.UtcDateTime.ToString("o"))),
                    ("@b", MailSql.Str(draft.EndUtc.UtcDateTime.ToString("o"))), ("@d", MailSql.Int(draft.AllDay ? 1 : 0)),
                    ("@st", MailSql.Str(draft.Status)), ("@p", MailSql.Str(myPartstat)), ("@o", MailSql.Str(draft.OrganizerAddress)),
                    ("@rr", MailSql.Str(draft.Rrule)), ("@seq", MailSql.Int(draft.Sequence)), ("@src", MailSql.Str(sourceMessageId)),
                    ("@blob", MailSql.Str(blobHash)), ("@cs", MailSql.Int(seq)), ("@u", MailSql.Str(utc)), ("@id", MailSql.Str(id))));
            // The attendee list is replaced, not merged, so attendees left out of the new payload
            // are removed.
            ReplaceAttendees(db, tx, id, draft.Attendees);
            LogChange(db, tx, mailboxId, seq, id, "upd", utc);
        }
        else
        {
            // A new event gets a fresh GUID id, separate from the iCalendar UID.
            string id = Guid.NewGuid().ToString("D");
            MailSql.Exec(db, tx,
                """
                INSERT INTO calendar_events (
                    id, mailbox_id, uid, recurrence_id, summary, dtstart_utc, dtend_utc, all_day,
                    status, my_partstat, organizer_addr, rrule, sequence, source_message_id,
                    ical_blob_id, change_seq, updated_utc)
                VALUES (@id, @m, @u, @r, @s, @a, @b, @d, @st, @p, @o, @rr, @seq, @src, @blob, @cs, @utc)
                """,
                MailSql.P(("@id", MailSql.Str(id)), ("@m", MailSql.Str(mailboxId)), ("@u", MailSql.Str(draft.Uid)),
                    ("@r", MailSql.Str(draft.RecurrenceId)), ("@s", MailSql.Str(draft.Summary)),
                    ("@a", MailSql.Str(draft.StartUtc.UtcDateTime.ToString("o"))), ("@b", MailSql.Str(draft.EndUtc.UtcDateTime.ToString("o"))),
                    ("@d", MailSql.Int(draft.AllDay ? 1 : 0)), ("@st", MailSql.Str(draft.Status)), ("@p", MailSql.Str(myPartstat)),
                    ("@o", MailSql.Str(draft.OrganizerAddress)), ("@rr", MailSql.Str(draft.Rrule)), ("@seq", MailSql.Int(draft.Sequence)),
                    ("@src", MailSql.Str(sourceMessageId)), ("@blob", MailSql.Str(blobHash)), ("@cs", MailSql.Int(seq)), ("@utc", MailSql.Str(utc))));
            // The new event's attendee rows come straight from the parsed payload.
            ReplaceAttendees(db, tx, id, draft.Attendees);
            LogChange(db, tx, mailboxId, seq, id, "ins", utc);
        }
    }

    private static void ApplyCancel(AlnoVio.Execution.ElvitiaDatabase db, AlnoVio.Transactions.ElvitiaTransaction tx,
        string mailboxId, CalendarEventDraft draft, string sourceMessageId, DateTimeOffset now)
    {
        AlnoVio.Execution.QueryResult existing = MailSql.Query(db, tx,
            """
            SELECT id, sequence FROM calendar_events
            WHERE mailbox_id = @m AND uid = @u AND recurrence_id = @r
            """,
            MailSql.P(("@m", MailSql.Str(mailboxId)), ("@u", MailSql.Str(draft.Uid)),
                ("@r", MailSql.Str(draft.RecurrenceId))));
        // A cancel for an unknown event creates nothing, and one with a lower sequence than the
        // stored row is ignored.
        if (existing.Rows.Count == 0 || draft.Sequence < (int)existing.Rows[0][1].AsInt64)
        {
            return;
        }

        string id = existing.Rows[0][0].AsString;
        string utc = now.UtcDateTime.ToString("o");
        long seq = NextSeq(db, tx, mailboxId);
        // Only status, sequence, source message and change fields change; times, summary and
        // attendees are kept.
        MailSql.Exec(db, tx,
            """
            UPDATE calendar_events
            SET status = 'cancelled', sequence = @seq, source_message_id = @src,
                change_seq = @cs, updated_utc = @u
            WHERE id = @id
            """,
            MailSql.P(("@seq", MailSql.Int(draft.Sequence)), ("@src", MailSql.Str(sourceMessageId)),
                ("@cs", MailSql.Int(seq)), ("@u", MailSql.Str(utc)), ("@id", MailSql.Str(id))));
        LogChange(db, tx, mailboxId, seq, id, "upd", utc);
    }

    private static void ApplyReply(AlnoVio.Execution.ElvitiaDatabase db, AlnoVio.Transactions.ElvitiaTransaction tx,
        string mailboxId, CalendarEventDraft draft, DateTimeOffset now)
    {
        // Replies carry no sequence check: any reply that matches a stored event is applied.
        AlnoVio.Execution.QueryResult existing = MailSql.Query(db, tx,
            """
            SELECT id FROM calendar_events
            WHERE mailbox_id = @m AND uid = @u AND recurrence_id = @r
            """,
            MailSql.P(("@m", MailSql.Str(mailboxId)), ("@u", MailSql.Str(draft.Uid)),
                ("@r", MailSql.Str(draft.RecurrenceId))));
        if (existing.Rows.Count == 0)
        {
            return;
        }

        string id = existing.Rows[0][0].AsString;
        string utc = now.UtcDateTime.ToString("o");
        long seq = NextSeq(db, tx, mailboxId);
        // Each replying attendee updates its own row by exact address; an address with no row
        // changes nothing and adds nothing.
        foreach (CalendarAttendeeDraft att in draft.Attendees)
        {
            MailSql.Exec(db, tx,
                """
                UPDATE calendar_attendees SET partstat = @p
                WHERE event_id = @e AND address = @a
                """,
                MailSql.P(("@p", MailSql.Str(att.Partstat)), ("@e", MailSql.Str(id)), ("@a", MailSql.Str(att.Address))));
        }

        // The event row is stamped with the new change_seq even though its own fields stay the
        // same, so the reply counts as a change to the event.
        MailSql.Exec(db, tx,
            "UPDATE calendar_events SET change_seq = @cs, updated_utc = @u WHERE id = @id",
            MailSql.P(("@cs", MailSql.Int(seq)), ("@u", MailSql.Str(utc)), ("@id", MailSql.Str(id))));
        LogChange(db, tx, mailboxId, seq, id, "upd", utc);
    }

    private static void ReplaceAttendees(AlnoVio.Execution.ElvitiaDatabase db, AlnoVio.Transactions.ElvitiaTransaction tx,
        string eventId, IReadOnlyList<CalendarAttendeeDraft> attendees)
    {
        // Delete then insert inside the caller's transaction; an empty list leaves the event with
        // no attendees.
        MailSql.Exec(db, tx, "DELETE FROM calendar_attendees WHERE event_id = @e", MailSql.P(("@e", MailSql.Str(eventId))));
        foreach (CalendarAttendeeDraft att in attendees)
        {
            MailSql.Exec(db, tx,
                """
                INSERT INTO calendar_attendees (event_id, address, display_name, partstat, attendee_role)
                VALUES (@e, @a, @n, @p, @r)
                """,
                MailSql.P(("@e", MailSql.Str(eventId)), ("@a", MailSql.Str(att.Address)),
                    ("@n", MailSql.Str(att.DisplayName)), ("@p", MailSql.Str(att.Partstat)), ("@r", MailSql.Str(att.Role))));
        }
    }

    /// <summary>
    /// One counter covers every change_log entry for the mailbox, with no filter on resource.
    /// </summary>
    private static long NextSeq(AlnoVio.Execution.ElvitiaDatabase db, AlnoVio.Transactions.ElvitiaTransaction tx, string mailboxId)
    {
        AlnoVio.Execution.QueryResult result = MailSql.Query(db, tx,
            "SELECT MAX(seq) FROM change_log WHERE mailbox_id = @m",
            MailSql.P(("@m", MailSql.Str(mailboxId))));
        // The next number is the mailbox's highest seq plus one, or 1 when the log has none: a
        // maximum of 41 gives 42.
        return result.Rows.Count == 0 || result.Rows[0][0].IsNullLike ? 1 : result.Rows[0][0].AsInt64 + 1;
    }

    private static void LogChange(AlnoVio.Execution.ElvitiaDatabase db, AlnoVio.Transactions.ElvitiaTransaction tx,
        string mailboxId, long seq, string resourceId, string op, string utc)
    {
        // The resource is fixed to 'event', and op is "ins" for a new row or "upd" for any change
        // to an existing one.
        MailSql.Exec(db, tx,
            """
            INSERT INTO change_log (mailbox_id, seq, resource, resource_id, op, at_utc)
            VALUES (@m, @s, 'event', @id, @op, @u)
            """,
            MailSql.P(("@m", MailSql.Str(mailboxId)), ("@s", MailSql.Int(seq)), ("@id", MailSql.Str(resourceId)),
                ("@op", MailSql.Str(op)), ("@u", MailSql.Str(utc))));
    }
}
