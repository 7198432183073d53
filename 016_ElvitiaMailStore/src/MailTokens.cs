/*
 * Stores accessor tokens in the mail_tokens table and admin emails in the mail_admins table. Issue
 * and ImportSecret both hash the secret with MailTokenSecrets.HashOf and write the row through
 * Insert, so FindByPresented finds a token by hashing the presented value the same way. Every
 * statement goes through the single-statement MailSql helpers, so each read and write is its own
 * transaction, and check-then-insert steps such as those in ImportSecret and AddAdmin are not
 * grouped into one. Read maps the six selected columns back into a StoredMailToken.
 */
using System.Security.Cryptography;
using AlnoVio.Execution;

namespace Elvitia.Mail.Store;

/// <summary>
/// Admin defaults to false and neither Read nor Insert sets it; admin status is held in mail_admins
/// and checked through IsAdminEmail.
/// </summary>
public sealed record StoredMailToken(
    string Id,
    string DisplayPrefix,
    string Principal,
    string? AccountId,
    string CreatedUtc,
    bool Revoked,
    bool Admin = false);

/// <summary>
/// Accessor tokens for the mail host: dma_ + 32 random bytes in hex. The
/// server persists ONLY SHA-256(token) - a copy of the token table never
/// yields a usable credential. Tokens carry a Principal plus an optional
/// AccountId.
/// </summary>
public static class MailTokens
{
    /// <summary>Hash-only lookup of a presented token (the bearer path).</summary>
    public static StoredMailToken? FindByPresented(ElvitiaDatabase db, string presented)
    {
        // Null or empty input returns null without touching the database.
        if (string.IsNullOrEmpty(presented))
            return null;

        return FindByHash(db, MailTokenSecrets.HashOf(presented));
    }

    public static StoredMailToken? FindByHash(ElvitiaDatabase db, string hash)
    {
        ArgumentNullException.ThrowIfNull(db);

        var qr = MailSql.Query(db,
            "SELECT id, display_prefix, principal, account_id, created_utc, revoked\n" +
            "FROM mail_tokens WHERE token_hash = @h",
            MailSql.P(("@h", MailSql.Str(hash))));

        // Only the first matching row is read, and a revoked token is still returned with Revoked
        // true, so the caller must check Revoked.
        if (qr.Rows.Count == 0)
            return null;

        return Read(qr.Rows[0]);
    }

    public static IReadOnlyList<StoredMailToken> List(ElvitiaDatabase db)
    {
        ArgumentNullException.ThrowIfNull(db);

        // created_utc is stored as fixed-width round-trip "o" UTC text, so sorting the text orders
        // tokens newest first.
        var qr = MailSql.Query(db,
            "SELECT id, display_prefix, principal, account_id, created_utc, revoked\n" +
            "FROM mail_tokens ORDER BY created_utc DESC");

        return qr.Rows.Select(Read).ToList();
    }

    /// <summary>
    /// Enrolls an existing secret as an accessor token. Idempotent on the
    /// secret's hash: a second enrollment of the same secret returns the
    /// prior row rather than failing.
    /// </summary>
    public static StoredMailToken ImportSecret(
        ElvitiaDatabase db,
        string secret,
        string principal,
        string? accountId,
        DateTimeOffset now,
        bool admin = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(secret);
        ArgumentException.ThrowIfNullOrWhiteSpace(principal);

        var hash = MailTokenSecrets.HashOf(secret);

        // When the hash already exists the prior row is returned unchanged: its principal and
        // account are kept even if these arguments differ, and the admin flag is not applied.
        var existing = FindByHash(db, hash);
        if (existing is not null)
            return existing;

        // DisplayOf keeps the first 12 chars, the same length as the prefix Mint produces for
        // minted secrets.
        var created = Insert(db, hash, DisplayOf(secret), principal, accountId, now);
        if (admin)
            AddAdmin(db, principal, now);

        return created;
    }

    /// <summary>Mints a fresh accessor token. The raw value is returned once.</summary>
    public static (string Value, StoredMailToken Stored) Issue(
        ElvitiaDatabase db,
        string principal,
        string? accountId,
        DateTimeOffset now,
        bool admin = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(principal);

        // Only the hash and display prefix reach the table; the raw value exists only in the
        // returned tuple.
        var issued = MailTokenSecrets.Mint();
        var created = Insert(db, issued.Hash, issued.DisplayPrefix, principal, accountId, now);
        if (admin)
            AddAdmin(db, principal, now);

        return (issued.Value, created);
    }

    public static StoredMailToken? Get(ElvitiaDatabase db, string id)
    {
        ArgumentNullException.ThrowIfNull(db);

        // Blank ids return null without a query.
        if (string.IsNullOrWhiteSpace(id))
            return null;

        var qr = MailSql.Query(db,
            "SELECT id, display_prefix, principal, account_id, created_utc, revoked\n" +
            "FROM mail_tokens WHERE id = @id",
            MailSql.P(("@id", MailSql.Str(id))));

        return qr.Rows.Count == 0 ? null : Read(qr.Rows[0]);
    }

