/*
 * Keeps requests for personal mailboxes in mailbox_requests and moves each one from pending to
 * approved or rejected. An optional requested domain is held in mailbox_request_domains under the
 * request id. Create refuses a principal who already has a pending request, inserts the row and
 * reads it back through Get. Get and List build their rows through Read, which runs a separate
 * query per row to fetch the domain. Approve and Reject act only on pending requests and stamp
 * decided_utc, and Approve provisions the mailbox before it changes the status.
 */
using System.Security.Cryptography;
using AlnoVio.Execution;
using AlnoVio.Values;

namespace Elvitia.Mail.Store;

public sealed record MailboxRequestRow(
    string Id, string Principal, string LocalPart, string? DisplayName,
    string Status, string CreatedUtc, string? DecidedUtc, string? Domain);

public static class MailboxRequests
{
    /// <summary>Create a pending request (deduplicated per principal). Returns the row.</summary>
    public static MailboxRequestRow Create(ElvitiaDatabase db, string principal, string localPart,
        string? displayName, DateTimeOffset now, string? domain = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(principal);
        ArgumentException.ThrowIfNullOrWhiteSpace(localPart);

        // One pending request per principal
        var pending = MailSql.Query(db, "SELECT id FROM mailbox_requests WHERE principal = @p AND status = 'pending'", MailSql.P(("@p", MailSql.Str(principal))));
        // The principal is matched exactly as passed, while only the local part and the domain are
        // normalized below.
        if (pending.Rows.Count > 0)
            throw new InvalidOperationException("A mailbox request is already pending for this principal.");

        var id = Guid.NewGuid().ToString("D");
        // The round-trip "o" text of a UTC time has a fixed width and ends in Z, so List's ORDER
        // BY created_utc sorts the rows by time.
        var utc = now.UtcDateTime.ToString("o");
        // The local part is trimmed and lower-cased, so " Info " is stored as "info".
        MailSql.Exec(db,
            "INSERT INTO mailbox_requests (id, principal, local_part, display_name, status, created_utc, decided_utc)\n" +
            "VALUES (@id, @p, @l, @d, 'pending', @u, NULL)",
            MailSql.P(("@id", MailSql.Str(id)), ("@p", MailSql.Str(principal)), ("@l", MailSql.Str(localPart.Trim().ToLowerInvariant())), ("@d", MailSql.Str(displayName)), ("@u", MailSql.Str(utc))));
        // A blank or null domain writes no side row, so Read later reports Domain as null.
        if (!string.IsNullOrWhiteSpace(domain))
        {
            MailSql.Exec(db, "INSERT INTO mailbox_request_domains (request_id, domain) VALUES (@id, @dom)", MailSql.P(("@id", MailSql.Str(id)), ("@dom", MailSql.Str(domain.Trim().ToLowerInvariant()))));
        }

        // The row with this id was just inserted, so Get returns a row here.
        return Get(db, id)!;
    }

    public static MailboxRequestRow? Get(ElvitiaDatabase db, string id)
    {
        var r = MailSql.Query(db, "SELECT id, principal, local_part, display_name, status, created_utc, decided_utc\nFROM mailbox_requests WHERE id = @id", MailSql.P(("@id", MailSql.Str(id))));
        return r.Rows.Count == 0 ? null : Read(db, r.Rows[0]);
    }

    public static IReadOnlyList<MailboxRequestRow> List(ElvitiaDatabase db, string? status)
    {
        // A null status lists every request; any other value must equal the stored text, such as
        // "pending".
        var r = status is null
            ? MailSql.Query(db, "SELECT id, principal, local_part, display_name, status, created_utc, decided_utc\nFROM mailbox_requests ORDER BY created_utc")
            : MailSql.Query(db, "SELECT id, principal, local_part, display_name, status, created_utc, decided_utc\nFROM mailbox_requests WHERE status = @s ORDER BY created_utc", MailSql.P(("@s", MailSql.Str(status))));
        return r.Rows.Select(row => Read(db, row)).ToList();
    }

    public static string Approve(ElvitiaDatabase db, string id, string? domain, DateTimeOffset now)
    {
        var req = Get(db, id) ?? throw new KeyNotFoundException(id);
        if (!string.Equals(req.Status, "pending", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Only a pending request can be approved.");

        // A domain stored with the request wins, and the argument is used only when the request
        // has none.
        var d = string.IsNullOrWhiteSpace(req.Domain) ? domain : req.Domain;
        // Provisioning runs before the status update, so if it throws, the request stays pending.
        // The display name falls back to the local part.
        var mb = MailboxProvisioner.CreatePersonal(db, req.LocalPart, d, req.DisplayName ?? req.LocalPart, req.Principal, now, "personal");
        MailSql.Exec(db, "UPDATE mailbox_requests SET status = 'approved', decided_utc = @u WHERE id = @id", MailSql.P(("@u", MailSql.Str(now.UtcDateTime.ToString("o"))), ("@id", MailSql.Str(id))));
        return mb;
    }

    public static void Reject(ElvitiaDatabase db, string id, DateTimeOffset now)
    {
        var req = Get(db, id) ?? throw new KeyNotFoundException(id);
        if (!string.Equals(req.Status, "pending", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Only a pending request can be rejected.");
        MailSql.Exec(db, "UPDATE mailbox_requests SET status = 'rejected', decided_utc = @u WHERE id = @id", MailSql.P(("@u", MailSql.Str(now.UtcDateTime.ToString("o"))), ("@id", MailSql.Str(id))));
    }

    private static MailboxRequestRow Read(ElvitiaDatabase db, Row row)
    {
        var id = row[0].AsString;
        // request_id is the primary key of mailbox_request_domains, so there is at most one domain
        // row to take.
        var domRows = MailSql.Query(db, "SELECT domain FROM mailbox_request_domains WHERE request_id = @id", MailSql.P(("@id", MailSql.Str(id))));
        return new MailboxRequestRow(
            id,
            row[1].AsString,
            row[2].AsString,
            row[3].IsNullLike ? null : row[3].AsString,
            row[4].AsString,
            row[5].AsString,
            row[6].IsNullLike ? null : row[6].AsString,
            domRows.Rows.Count == 0 ? null : domRows.Rows[0][0].AsString);
    }
}
