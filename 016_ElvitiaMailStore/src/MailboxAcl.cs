/*
 * Maps stored access strings to MailboxAccess, answers permission checks by comparing access
 * levels, and reads and changes the mailbox_members table through MailSql. Reads return None or
 * null when no row matches rather than throwing. The two mutators enforce that a mailbox keeps at
 * least one owner and throw InvalidOperationException before touching the table when the change
 * would break that.
 */
using System.Linq;
using AlnoVio.Execution;
using AlnoVio.Values;

namespace Elvitia.Mail.Store;

/// <summary>A (mailbox, access) pair as the client sees it.</summary>
public sealed record MailboxGrant(
    string MailboxId,
    string Kind,
    string Address,
    string? DisplayName,
    MailboxAccess Access
);

/// <summary>
/// Access-control queries and mutations over the mailboxes / mailbox_members tables.
/// </summary>
public static class MailboxAcl {
    /// <summary>
    /// Case-insensitive; null and unknown strings give None, so a corrupt access value grants
    /// nothing.
    /// </summary>
    public static MailboxAccess Parse(string? access) => access?.ToLowerInvariant() switch {
        "owner" => MailboxAccess.Owner,
        "member" => MailboxAccess.Member,
        "reader" => MailboxAccess.Reader,
        _ => MailboxAccess.None
    };

    /// <summary>
    /// None maps to an empty string, which Parse reads back as None.
    /// </summary>
    public static string Format(MailboxAccess access) => access switch {
        MailboxAccess.Owner => "owner",
        MailboxAccess.Member => "member",
        MailboxAccess.Reader => "reader",
        _ => ""
    };

    /// <summary>
    /// These checks compare by the enum's order, so any level at or above Reader can read, and
    /// Member or above can write and send.
    /// </summary>
    public static bool CanRead(MailboxAccess access) => access >= MailboxAccess.Reader;
    public static bool CanWrite(MailboxAccess access) => access >= MailboxAccess.Member;
    public static bool CanSendShared(MailboxAccess access) => access >= MailboxAccess.Member;
    public static bool CanManageMembers(MailboxAccess access) => access == MailboxAccess.Owner;

    /// <summary>The grant <paramref name="principal"/> holds on a mailbox.</summary>
    public static MailboxAccess AccessOf(ElvitiaDatabase db, string mailboxId, string principal) {
        QueryResult r = MailSql.Query(db,
            "SELECT access FROM mailbox_members WHERE mailbox_id = @m AND principal = @p",
            MailSql.P(("@m", MailSql.Str(mailboxId)), ("@p", MailSql.Str(principal))));
        // With no membership row the principal has None; if several rows match, the first is used.
        return r.Rows.Count == 0 ? MailboxAccess.None : Parse(r.Rows[0][0].AsString);
    }

    public static string? KindOf(ElvitiaDatabase db, string mailboxId) {
        QueryResult r = MailSql.Query(db, "SELECT kind FROM mailboxes WHERE id = @id", MailSql.P(("@id", MailSql.Str(mailboxId))));
        return r.Rows.Count == 0 ? null : r.Rows[0][0].AsString;
    }