    public static void Revoke(ElvitiaDatabase db, string id)
    {
        // Sets the flag only: the row stays, so FindByHash still returns it with Revoked true, and
        // an id that matches no row changes nothing.
        MailSql.Exec(db,
            "UPDATE mail_tokens SET revoked = 1 WHERE id = @id",
            MailSql.P(("@id", MailSql.Str(id))));
    }

    /// <summary>
    /// Permanently removes a token (DELETE, not the revoked flag).
    /// </summary>
    public static void Delete(ElvitiaDatabase db, string id)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);

        // After deletion FindByHash returns null for the token's hash, unlike after Revoke.
        MailSql.Exec(db,
            "DELETE FROM mail_tokens WHERE id = @id",
            MailSql.P(("@id", MailSql.Str(id))));
    }

    /// <summary>
    /// Removes every token whose Principal is exactly this value.
    /// </summary>
    public static void DeleteByPrincipal(ElvitiaDatabase db, string principal)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(principal);

        // Admin rows in mail_admins for this principal are left in place.
        MailSql.Exec(db,
            "DELETE FROM mail_tokens WHERE principal = @p",
            MailSql.P(("@p", MailSql.Str(principal))));
    }

    /// <summary>
    /// The mailbox address a principal speaks for, whether spelled "mailbox:addr" or bare "addr".
    /// </summary>
    public static string AddressOf(string principal)
    {
        if (string.IsNullOrWhiteSpace(principal))
            return "";

        // The prefix is matched ignoring case, so "MAILBOX:x" and "mailbox:x" both give "x"; text
        // without the prefix is returned unchanged, and blank input gives an empty string.
        return principal.StartsWith("mailbox:", StringComparison.OrdinalIgnoreCase)
            ? principal["mailbox:".Length..]
            : principal;
    }

    // ------------------------------------------------------------------
    // Admin membership: a plain table of admin emails.
    // ------------------------------------------------------------------

    /// <summary>True when the email is an admin.</summary>
    public static bool IsAdminEmail(ElvitiaDatabase db, string email)
    {
        if (string.IsNullOrWhiteSpace(email))
            return false;

        var qr = MailSql.Query(db,
            "SELECT email FROM mail_admins WHERE email = @e",
            MailSql.P(("@e", MailSql.Str(email.Trim().ToLowerInvariant()))));

        return qr.Rows.Count > 0;
    }

    public static void AddAdmin(ElvitiaDatabase db, string email, DateTimeOffset now)
    {
        // Normalizing before the existence check avoids a second row for an email that differs
        // only in case or padding; a null email throws on Trim.
        var e = email.Trim().ToLowerInvariant();

        if (IsAdminEmail(db, e))
            return;

        MailSql.Exec(db,
            "INSERT INTO mail_admins (email, created_utc) VALUES (@e, @u)",
            MailSql.P(
                ("@e", MailSql.Str(e)),
                ("@u", MailSql.Str(now.UtcDateTime.ToString("o")))));
    }

    public static IReadOnlyList<string> ListAdmins(ElvitiaDatabase db)
    {
        var qr = MailSql.Query(db, "SELECT email FROM mail_admins ORDER BY email");
        return qr.Rows.Select(r => r[0].AsString).ToList();
    }

    private static StoredMailToken Insert(
        ElvitiaDatabase db,
        string hash,
        string display,
        string principal,
        string? accountId,
        DateTimeOffset now)
    {
        // Format "n" gives 32 lowercase hex digits without dashes.
        var id = Guid.NewGuid().ToString("n");

        MailSql.Exec(db,
            "INSERT INTO mail_tokens\n" +
            "    (id, token_hash, display_prefix, principal, account_id, created_utc, revoked)\n" +
            "VALUES\n" +
            "    (@id, @h, @p, @pr, @a, @u, 0)",
            MailSql.P(
                ("@id", MailSql.Str(id)),
                ("@h", MailSql.Str(hash)),
                ("@p", MailSql.Str(display)),
                ("@pr", MailSql.Str(principal)),
                ("@a", MailSql.Str(accountId)),
                ("@u", MailSql.Str(now.UtcDateTime.ToString("o")))));

        // The result is built from the inputs rather than re-read, with the same "o" timestamp
        // text that was written to created_utc and with Revoked false.
        return new StoredMailToken(id, display, principal, accountId,
            now.UtcDateTime.ToString("o"), false);
    }

    private static string DisplayOf(string secret)
        => secret.Length > 12 ? secret[..12] : secret;

    /// <summary>
    /// Column positions follow the SELECT lists in FindByHash, List and Get; a null-like account_id
    /// becomes null, and any nonzero revoked value counts as revoked.
    /// </summary>
    private static StoredMailToken Read(Row row) => new(
        row[0].AsString,
        row[1].AsString,
        row[2].AsString,
        row[3].IsNullLike ? null : row[3].AsString,
        row[4].AsString,
        row[5].AsInt64 != 0);
}
