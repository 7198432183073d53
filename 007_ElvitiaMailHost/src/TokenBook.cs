using Elvitia.Mail.Store;

namespace Elvitia.Mail.Host;

/// <summary>
/// The bearer tokens the host accepts: those stored in the mailbox store (minted by the API or the
/// console) plus the ones enrolled from the <c>--tokens</c> file at start.
/// </summary>
/// <remarks>
/// Tokens file: one token a line, <c>&lt;secret&gt; &lt;principal&gt; [admin|owner] [account]</c>;
/// blank lines and lines starting with '#' are skipped. Role <c>admin</c> makes the principal an
/// admin; <c>account</c> scopes the token to that account id.
/// </remarks>
public sealed class TokenBook
{
    private readonly MailboxStore _store;

    private TokenBook(MailboxStore store) => _store = store;

    public static TokenBook Open(MailboxStore store, string? tokensPath)
    {
        ArgumentNullException.ThrowIfNull(store);
        var book = new TokenBook(store);
        if (string.IsNullOrWhiteSpace(tokensPath))
            return book;

        foreach (var raw in File.ReadAllLines(tokensPath))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#'))
                continue;
            var parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
                throw new FormatException($"{tokensPath}: '<secret> <principal> [role] [account]' expected.");
            var admin = parts.Length > 2 && parts[2].Equals("admin", StringComparison.OrdinalIgnoreCase);
            var account = parts.Length > 3 ? parts[3] : null;
            MailTokens.ImportSecret(store.Database, parts[0], parts[1], account, DateTimeOffset.UtcNow, admin);
        }
        return book;
    }

    /// <summary>The stored token a presented credential names, or null when unknown or revoked.</summary>
    public StoredMailToken? Match(string credential)
    {
        var found = MailTokens.FindByPresented(_store.Database, credential);
        if (found is null || found.Revoked)
            return null;
        return found with { Admin = MailTokens.IsAdminEmail(_store.Database, found.Principal) };
    }

    /// <summary>Mints a token; the secret is returned once and only its hash is kept.</summary>
    public string Issue(string principal, string? accountId, bool isAdmin) =>
        MailTokens.Issue(_store.Database, principal, accountId, DateTimeOffset.UtcNow, isAdmin).Value;

    public void Delete(string id) => MailTokens.Delete(_store.Database, id);
}