    /// <summary>Every mailbox the principal has been granted access to.</summary>
    public static IReadOnlyList<MailboxGrant> GrantsFor(ElvitiaDatabase db, string principal) {
        // The address is built as local_part@domain, and a null display name stays null.
        QueryResult r = MailSql.Query(db, @"SELECT m.id, m.kind, m.local_part, m.domain, m.display_name, mem.access
FROM mailbox_members mem
INNER JOIN mailboxes m ON m.id = mem.mailbox_id
WHERE mem.principal = @p", MailSql.P(("@p", MailSql.Str(principal))));

        var grants = new List<MailboxGrant>();
        foreach (Row row in r.Rows)
            grants.Add(new MailboxGrant(row[0].AsString, row[1].AsString, row[2].AsString + "@" + row[3].AsString,
                row[4].IsNullLike ? null : row[4].AsString, Parse(row[5].AsString)));
        return grants;
    }

    public static IReadOnlyList<(string Principal, MailboxAccess Access)> Members(ElvitiaDatabase db, string mailboxId) {
        QueryResult r = MailSql.Query(db, "SELECT principal, access FROM mailbox_members WHERE mailbox_id = @m", MailSql.P(("@m", MailSql.Str(mailboxId))));
        var members = new List<(string, MailboxAccess)>();
        foreach (Row row in r.Rows) members.Add((row[0].AsString, Parse(row[1].AsString)));
        return members;
    }

    /// <summary>
    /// Replaces a mailbox's member list outright. The caller is responsible for having checked
    /// that the actor holds <see cref="MailboxAccess.Owner"/>; this method additionally refuses
    /// to leave a mailbox with no owner, which would be unrecoverable.
    /// </summary>
    public static void ReplaceMembers(ElvitiaDatabase db, string mailboxId, IReadOnlyList<(string Principal, MailboxAccess Access)> members, DateTimeOffset now) {
        // Checked before the delete, so a list with no owner, including an empty list, throws and
        // leaves existing members in place.
        if (!members.Any(m => m.Access == MailboxAccess.Owner))
            throw new InvalidOperationException("A mailbox must keep at least one owner.");

        string nowIso = now.UtcDateTime.ToString("o");
        // Deletes every existing row and inserts the new list, all rows sharing the same
        // created_utc.
        MailSql.Exec(db, "DELETE FROM mailbox_members WHERE mailbox_id = @m", MailSql.P(("@m", MailSql.Str(mailboxId))));
        foreach ((string principal, MailboxAccess access) in members) {
            MailSql.Exec(db,
                "INSERT INTO mailbox_members (mailbox_id, principal, access, created_utc) VALUES (@m, @p, @a, @u)",
                MailSql.P(("@m", MailSql.Str(mailboxId)), ("@p", MailSql.Str(principal)), ("@a", MailSql.Str(Format(access))), ("@u", MailSql.Str(nowIso))));
        }
    }

    /// <summary>
    /// Revokes one member's grant. Personal mailboxes cannot lose their single owner at all;
    /// for everything else the same at-least-one-owner rule as
    /// <see cref="ReplaceMembers"/> applies.
    /// </summary>
    public static void RemoveMember(ElvitiaDatabase db, string mailboxId, string principal) {
        // For a personal mailbox, the principal column of mailboxes is compared ordinally with the
        // one being removed.
        if (string.Equals(KindOf(db, mailboxId), "personal", StringComparison.OrdinalIgnoreCase)) {
            QueryResult owner = MailSql.Query(db, "SELECT principal FROM mailboxes WHERE id = @id", MailSql.P(("@id", MailSql.Str(mailboxId))));
            if (owner.Rows.Count > 0 && string.Equals(owner.Rows[0][0].AsString, principal, StringComparison.Ordinal))
                throw new InvalidOperationException("The personal owner cannot be removed.");
        }

        // Requires an owner other than the removed principal whatever that principal's own access,
        // so a mailbox with no owner rows refuses every removal.
        if (MailSql.Query(db,
                "SELECT principal FROM mailbox_members WHERE mailbox_id = @m AND access = 'owner' AND principal <> @p",
                MailSql.P(("@m", MailSql.Str(mailboxId)), ("@p", MailSql.Str(principal)))).Rows.Count == 0)
            throw new InvalidOperationException("A mailbox must keep at least one owner.");

        // Removing a principal with no row deletes nothing and does not throw.
        MailSql.Exec(db, "DELETE FROM mailbox_members WHERE mailbox_id = @m AND principal = @p",
            MailSql.P(("@m", MailSql.Str(mailboxId)), ("@p", MailSql.Str(principal))));
    }
}
