/*
 * Maps the admin console's HTTP endpoints onto a WebApplication. Sign-in takes two steps: an
 * emailed code, then a session cookie. The form posts create, edit, enable, disable and delete
 * mailboxes, approve or reject mailbox requests, register and remove domains, and mint or revoke
 * tokens. Before changing anything, each post checks the caller through a MailConsole method
 * (CanHost, CanManageMailbox, CanUseDomain or CanManageToken), and a refused caller gets a
 * redirect rather than an error status. Failures are reported either by re-rendering the sign-in
 * HTML or by an error query string on the redirect target. A newly minted token reaches the page
 * that shows it through PassMinted's cookie, which that page reads once with TakeMinted.
 */
using Elvitia.Mail.Store;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Elvitia.Mail.Host;

/// <summary>
/// The console's sign-in endpoints and its form posts.
/// </summary>
internal static class AdminPages
{
    /// <summary>
    /// The handlers close over the four objects passed here, so every request shares the same
    /// store, options, login client and TokenBook.
    /// </summary>
    public static void Map(
        WebApplication app,
        MailboxStore store,
        ServeOptions options,
        IOrcLogin orc,
        TokenBook tokens)
    {
        // A GET of the sign-in path only redirects to /admin; the POST below is the route that
        // does the work.
        app.MapGet("/admin/login", () => Results.Redirect("/admin"));

        // The second step of sign-in: enter the emailed code.
        app.MapGet("/admin/verify", (HttpContext context) =>
            Results.Content(
                string.IsNullOrWhiteSpace(context.Request.Query["email"].ToString())
                    ? AdminAuthHtml.Login(options)
                    : AdminAuthHtml.Code(options, context.Request.Query["email"].ToString()),
                "text/html; charset=utf-8"));

        // This is the first sign-in step. It asks the login client to email a code, and on success
        // renders the code form with the email already filled in.
        app.MapPost("/admin/login", async (HttpContext context) =>
        {
            var form = await context.Request.ReadFormAsync().ConfigureAwait(false);
            var email = form["email"].ToString();
            try
            {
                // Passing RequestAborted lets a client disconnect cancel the send.
                await orc.SendCodeAsync(email, context.RequestAborted).ConfigureAwait(false);
                return Results.Content(AdminAuthHtml.Code(options, email), "text/html; charset=utf-8");
            }
            catch (Exception ex)
            {
                // Any failure re-renders the login form with the typed email kept.
                // GetBaseException unwraps nested exceptions so that the innermost message is the
                // one shown.
                return Results.Content(
                    AdminAuthHtml.Login(options, email, ex.GetBaseException().Message), "text/html; charset=utf-8");
            }
        }).DisableAntiforgery();

        // Exchange the code for a session cookie, then land in the console.
        app.MapPost("/admin/verify", async (HttpContext context) =>
        {
            var form = await context.Request.ReadFormAsync().ConfigureAwait(false);
            var email = form["email"].ToString();
            var code = form["code"].ToString();
            try
            {
                // A wrong or expired code is expected to throw here, which lands in the catch
                // below and re-shows the code form with the message.
                var identity = await orc.VerifyCodeAsync(email, code, context.RequestAborted).ConfigureAwait(false);
                // Only a Elvitia account or a provider admin may use this console.
                if (!OrcLogin.IsConsoleRole(identity.Role))
                {
                    return Results.Content(
                        AdminAuthHtml.Code(options, email, "This console is for account owners and Fenvinor admins."),
                        "text/html; charset=utf-8");
                }

                // The admin flag is derived once from the role and baked into the issued value, so
                // later requests can tell admins apart without asking the login client again.
                var isAdmin = OrcLogin.IsAdminRole(identity.Role);
                // The issued string carries the principal, the account id and the admin flag, and
                // becomes the session cookie's value.
                var value = tokens.Issue(identity.Principal, identity.AccountId, isAdmin);
                // HttpOnly hides the cookie from page scripts. Secure is set only when this
                // request arrived over HTTPS. Lax still sends the cookie on top-level navigations,
                // so the redirect to /admin arrives signed in. Path "/" and seven days make it
                // cover every route for a week.
                context.Response.Cookies.Append(MailApplication.SessionCookieName, value, new CookieOptions
                {
                    HttpOnly = true,
                    Secure = context.Request.IsHttps,
                    SameSite = SameSiteMode.Lax,
                    Path = "/",
                    MaxAge = TimeSpan.FromDays(7),
                });
                return Results.Redirect("/admin");
            }
            catch (Exception ex)
            {
                return Results.Content(
                    AdminAuthHtml.Code(options, email, ex.GetBaseException().Message), "text/html; charset=utf-8");
            }
        }).DisableAntiforgery();

        // Logout only asks the browser to drop the session cookie and then returns to /admin.
        app.MapPost("/admin/logout", (HttpContext context) =>
        {
            context.Response.Cookies.Delete(MailApplication.SessionCookieName);
            return Results.Redirect("/admin");
        }).DisableAntiforgery();

        app.MapPost("/admin/mailboxes", async (HttpContext context) =>
        {
            // Creating a mailbox needs the host right; a refused caller is sent back to /admin
            // without an error message.
            if (!MailConsole.CanHost(context))
            {
                return Results.Redirect("/admin");
            }

            var form = await context.Request.ReadFormAsync().ConfigureAwait(false);
            try
            {
                // The form is parsed and validated inside CreateFromForm. Any exception it throws
                // becomes an error query on the new-mailbox page, and EscapeDataString keeps
                // characters such as spaces or & in the message from breaking the URL.
                AdminMailbox.CreateFromForm(store, context, options, form);
                return Results.Redirect("/admin");
            }
            catch (Exception ex)
            {
                return Results.Redirect("/admin/mailboxes/new?error=" + Uri.EscapeDataString(ex.GetBaseException().Message));
            }
        }).DisableAntiforgery();

        app.MapPost("/admin/mailboxes/{id}/save", async (HttpContext context, string id) =>
        {
            // Every per-mailbox post checks CanManageMailbox against the id in the route before
            // reading the form.
            if (!MailConsole.CanManageMailbox(store, context, id))
            {
                return Results.Redirect("/admin");
            }

            var form = await context.Request.ReadFormAsync().ConfigureAwait(false);
            var display = form["displayName"].ToString();
            // A blank display name leaves the stored one unchanged, whereas an empty alias list
            // clears the aliases.
            if (!string.IsNullOrWhiteSpace(display))
            {
                MailboxProvisioner.SetDisplayName(store.Database, id, display);
            }

            // The list arrives as a newline-separated textarea. Saving an empty one
            // clears the aliases rather than leaving the old set behind.
            var aliases = form["aliases"].ToString()
                .Split(['\r', '\n', ',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            try
            {
                // The display name is saved before this try block, so it stays changed even if the
                // alias or allowlist replace throws.
                MailboxAliases.Replace(store.Database, id, aliases);
                if (MailboxAllowlist.IsBotMailbox(store.Database, id))
                {
                    var allowlist = form["allowlist"].ToString()
                        .Split(['\r', '\n', ',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    MailboxAllowlist.Replace(store.Database, id, allowlist, DateTimeOffset.UtcNow);
                }
            }
            catch (InvalidOperationException ex)
            {
                // Only InvalidOperationException is caught, and its own Message is used. Any other
                // exception type leaves this handler uncaught.
                return Results.Redirect("/admin/mailboxes/" + Uri.EscapeDataString(id)
                    + "?error=" + Uri.EscapeDataString(ex.Message));
            }

            return Results.Redirect("/admin/mailboxes/" + Uri.EscapeDataString(id));
        }).DisableAntiforgery();

        app.MapPost("/admin/mailboxes/{id}/token",
            (HttpContext context, string id) =>
            {
                if (!MailConsole.CanManageMailbox(store, context, id))
                {
                    return Results.Redirect("/admin");
                }

                // The mailbox token is bound to the mailbox address and the caller's account, and
                // is never admin. Its value travels back in a cookie for the page to show once.
                var mailbox = AdminMailbox.Read(store, id);
                var minted = tokens.Issue(
                    "mailbox:" + mailbox.Address, MailConsole.AccountId(context), false);
                var page = "/admin/mailboxes/" + Uri.EscapeDataString(id);
                // The cookie is scoped to this mailbox's page path, and the redirect that follows
                // is what lets that page read it with TakeMinted.
                PassMinted(context, page, minted);
                return Results.Redirect(page);
            }).DisableAntiforgery();

        app.MapPost("/admin/mailboxes/{id}/disable", (HttpContext context, string id) =>
        {
            if (!MailConsole.CanManageMailbox(store, context, id))
            {
                return Results.Redirect("/admin");
            }

            // Disabling has no try block, unlike enabling below.
            MailboxProvisioner.SetDisabled(store.Database, id, disabled: true);
            return Results.Redirect("/admin/mailboxes/" + Uri.EscapeDataString(id));
        }).DisableAntiforgery();

        app.MapPost("/admin/mailboxes/{id}/enable", (HttpContext context, string id) =>
        {
            if (!MailConsole.CanManageMailbox(store, context, id))
            {
                return Results.Redirect("/admin");
            }

            try
            {
                // Re-enabling can throw InvalidOperationException when a cap has been reached. The
                // catch turns that into an error query on the mailbox page.
                MailboxProvisioner.SetDisabled(store.Database, id, disabled: false);
                return Results.Redirect("/admin/mailboxes/" + Uri.EscapeDataString(id));
            }
            catch (InvalidOperationException ex)
            {
                // The cap was reached while this mailbox was disabled.
                return Results.Redirect("/admin/mailboxes/" + Uri.EscapeDataString(id)
                    + "?error=" + Uri.EscapeDataString(ex.GetBaseException().Message));
            }
        }).DisableAntiforgery();

        app.MapPost("/admin/mailboxes/{id}/delete", (HttpContext context, string id) =>
        {
            if (!MailConsole.CanManageMailbox(store, context, id))
            {
                return Results.Redirect("/admin");
            }

            // Delete is given the blob directory as well as the database. Afterwards the handler
            // returns to the list rather than to the mailbox page.
            MailboxProvisioner.Delete(store.Database, id, store.BlobsDirectory);
            return Results.Redirect("/admin");
        }).DisableAntiforgery();

        app.MapPost("/admin/requests/{id}/approve", (HttpContext context, string id) =>
        {
            if (!MailConsole.CanHost(context))
            {
                return Results.Redirect("/admin");
            }

            // A host may approve requests only for the domains it hosts — never
            // another account's — so check the request's requested domain first.
            var req = MailboxRequests.Get(store.Database, id);
            // A missing request, or one whose domain the caller may not use, is dropped silently.
            // A request with no domain is judged against the host's default mail domain.
            if (req is null ||
                !MailConsole.CanUseDomain(store, context, req.Domain ?? options.MailDomain))
            {
                return Results.Redirect("/admin/requests");
            }

            // Approval is stamped with the current UTC time.
            MailboxRequests.Approve(store.Database, id, options.MailDomain, DateTimeOffset.UtcNow);
            return Results.Redirect("/admin");
        }).DisableAntiforgery();

        app.MapPost("/admin/requests/{id}/reject", (HttpContext context, string id) =>
        {
            if (!MailConsole.CanHost(context))
            {
                return Results.Redirect("/admin");
            }

            var req = MailboxRequests.Get(store.Database, id);
            // Unknown or foreign requests are ignored, and the redirect is the same either way, so
            // the caller sees no difference.
            if (req is not null &&
                MailConsole.CanUseDomain(store, context, req.Domain ?? options.MailDomain))
            {
                MailboxRequests.Reject(store.Database, id, DateTimeOffset.UtcNow);
            }
            return Results.Redirect("/admin/requests");
        }).DisableAntiforgery();

        // A domain is hosted by the account that registers it.
        app.MapPost("/admin/domains/add", async (HttpContext context) =>
        {
            if (!MailConsole.CanHost(context))
            {
                return Results.Redirect("/admin");
            }

            var form = await context.Request.ReadFormAsync().ConfigureAwait(false);
            // The account id comes from the session, and it becomes the owner recorded for the
            // domain.
            var accountId = MailConsole.AccountId(context);
            if (string.IsNullOrWhiteSpace(accountId))
            {
                return Results.Redirect("/admin/domains?error=" + Uri.EscapeDataString(
                    "Your sign-in did not include an account. Sign in again."));
            }

            // A domain another account already registered stays with that account; only its owner
            // or an admin may claim it again.
            var domain = form["domain"].ToString();
            // An unregistered domain passes this check. A registered one passes only if
            // CanUseDomain allows the caller.
            if (MailDomains.Get(store.Database, domain) is not null && !MailConsole.CanUseDomain(store, context, domain))
            {
                return Results.Redirect("/admin/domains?error=" + Uri.EscapeDataString(
                    "This domain belongs to another account."));
            }

            // Upsert receives the caller's account id as owner whether the domain is new or
            // already registered.
            MailDomains.Upsert(store.Database, domain, accountId, DateTimeOffset.UtcNow);
            return Results.Redirect("/admin/domains");
        }).DisableAntiforgery();

        app.MapPost("/admin/domains/remove", async (HttpContext context) =>
        {
            if (!MailConsole.CanHost(context))
            {
                return Results.Redirect("/admin");
            }

            var form = await context.Request.ReadFormAsync().ConfigureAwait(false);
            var domain = form["domain"].ToString();

            // A host may remove only its own domains; admins may remove any.
            if (!MailConsole.CanUseDomain(store, context, domain))
            {
                // A refused removal redirects back to the list without an error.
                return Results.Redirect("/admin/domains");
            }

            MailDomains.Delete(store.Database, domain);
            return Results.Redirect("/admin/domains");
        }).DisableAntiforgery();

        app.MapPost("/admin/tokens/mint", (HttpContext context) =>
        {
            if (!MailConsole.CanHost(context))
            {
                return Results.Redirect("/admin");
            }

            // The API token is built from the caller's session by MintApiToken and handed to the
            // tokens page through the short-lived cookie.
            var minted = AdminMailbox.MintApiToken(tokens, context);
            PassMinted(context, "/admin/tokens", minted);
            return Results.Redirect("/admin/tokens");
        }).DisableAntiforgery();

        app.MapPost("/admin/tokens/{id}/delete", (HttpContext context, string id) =>
        {
            if (!MailConsole.CanHost(context))
            {
                return Results.Redirect("/admin");
            }

            // A host may revoke only tokens it minted; an admin may revoke any.
            var stored = MailTokens.Get(store.Database, id);
            // An unknown id or a token the caller may not manage deletes nothing, and the redirect
            // is the same in every case.
            if (stored is not null && MailConsole.CanManageToken(store, context, stored))
            {
                // Revocation goes through the TokenBook, while the ownership check above reads the
                // stored row through MailTokens.
                tokens.Delete(id);
            }
            return Results.Redirect("/admin/tokens");
        }).DisableAntiforgery();
    }

    /// <summary>
    /// PassMinted and TakeMinted share this cookie name, so a token set by one is found by the
    /// other.
    /// </summary>
    private const string MintedCookieName = "lanlavia_minted";

    /// <summary>
    /// Hands a freshly minted token to the page that shows it in a short-lived cookie scoped to
    /// that page, so the secret stays out of the URL, the history and the logs.
    /// </summary>
    private static void PassMinted(HttpContext context, string page, string minted) =>
        context.Response.Cookies.Append(MintedCookieName, minted, new CookieOptions
        {
            HttpOnly = true,
            Secure = context.Request.IsHttps,
            SameSite = SameSiteMode.Lax,
            Path = page,
            MaxAge = TimeSpan.FromMinutes(1),
        });

    /// <summary>
    /// The token <see cref="PassMinted"/> handed to this page, or null. The cookie is dropped as it
    /// is read, so a reload does not show the token again.
    /// </summary>
    internal static string? TakeMinted(HttpContext context, string page)
    {
        // The browser sends this cookie only to requests whose path falls under the page path it
        // was set with.
        var minted = context.Request.Cookies[MintedCookieName];
        if (minted is not null)
        {
            // The delete must use the same Path that PassMinted set. A cookie with a different
            // path is a separate cookie, and the token would stay visible on reload.
            context.Response.Cookies.Delete(MintedCookieName, new CookieOptions { Path = page });
        }
        return minted;
    }
}
