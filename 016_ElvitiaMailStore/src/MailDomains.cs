using AlnoVio.Execution;

namespace Elvitia.Mail.Store;

/// <summary>
/// One hosted mailbox domain and the account that owns it.
/// </summary>
/// <param name="Domain">Lower-cased DNS name, e.g. "example.com".</param>
/// <param name="AccountId">Owning Fenvinor account id.</param>
/// <param name="CreatedUtc">When it was claimed here (round-trip "o" format).</param>
public sealed record MailDomainRow(string Domain, string AccountId, string CreatedUtc);

/// <summary>
/// Once any row exists here, enforcement is on. Deleting the last row turns it off and allows every
/// domain again.
/// </summary>
public static class MailDomains
{
    /// <summary>
    /// True once any account has claimed a domain here. Until then the
    /// service is unenforced and every domain is allowed.
    /// </summary>
    public static bool IsEnforced(ElvitiaDatabase db)
        => MailSql.Query(db, "SELECT domain FROM mail_domains").Rows.Count > 0;

    public static MailDomainRow? Get(ElvitiaDatabase db, string domain)
    {
        // "Example.COM." finds "example.com". Blank input returns null without querying.
        var d = Normalize(domain);
        if (d is null) return null;
        var r = MailSql.Query(db,
            "SELECT domain, account_id, created_utc FROM mail_domains WHERE domain = @d",
            MailSql.P(("@d", MailSql.Str(d))));
        return r.Rows.Count == 0 ? null : Read(r.Rows[0]);
    }

    /// <summary>
    /// Owning account for a domain, or null when the domain is not hosted here.
    /// </summary>
    public static string? AccountOf(ElvitiaDatabase db, string domain)
        => Get(db, domain)?.AccountId;

    /// <summary>
    /// Domains on this service — all of them when no account is given,
    /// only that account's own otherwise.
    /// </summary>
    public static IReadOnlyList<MailDomainRow> List(ElvitiaDatabase db, string? accountId)
    {
        // A blank or whitespace account lists every domain, not none.
        if (string.IsNullOrWhiteSpace(accountId))
            return MailSql.Query(db,
                    "SELECT domain, account_id, created_utc FROM mail_domains ORDER BY domain")
                .Rows.Select(Read).ToList();
        // account_id must equal the given value exactly.
        return MailSql.Query(db,
                "SELECT domain, account_id, created_utc\n" +
                "FROM mail_domains WHERE account_id = @a ORDER BY domain",
                MailSql.P(("@a", MailSql.Str(accountId))))
            .Rows.Select(Read).ToList();
    }

    /// <summary>
    /// Claim a domain for an account (idempotent for the same account;
    /// ownership moves wholesale to a different one). Guarding who may
    /// claim it is the caller's job.
    /// </summary>
    public static MailDomainRow Upsert(ElvitiaDatabase db, string domain, string accountId, DateTimeOffset now)
    {
        // Throws on a null or blank account before any database access.
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        var d = Normalize(domain) ?? throw new ArgumentException("A mailbox domain is required.");
        // The owner is stored trimmed, and RefuseUse compares against it ordinally.
        var aid = accountId.Trim();
        var existing = Get(db, d);
        var stamp = now.UtcDateTime.ToString("o");

        if (existing is null)
        {
            MailSql.Exec(db,
                "INSERT INTO mail_domains (domain, account_id, created_utc) VALUES (@d, @a, @u)",
                MailSql.P(("@d", MailSql.Str(d)), ("@a", MailSql.Str(aid)), ("@u", MailSql.Str(stamp))));
            return new MailDomainRow(d, aid, stamp);
        }

        // Reclaiming changes only the owner and keeps the original created_utc, so now is not used
        // on this path.
        MailSql.Exec(db, "UPDATE mail_domains SET account_id = @a WHERE domain = @d",
            MailSql.P(("@a", MailSql.Str(aid)), ("@d", MailSql.Str(d))));
        return existing with { AccountId = aid };
    }

    /// <summary>
    /// Release a domain: disable every mailbox at it and free it up.
    /// </summary>
    public static void Delete(ElvitiaDatabase db, string domain)
    {
        var d = Normalize(domain) ?? throw new ArgumentException("A mailbox domain is required.");
        // Mailboxes at the domain are disabled before its row is removed.
        MailboxProvisioner.DisableByDomain(db, d);
        MailSql.Exec(db, "DELETE FROM mail_domains WHERE domain = @d",
            MailSql.P(("@d", MailSql.Str(d))));
    }

    /// <summary>
    /// Guard for enabling a NEW mailbox: once any domain is hosted, the
    /// domain must be one of them. Null means allowed; otherwise it is the
    /// user-facing refusal.
    /// </summary>
    public static string? RefuseEnable(ElvitiaDatabase db, string domain)
    {
        if (!IsEnforced(db)) return null; // nothing hosted yet → operator default
        // Get normalizes, so case and a trailing dot do not matter.
        if (Get(db, domain) != null)
            return null;
        return "This domain is not hosted here.";
    }

    /// <summary>
    /// Guard for using the domain's signing keys (add / retire / rotate).
    /// Administrators may touch any hosted domain; an account may only
    /// touch its own. Null means allowed.
    /// </summary>
    public static string? RefuseUse(
        ElvitiaDatabase db, string domain, string? accountId, bool isAdmin)
    {
        // While unenforced, any caller may use any domain, admin or not.
        if (!IsEnforced(db)) return null;
        var owner = Get(db, domain);
        if (owner is null)
            return "This domain is not hosted here.";
        // The hosted check comes first, so once enforced even an admin cannot use an unhosted
        // domain.
        if (isAdmin) return null;
        if (string.IsNullOrWhiteSpace(accountId))
            return "This identity is not tied to a Fenvinor account.";
        // Ordinal: the caller's id must match the stored owner exactly, including case and
        // whitespace.
        return string.Equals(owner.AccountId, accountId, StringComparison.Ordinal)
            ? null
            : "This domain belongs to another account.";
    }

    /// <summary>
    /// Canonical stored form: trimmed, trailing dot dropped, lower-cased,
    /// so lookups line up. Null when there is nothing usable.
    /// </summary>
    public static string? Normalize(string? domain)
    {
        if (string.IsNullOrWhiteSpace(domain)) return null;
        // TrimEnd drops every trailing dot: " Example.COM. " becomes "example.com", and "..."
        // becomes empty and so null.
        var d = domain.Trim().TrimEnd('.').ToLowerInvariant();
        return d.Length == 0 ? null : d;
    }

    /// <summary>
    /// Column order must match the SELECT lists: domain, account_id, created_utc.
    /// </summary>
    private static MailDomainRow Read(Row row)
        => new(row[0].AsString, row[1].AsString, row[2].AsString);
}
