/*
 * Restricts whom bot mailboxes may send to. A mailbox counts as a bot when its kind is "bot" or
 * its principal starts with "bot:". Its send-policy row holds a mode, which reads as open when no
 * row exists. Replace rewrites the stored allowlist and switches the mode to allowlist.
 * EnsureAllowed checks recipients only when both the bot test and the allowlist mode hold.
 * Normalize is the shared address form used for storing and comparing, and for alias keys in
 * MailboxAliases.
 */
using System.Collections.Generic;
using System.Linq;
using AlnoVio.Execution;

namespace Elvitia.Mail.Store;

/// <summary>
/// Whom a bot mailbox will send to.
/// Human inboxes are unrestricted; bot inboxes may restrict outbound to an allowlist.
/// </summary>
public static class MailboxAllowlist
{
    public const string ModeOpen = "open";
    public const string ModeAllowlist = "allowlist";

    /// <summary>
    /// Either signal is enough and both compare case-insensitively, so kind "Bot" or principal
    /// "BOT:x" both count as a bot.
    /// </summary>
    public static bool IsBot(string? kind, string? principal) =>
        string.Equals(kind, "bot", StringComparison.OrdinalIgnoreCase)
            || (!string.IsNullOrWhiteSpace(principal)
                && principal.StartsWith("bot:", StringComparison.OrdinalIgnoreCase));

    public static bool IsBotMailbox(ElvitiaDatabase db, string mailboxId)
    {
        var m = MailSql.Query(db, "SELECT kind, principal FROM mailboxes WHERE id = @id",
            MailSql.P(("@id", MailSql.Str(mailboxId)))).Rows;
        return m.Count > 0 && IsBot(m[0][0].AsString, m[0][1].AsString);
    }

    /// <summary>
    /// With no policy row this returns open, so a mailbox sends freely until SetMode or Replace
    /// writes a row.
    /// </summary>
    public static string ModeOf(ElvitiaDatabase db, string mailboxId)
    {
        var r = MailSql.Query(db, "SELECT mode FROM mailbox_send_policy WHERE mailbox_id = @m",
            MailSql.P(("@m", MailSql.Str(mailboxId)))).Rows;
        return r.Count == 0 ? ModeOpen : r[0][0].AsString;
    }

    /// <summary>
    /// Any value other than allowlist, in any letter case, is stored as open. The existence check
    /// picks between inserting the row and updating it.
    /// </summary>
    public static void SetMode(ElvitiaDatabase db, string mailboxId, string mode)
    {
        var m = string.Equals(mode, ModeAllowlist, StringComparison.OrdinalIgnoreCase)
            ? ModeAllowlist
            : ModeOpen;
        var exists = MailSql.Query(db, "SELECT mailbox_id FROM mailbox_send_policy WHERE mailbox_id = @m",
            MailSql.P(("@m", MailSql.Str(mailboxId)))).Rows.Count > 0;
        if (!exists)
        {
            MailSql.Exec(db, "INSERT INTO mailbox_send_policy (mailbox_id, mode) VALUES (@m, @mode)",
                MailSql.P(("@m", MailSql.Str(mailboxId)), ("@mode", MailSql.Str(m))));
            return;
        }

        MailSql.Exec(db, "UPDATE mailbox_send_policy SET mode = @mode WHERE mailbox_id = @m",
            MailSql.P(("@mode", MailSql.Str(m)), ("@m", MailSql.Str(mailboxId))));
    }

    public static IReadOnlyList<string> List(ElvitiaDatabase db, string mailboxId) =>
        MailSql.Query(db, "SELECT address FROM mailbox_send_allowlist WHERE mailbox_id = @m ORDER BY address",
            MailSql.P(("@m", MailSql.Str(mailboxId)))).Rows.Select(r => r[0].AsString).ToList();

    /// <summary>
    /// A non-bot mailbox throws before any row is deleted. Otherwise all old rows go first, then
    /// each address that normalizes to non-null is inserted with one shared timestamp.
    /// </summary>
    public static void Replace(ElvitiaDatabase db, string mailboxId, IReadOnlyList<string> addresses, DateTimeOffset now)
    {
        if (!IsBotMailbox(db, mailboxId))
        {
            throw new InvalidOperationException("Send allowlist is only for bot mailboxes.");
        }

        var ts = now.UtcDateTime.ToString("o");
        MailSql.Exec(db, "DELETE FROM mailbox_send_allowlist WHERE mailbox_id = @m",
            MailSql.P(("@m", MailSql.Str(mailboxId))));
        foreach (var raw in addresses)
        {
            var a = Normalize(raw);
            if (a is not null)
            {
                MailSql.Exec(db, "INSERT INTO mailbox_send_allowlist (mailbox_id, address, created_utc) VALUES (@m, @a, @u)",
                    MailSql.P(("@m", MailSql.Str(mailboxId)), ("@a", MailSql.Str(a)), ("@u", MailSql.Str(ts))));
            }
        }

        // The mode becomes allowlist even when no address survived normalization.
        SetMode(db, mailboxId, ModeAllowlist);
    }

    public static void EnsureAllowed(ElvitiaDatabase db, string mailboxId, IEnumerable<MailAddress> recipients)
    {
        // Human mailboxes and open mode return at once without reading the list.
        if (!IsBotMailbox(db, mailboxId) || !string.Equals(ModeOf(db, mailboxId), ModeAllowlist, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var allowed = new HashSet<string>(List(db, mailboxId), StringComparer.OrdinalIgnoreCase);
        foreach (var recipient in recipients)
        {
            var a = Normalize(recipient.Address);
            // An empty list in allowlist mode refuses every recipient. The first refused recipient
            // throws, quoting its raw address.
            if (a is null || !allowed.Contains(a))
            {
                throw new InvalidOperationException($"Recipient '{recipient.Address}' is not on this mailbox send allowlist.");
            }
        }
    }

    public static string? Normalize(string? address)
    {
        if (string.IsNullOrWhiteSpace(address))
        {
            return null;
        }

        var m = address.Trim().ToLowerInvariant();
        return m.Contains('@', StringComparison.Ordinal) ? m : null;
    }
}
