using Elvitia.Mail.Store;
using Microsoft.AspNetCore.Http;

namespace Elvitia.Mail.Host;

/// <summary>Mailbox work behind the console's forms and pages.</summary>
internal static class AdminMailbox
{
    /// <summary>
    /// Creates the mailbox the new-mailbox form describes. A personal or bot mailbox is owned by its
    /// own address; a shared one by the signed-in user, with the chosen people as members.
    /// </summary>
    public static string CreateFromForm(MailboxStore store, HttpContext context, ServeOptions options, IFormCollection form)
    {
        var kind = string.IsNullOrWhiteSpace(form["kind"]) ? "personal" : form["kind"].ToString().Trim().ToLowerInvariant();
        var localPart = form["localPart"].ToString().Trim();
        var domain = options.ResolveDomain(form["domain"].ToString());
        var displayName = string.IsNullOrWhiteSpace(form["displayName"]) ? localPart : form["displayName"].ToString().Trim();

        var conflict = MailDomains.RefuseUse(store.Database, domain, MailConsole.AccountId(context), MailConsole.IsAdmin(context));
        if (conflict is not null)
            throw new InvalidOperationException(conflict);

        var now = DateTimeOffset.UtcNow;
        if (kind == "shared")
        {
            var members = new List<(string Principal, MailboxAccess Access)>();
            var me = context.Items["mail.principal"] as string;
            if (!string.IsNullOrWhiteSpace(me) && !string.Equals(me, "role:admin", StringComparison.OrdinalIgnoreCase))
                members.Add((MailTokens.AddressOf(me), MailboxAccess.Owner));
            foreach (var member in form["members"])
            {
                if (!string.IsNullOrWhiteSpace(member) && !members.Any(m => string.Equals(m.Principal, member.Trim(), StringComparison.OrdinalIgnoreCase)))
                    members.Add((member.Trim(), MailboxAccess.Member));
            }
            return MailboxProvisioner.CreateShared(store.Database, localPart, domain, displayName, members, now);
        }
        if (kind is not ("personal" or "bot"))
            throw new InvalidOperationException("kind must be personal, bot, or shared.");

        var address = CentralMailSql.CanonicalAddress(localPart, domain);
        return MailboxProvisioner.CreatePersonal(store.Database, localPart, domain, displayName, address, now, kind);
    }

    public static MailboxProfile Read(MailboxStore store, string id) => MailApi.ReadMailbox(store, id);

    /// <summary>People the console can suggest as members: the owners of the personal mailboxes the caller sees.</summary>
    public static IReadOnlyList<(string Email, string Label)> ListPeople(MailboxStore store, HttpContext context)
    {
        var people = new List<(string Email, string Label)>();
        foreach (var id in MailConsole.ListMailboxIds(store, context))
        {
            var profile = Read(store, id);
            if (string.Equals(profile.Kind, "shared", StringComparison.OrdinalIgnoreCase))
                continue;
            var label = string.IsNullOrWhiteSpace(profile.DisplayName) ? profile.Address : $"{profile.DisplayName} <{profile.Address}>";
            people.Add((profile.Address, label));
        }
        return people;
    }

    /// <summary>Mints an API token for the signed-in user, as <c>POST /v1/tokens</c> does.</summary>
    public static string MintApiToken(TokenBook tokens, HttpContext context)
    {
        var isAdmin = MailConsole.IsAdmin(context);
        var principal = MailApi.TokenPrincipal(context) ?? (isAdmin ? "role:admin" : throw new InvalidOperationException("Sign in first."));
        return tokens.Issue(principal, MailConsole.AccountId(context), isAdmin);
    }
}
