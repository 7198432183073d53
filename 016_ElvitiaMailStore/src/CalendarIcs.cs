/*
 * Reads an iCalendar text into one CalendarEventDraft and writes the REPLY, REQUEST and CANCEL
 * messages for a stored event. TryParse first unfolds continuation lines, then splits each line
 * into name, parameters and value, and collects VEVENT properties into local working state that is
 * reset at every BEGIN:VEVENT. Dates are read with ParseDate, which throws on unknown forms;
 * TryParse catches that and any other exception and returns false. The three Format methods turn
 * the stored ISO start and end strings back into iCalendar instants through FormatIcsInstant,
 * stamping DTSTAMP with the current UTC time.
 */
using System.Globalization;
using System.Text;

namespace Elvitia.Mail.Store {
    /// <summary>
    /// Minimal iCalendar reader for a scheduling subset: the last complete VEVENT with
    /// METHOD, UID, SEQUENCE, SUMMARY, ORGANIZER, ATTENDEE, DTSTART, DTEND, STATUS, RRULE,
    /// RECURRENCE-ID and the common DATE / UTC / floating forms. Everything else in the object is ignored.
    /// The RRULE is kept as text and not expanded; timezone definitions and alarms are not read.
    /// </summary>
    public static class CalendarIcs {
        public static bool TryParse(string ics, out CalendarEventDraft draft) {
            draft = null;
            if (string.IsNullOrWhiteSpace(ics)) return false;
            try {
                IReadOnlyList<string> lines = Unfold(ics);
                // REQUEST is the method used when the text has no METHOD line; METHOD may sit
                // anywhere before the event's END, and the value current at END:VEVENT is the one
                // stored.
                string method = "REQUEST";
                // Holds the last complete event, so when several VEVENTs are present a later
                // complete one replaces an earlier one.
                CalendarEventDraft found = null;

                // Working state for the current VEVENT.
                string uid = null, summary = null;
                DateTimeOffset? start = null, end = null;
                bool allDay = false;
                string status = "confirmed", organizer = null;
                string recurrence = "", recurrenceId = "";
                int sequence = 0;
                var attendees = new List<CalendarAttendeeDraft>();
                bool inEvent = false;

                foreach (string raw in lines) {
                    var (name, @params, value) = Split(raw);
                    if (string.Equals(name, "METHOD", StringComparison.OrdinalIgnoreCase)) { method = value.Trim().ToUpperInvariant(); continue; }
                    if (string.Equals(name, "BEGIN", StringComparison.OrdinalIgnoreCase) && string.Equals(value, "VEVENT", StringComparison.OrdinalIgnoreCase)) {
                        inEvent = true;
                        // Every field is reset here so a second VEVENT never inherits values from
                        // the first, including a fresh attendee list rather than a cleared shared
                        // one.
                        uid = null; summary = null; start = null; end = null;
                        allDay = false; status = "confirmed"; organizer = null;
                        recurrence = ""; recurrenceId = ""; sequence = 0;
                        attendees = new List<CalendarAttendeeDraft>();
                        continue;
                    }
                    // An event is emitted only with both UID and DTSTART; without them this END is
                    // skipped, inEvent stays true and nothing is stored for that event.
                    if (string.Equals(name, "END", StringComparison.OrdinalIgnoreCase) && string.Equals(value, "VEVENT", StringComparison.OrdinalIgnoreCase) && inEvent && uid != null && start != null) {
                        // A missing DTEND gives a one-hour event, e.g. a 09:00 start ends at
                        // 10:00.
                        DateTimeOffset e = end ?? start.Value.AddHours(1);
                        found = new CalendarEventDraft(method, uid, recurrenceId, summary, start.Value, e, allDay, status, organizer, recurrence, sequence, attendees);
                        inEvent = false;
                        continue;
                    }
                    if (!inEvent) continue;

                    switch (name.ToUpperInvariant()) {
                        case "UID": uid = value.Trim(); break;
                        case "SUMMARY": summary = Unescape(value); break;
                        // An eight-character value counts as a date even without VALUE=DATE; the
                        // length test is on the untrimmed value, and any TZID parameter is
                        // ignored.
                        case "DTSTART": { allDay = HasParam(@params, "VALUE", "DATE") || value.Length == 8; start = ParseDate(value, allDay); break; }
                        case "DTEND": { bool d = HasParam(@params, "VALUE", "DATE") || value.Length == 8; end = ParseDate(value, d); break; }
                        case "STATUS": {
                            string s = value.Trim().ToLowerInvariant();
                            // Any value other than tentative or cancelled, including an empty one,
                            // becomes confirmed.
                            status = s == "tentative" ? "tentative" : s == "cancelled" ? "cancelled" : "confirmed";
                            break;
                        }
                        case "ORGANIZER": organizer = Mailto(value); break;
                        case "RRULE": recurrence = value.Trim(); break;
                        // A non-numeric SEQUENCE leaves the value at 0, or at the last number read
                        // for this event.
                        case "SEQUENCE": if (int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int seq)) sequence = seq; break;
                        // Stored as a round-trip UTC string; only the value's length decides
                        // whether it is read as a date, and a value ParseDate rejects throws and
                        // fails the whole parse.
                        case "RECURRENCE-ID": recurrenceId = ParseDate(value, value.Length == 8).UtcDateTime.ToString("o"); break;
                        case "ATTENDEE": {
                            string addr = Mailto(value);
                            if (!string.IsNullOrEmpty(addr))
                                attendees.Add(new CalendarAttendeeDraft(addr, Param(@params, "CN"), NormalizePartstat(Param(@params, "PARTSTAT") ?? "needs-action"), NormalizeRole(Param(@params, "ROLE") ?? "REQ-PARTICIPANT")));
                            break;
                        }
                    }
                }
                draft = found;
                return draft != null;
            }
            catch {
                draft = null;
                return false;
            }
        }

