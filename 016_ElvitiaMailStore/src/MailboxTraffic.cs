using AlnoVio.Execution;

namespace Elvitia.Mail.Store;

/// <summary>
/// One row of mail in a time range — inbound or outbound. The operator's
/// view is deliberately flat: no per-attempt history, just the state of
/// the message now. A message with several queue attempts shows its
/// worst state (bounced over deferred over queued over delivered).
/// </summary>
public sealed record MailboxTrafficRow(
    string Direction,
    string From,
    string To,
    string Subject,
    string Status,
    string CreatedUtc);

/// <summary>
/// Three queries share the same inclusive range and are joined in memory by message id, so each
/// lookup covers every listed message.
/// </summary>
public static class MailboxTraffic
{
    /// <summary>
    /// All mail rooted in the mailbox — inbox, sent items and still-queued
    /// outbox — newest first within the given range.
    /// </summary>
    public static IReadOnlyList<MailboxTrafficRow> List(
        ElvitiaDatabase db, DateTimeOffset fromUtc, DateTimeOffset toUtc)
    {
        ArgumentNullException.ThrowIfNull(db);

        // The range is compared as text, so stored received_utc values must use this same UTC "o"
        // form to sort correctly. Both ends are inclusive.
        var from = fromUtc.UtcDateTime.ToString("o");
        var to = toUtc.UtcDateTime.ToString("o");

        var msgs = MailSql.Query(db,
            """
            SELECT m.id, m.from_addr, m.subject, m.received_utc, f.well_known
            FROM messages m
            INNER JOIN folders f ON f.id = m.folder_id
            WHERE f.well_known IN ('inbox', 'sentitems', 'outbox')
              AND m.received_utc >= @from AND m.received_utc <= @to
            ORDER BY m.received_utc DESC
            """,
            MailSql.P(("@from", MailSql.Str(from)), ("@to", MailSql.Str(to))));
        // With no messages, the recipient and queue lookups are skipped.
        if (msgs.Rows.Count == 0)
            return Array.Empty<MailboxTrafficRow>();

        // Only 'to' recipients are read, in address order, so the To cell is alphabetical and
        // leaves out cc or bcc.
        var tos = MailSql.Query(db,
            """
            SELECT r.message_id, r.address
            FROM recipients r
            INNER JOIN messages m ON m.id = r.message_id
            INNER JOIN folders f ON f.id = m.folder_id
            WHERE r.kind = 'to'
              AND f.well_known IN ('inbox', 'sentitems', 'outbox')
              AND m.received_utc >= @from AND m.received_utc <= @to
            ORDER BY r.address
            """,
            MailSql.P(("@from", MailSql.Str(from)), ("@to", MailSql.Str(to))));
        // Message ids are matched exactly (ordinal), in both lookups.
        var toByMsg = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var r in tos.Rows)
        {
            var id = r[0].AsString;
            if (!toByMsg.TryGetValue(id, out var l))
                toByMsg[id] = l = new List<string>();
            l.Add(r[1].AsString);
        }

        var jobs = MailSql.Query(db,
            """
            SELECT q.message_id, q.state, q.last_error
            FROM send_queue q
            INNER JOIN messages m ON m.id = q.message_id
            WHERE m.received_utc >= @from AND m.received_utc <= @to
            """,
            MailSql.P(("@from", MailSql.Str(from)), ("@to", MailSql.Str(to))));
        var jobsByMsg = new Dictionary<string, List<(string State, string? Err)>>(StringComparer.Ordinal);
        foreach (var r in jobs.Rows)
        {
            var id = r[0].AsString;
            if (!jobsByMsg.TryGetValue(id, out var l))
                jobsByMsg[id] = l = new List<(string State, string? Err)>();
            // A null last_error stays null, so it never counts as a reason below.
            l.Add((r[1].AsString, r[2].IsNullLike ? null : r[2].AsString));
        }

        var list = new List<MailboxTrafficRow>(msgs.Rows.Count);
        foreach (var row in msgs.Rows)
        {
            var id = row[0].AsString;
            // Only the inbox counts as inbound; sentitems and outbox are both outbound.
            var dir = string.Equals(row[4].AsString, "inbox", StringComparison.OrdinalIgnoreCase) ? "in" : "out";
            // A message with no 'to' recipients gets an empty To cell.
            toByMsg.TryGetValue(id, out var recipients);
            list.Add(new MailboxTrafficRow(
                dir,
                row[1].AsString,
                recipients is null ? "" : string.Join(", ", recipients),
                row[2].IsNullLike ? "" : row[2].AsString,
                StatusOf(dir, id, jobsByMsg),
                row[3].AsString));
        }
        return list;
    }

    /// <summary>
    /// Inbound is always "received", and outbound with no queue job is "sent". Otherwise the label
    /// lists every distinct state: known ones worst first, then any others. For example, jobs
    /// {delivered, bounced, delivered} give "bounced, delivered".
    /// </summary>
    private static string StatusOf(
        string direction, string messageId,
        Dictionary<string, List<(string State, string? Err)>> jobs)
    {
        if (string.Equals(direction, "in", StringComparison.OrdinalIgnoreCase))
            return "received";
        if (!jobs.TryGetValue(messageId, out var j) || j.Count == 0)
            return "sent";

        var states = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var errors = new List<string>();
        foreach (var (state, err) in j)
        {
            // A blank state counts as queued, as in QueueWorst.
            states.Add(string.IsNullOrWhiteSpace(state) ? "queued" : state.Trim().ToLowerInvariant());
            if (!string.IsNullOrWhiteSpace(err))
                errors.Add(err.Trim());
        }
        // Worst state across the jobs first — a message with one bouncing
        // recipient and one delivered is still a bounce.
        var label = string.Join(", ",
            new[] { "bounced", "deferred", "queued", "delivered" }
                .Where(states.Contains)
                .Concat(states.Except(new[] { "bounced", "deferred", "queued", "delivered" },
                    StringComparer.OrdinalIgnoreCase)));
        // Reasons that differ only in case collapse to one, keeping the first casing seen.
        var reason = errors.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (reason.Count != 1)
            return label; // unanimous reason only; otherwise the state speaks
        var text = reason[0];
        // SMTP lines are long — keep the cell short.
        if (text.Length > 120)
            text = text[..120];
        // For example, "deferred — " followed by at most 120 characters of the SMTP text.
        return label + " — " + text;
    }
}
