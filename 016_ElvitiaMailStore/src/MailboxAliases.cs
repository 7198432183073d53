using System.Collections.Generic;
using System.Linq;
using AlnoVio.Execution;

namespace Elvitia.Mail.Store;

/// <summary>
/// Additional local receive addresses for a mailbox: each one delivers into the same mailbox.
/// </summary>
public static class MailboxAliases
{
    /// <summary>Every alias address on the mailbox, sorted.</summary>
    public static IReadOnlyList<string> List(ElvitiaDatabase db, string mailboxId)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentException.ThrowIfNullOrWhiteSpace(mailboxId);
        return MailSql.Query(db,
                "SELECT address FROM aliases WHERE mailbox_id = @m ORDER BY address",
                MailSql.P(("@m", MailSql.Str(mailboxId))))
            .Rows.Select(r => r[0].AsString)
            .ToList();
    }

    /// <summary>
    /// Makes the mailbox's alias set exactly the (normalized, de-duplicated, non-blank) addresses.
    /// Rejections it makes:
    /// <list type="bullet">
    /// <item><description>the primary address (redundant — already yours), and a duplicate of any
    /// other alias address on the same mailbox;</description></item>
    /// <item><description>a domain not enabled for delivery on this node — the same refusal as a
    /// mailbox's domain (<c>MailDomains.RefuseEnable</c>);</description></item>
    /// <item><description>an address that is already some mailbox's own address, or an alias of a
    /// different mailbox (a receiving address is a single target).</description></item>
    /// </list>
    /// </summary>
    public static void Replace(ElvitiaDatabase db, string mailboxId, IReadOnlyList<string> addresses)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentException.ThrowIfNullOrWhiteSpace(mailboxId);
        ArgumentNullException.ThrowIfNull(addresses);

        var owner = MailSql.Query(db,
            "SELECT local_part, domain FROM mailboxes WHERE id = @id",
            MailSql.P(("@id", MailSql.Str(mailboxId))));
        if (owner.Rows.Count == 0)
        {
            throw new InvalidOperationException("Mailbox not found.");
        }

        var primary = owner.Rows[0][0].AsString + "@" + owner.Rows[0][1].AsString;
        var clean = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var raw in addresses)
        {
            var address = MailboxAllowlist.Normalize(raw);
            // Blank or '@'-less entries, the primary and repeats are dropped silently rather than
            // refused; repeats compare without case.
            if (address is null || string.Equals(address, primary, StringComparison.OrdinalIgnoreCase) || !seen.Add(address))
            {
                continue;
            }

            var at = address.IndexOf('@');
            // Normalize guarantees an '@', so the domain is everything after the first one.
            var refusal = MailDomains.RefuseEnable(db, address[(at + 1)..]);
            if (refusal is not null)
            {
                throw new InvalidOperationException(refusal);
            }

            // Every check runs before anything is written, so a refusal throws with the old alias
            // set still in place.
            RefuseConflict(db, mailboxId, address);
            clean.Add(address);
        }

        // Delete-then-insert means an address this mailbox already held is kept when listed again
        // and dropped when not; an empty list clears all aliases.
        MailSql.Exec(db, "DELETE FROM aliases WHERE mailbox_id = @m", MailSql.P(("@m", MailSql.Str(mailboxId))));
        foreach (var address in clean)
        {
            MailSql.Exec(db, "INSERT INTO aliases (address, mailbox_id) VALUES (@a, @m)",
                MailSql.P(("@a", MailSql.Str(address)), ("@m", MailSql.Str(mailboxId))));
        }
    }

    /// <summary>Throws when <paramref name="address"/> is already an alias of a mailbox other than
    /// <paramref name="exceptMailboxId"/>; a mailbox claiming one of its own aliases is not a
    /// conflict.</summary>
    public static void RefuseOccupied(ElvitiaDatabase db, string address, string? exceptMailboxId)
    {
        // Looked up in normalized form, the same lowercase form Replace stores.
        var normalized = MailboxAllowlist.Normalize(address)
            ?? throw new InvalidOperationException("A mailbox address is required.");

        var alias = MailSql.Query(db,
            "SELECT mailbox_id FROM aliases WHERE address = @a",
            MailSql.P(("@a", MailSql.Str(normalized))));
        // A null exceptMailboxId exempts no mailbox, so any existing alias is refused.
        if (alias.Rows.Count > 0 && (exceptMailboxId is null || !string.Equals(alias.Rows[0][0].AsString, exceptMailboxId, StringComparison.Ordinal)))
        {
            throw new InvalidOperationException($"'{normalized}' is already an alias.");
        }
    }

    // One receiving address, one target: an alias must not name a mailbox's own address or another
    // mailbox's alias.
    private static void RefuseConflict(ElvitiaDatabase db, string mailboxId, string address)
    {
        var at = address.IndexOf('@');
        var localPart = address[..at];
        var domain = address[(at + 1)..];

        var occupant = MailSql.Query(db,
            "SELECT id FROM mailboxes WHERE local_part = @l AND domain = @d",
            MailSql.P(("@l", MailSql.Str(localPart)), ("@d", MailSql.Str(domain))));
        if (occupant.Rows.Count > 0 && !string.Equals(occupant.Rows[0][0].AsString, mailboxId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException($"'{address}' is already a mailbox.");
        }

        var another = MailSql.Query(db,
            "SELECT mailbox_id FROM aliases WHERE address = @a",
            MailSql.P(("@a", MailSql.Str(address))));
        // An alias this mailbox already holds is not a conflict, so resubmitting the current set
        // passes.
        if (another.Rows.Count > 0 && !string.Equals(another.Rows[0][0].AsString, mailboxId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException($"'{address}' is already an alias.");
        }
    }
}