        /// <summary>The iTIP REPLY the invitee sends back to the organizer.</summary>
        public static string FormatReply(StoredCalendarEvent ev, string mailboxAddress, string partstat) {
            string now = DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
            string dtStart = FormatIcsInstant(ev.StartUtc, ev.AllDay != 0);
            string dtEnd = FormatIcsInstant(ev.EndUtc, ev.AllDay != 0);
            // Anything other than accepted or declined, including needs-action, is sent as
            // TENTATIVE.
            string mapped = partstat.ToUpperInvariant() switch {
                "ACCEPTED" => "ACCEPTED", "DECLINED" => "DECLINED", _ => "TENTATIVE"
            };
            string organizer = ev.OrganizerAddress ?? "";
            // Backslashes are doubled first so the backslashes added for commas and newlines are
            // not doubled again, and CRLF is replaced before lone CR or LF so it yields one \n,
            // not two; "a,b" becomes "a\,b".
            string summary = (ev.Summary ?? "").Replace("\\", "\\\\", StringComparison.Ordinal).Replace(",", "\\,", StringComparison.Ordinal)
                .Replace("\r\n", "\\n", StringComparison.Ordinal).Replace("\r", "\\n", StringComparison.Ordinal).Replace("\n", "\\n", StringComparison.Ordinal);
            // Lines are joined with a bare \n, and a null organizer leaves an empty address after
            // MAILTO:.
            return $"BEGIN:VCALENDAR\nMETHOD:REPLY\nPRODID:-//elvitia-mail//EN\nVERSION:2.0\nBEGIN:VEVENT\nUID:{ev.Uid}\nSEQUENCE:{ev.Sequence}\nDTSTAMP:{now}\nDTSTART:{dtStart}\nDTEND:{dtEnd}\nSUMMARY:{summary}\nORGANIZER:MAILTO:{organizer}\nATTENDEE;PARTSTAT={mapped}:MAILTO:{mailboxAddress}\nEND:VEVENT\nEND:VCALENDAR";
        }

        /// <summary>An iTIP REQUEST carrying the event and its attendees.</summary>
        public static string FormatRequest(StoredCalendarEvent ev, IReadOnlyList<CalendarAttendeeDraft> attendees) {
            string now = DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
            var sb = new StringBuilder();
            sb.AppendLine("BEGIN:VCALENDAR");
            sb.AppendLine("METHOD:REQUEST");
            sb.AppendLine("PRODID:-//elvitia-mail//EN");
            sb.AppendLine("VERSION:2.0");
            sb.AppendLine("BEGIN:VEVENT");
            sb.AppendLine("UID:" + ev.Uid);
            sb.AppendLine("SEQUENCE:" + ev.Sequence);
            sb.AppendLine("DTSTAMP:" + now);
            sb.AppendLine("DTSTART:" + FormatIcsInstant(ev.StartUtc, ev.AllDay != 0));
            sb.AppendLine("DTEND:" + FormatIcsInstant(ev.EndUtc, ev.AllDay != 0));
            // SUMMARY and ORGANIZER lines are left out when empty; lines end with
            // Environment.NewLine because of AppendLine.
            if (!string.IsNullOrEmpty(ev.Summary)) sb.AppendLine("SUMMARY:" + ev.Summary.Replace(",", "\\,", StringComparison.Ordinal)
                .Replace("\r\n", "\\n", StringComparison.Ordinal).Replace("\r", "\\n", StringComparison.Ordinal).Replace("\n", "\\n", StringComparison.Ordinal));
            if (!string.IsNullOrEmpty(ev.OrganizerAddress)) sb.AppendLine("ORGANIZER:MAILTO:" + ev.OrganizerAddress);
            // Each attendee's stored partstat is upper-cased as it stands, so needs-action becomes
            // NEEDS-ACTION.
            foreach (var a in attendees) sb.AppendLine("ATTENDEE;PARTSTAT=" + a.Partstat.ToUpperInvariant() + ":MAILTO:" + a.Address);
            sb.AppendLine("END:VEVENT");
            sb.AppendLine("END:VCALENDAR");
            return sb.ToString();
        }

        public static string FormatCancel(StoredCalendarEvent ev) {
            string now = DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
            // Same event identity and times as the REQUEST plus STATUS:CANCELLED; a null organizer
            // becomes an empty address.
            return $"BEGIN:VCALENDAR\nMETHOD:CANCEL\nPRODID:-//elvitia-mail//EN\nVERSION:2.0\nBEGIN:VEVENT\nUID:{ev.Uid}\nSEQUENCE:{ev.Sequence}\nDTSTAMP:{now}\nDTSTART:{FormatIcsInstant(ev.StartUtc, ev.AllDay != 0)}\nDTEND:{FormatIcsInstant(ev.EndUtc, ev.AllDay != 0)}\nSTATUS:CANCELLED\nORGANIZER:MAILTO:{ev.OrganizerAddress}\nEND:VEVENT\nEND:VCALENDAR";
        }

        private static string FormatIcsInstant(string iso, bool allDay) {
            // A string without an offset is taken as UTC; an unreadable one falls back to the
            // epoch so the message is still written.
            if (!DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset parsed))
                return allDay ? "19700101" : "19700101T000000Z";

            // All-day events keep only the UTC calendar day, dropping the time.
            return allDay
                ? parsed.UtcDateTime.ToString("yyyyMMdd", CultureInfo.InvariantCulture)
                : parsed.UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        }

        /// <summary>Unfolds RFC 5545 continuation lines (a leading space or tab means "same logical line").</summary>
        private static IReadOnlyList<string> Unfold(string ics) {
            // CRLF is normalized before splitting; empty lines are dropped.
            string[] raw = ics.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
            var lines = new List<string>();
            foreach (string line in raw) {
                // A continuation line loses only its first space or tab and joins the previous
                // line; one appearing before any line is kept on its own.
                if (line.Length > 0 && (line[0] == ' ' || line[0] == '\t') && lines.Count > 0)
                    lines[^1] += line.Substring(1);
                else if (line.Length > 0)
                    lines.Add(line);
            }
            return lines;
        }

        private static (string Name, string Params, string Value) Split(string line) {
            // Splits at the first colon outside double quotes, so later colons stay in the value:
            // "ATTENDEE;ROLE=CHAIR:MAILTO:x" gives value "MAILTO:x".
            int colon = -1;
            bool quoted = false;
            for (int i = 0; i < line.Length; i++) {
                if (line[i] == '"') quoted = !quoted;
                else if (line[i] == ':' && !quoted) { colon = i; break; }
            }
            // A line with no unquoted colon becomes a name with empty parameters and value.
            if (colon < 0) return (line, "", "");
            string head = line.Substring(0, colon);
            string value = line.Substring(colon + 1);
            int semi = head.IndexOf(';');
            // Everything after the first semicolon in the head is kept as the raw parameter string
            // for Param.
            return semi < 0 ? (head, "", value) : (head.Substring(0, semi), head.Substring(semi + 1), value);
        }

        private static bool HasParam(string @params, string name, string expected) {
            string? v = Param(@params, name);
            return v != null && string.Equals(v, expected, StringComparison.OrdinalIgnoreCase);
        }

        private static string? Param(string @params, string name) {
            // Splits on every semicolon without regard to quotes and returns the first parameter
            // whose name matches, case-insensitively, with surrounding quotes trimmed.
            foreach (string part in @params.Split(';', StringSplitOptions.RemoveEmptyEntries)) {
                int eq = part.IndexOf('=');
                if (eq >= 0 && string.Equals(part.Substring(0, eq), name, StringComparison.OrdinalIgnoreCase))
                    return part.Substring(eq + 1).Trim('"');
            }
            return null;
        }

        /// <summary>Parses the date forms we see in practice: yyyyMMdd, yyyyMMddTHHmmssZ, yyyyMMddTHHmmss (floating, treated as UTC).</summary>
        private static DateTimeOffset ParseDate(string value, bool allDay) {
            string v = value.Trim();
            // If the date-only form fails, the value still gets the two timestamp forms below.
            if (allDay && DateTime.TryParseExact(v, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
                return new DateTimeOffset(DateTime.SpecifyKind(day, DateTimeKind.Utc));
            if (v.EndsWith('Z') && DateTime.TryParseExact(v, "yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var z))
                return new DateTimeOffset(z, TimeSpan.Zero);
            // Floating times, and times that had a TZID, are read as UTC.
            if (DateTime.TryParseExact(v, "yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var floating))
                return new DateTimeOffset(floating, TimeSpan.Zero);
            // Caught by TryParse, so one unreadable date fails the whole parse.
            throw new FormatException("Unsupported DTSTART/DTEND.");
        }

        private static string? Mailto(string value) {
            string v = value.Trim();
            if (v.StartsWith("MAILTO:", StringComparison.OrdinalIgnoreCase)) v = v.Substring("MAILTO:".Length);
            // Addresses are lower-cased so attendee and organizer comparisons do not depend on
            // case; a blank value gives null.
            return string.IsNullOrWhiteSpace(v) ? null : v.Trim().ToLowerInvariant();
        }

        private static string Unescape(string value) {
            var sb = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++) {
                if (value[i] == '\\' && i + 1 < value.Length) {
                    char n = value[++i];
                    // \n or \N becomes a newline; any other escaped character is kept without its
                    // backslash, so "\x" gives "x", and a trailing lone backslash is kept.
                    sb.Append(n switch { 'n' or 'N' => '\n', ',' => ',', ';' => ';', '\\' => '\\', _ => n });
                }
                else sb.Append(value[i]);
            }
            return sb.ToString();
        }

        private static string NormalizePartstat(string value) =>
            value.Trim().ToLowerInvariant() switch { "accepted" => "accepted", "declined" => "declined", "tentative" => "tentative", _ => "needs-action" };

        /// <summary>
        /// Returns the lower-case role name; unknown roles become req-participant.
        /// </summary>
        private static string NormalizeRole(string value) =>
            value.Trim().ToUpperInvariant() switch { "OPT-PARTICIPANT" => "opt-participant", "CHAIR" => "chair", _ => "req-participant" };
    }
}
