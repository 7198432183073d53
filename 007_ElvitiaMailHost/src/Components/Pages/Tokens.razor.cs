/*
 * Lists API tokens and offers forms to mint new ones and delete live ones. OnInitialized first
 * checks that the caller can use the console and sends them to /admin if not. It then picks up any
 * just-minted token for the flash message and builds Rows from the token store. Admins see every
 * token, while other callers see only tokens tied to their principal or account. BuildRenderTree
 * repeats the access check, then renders the table inside AdminLayout; each button posts to a
 * separate endpoint rather than to this component.
 */
using Elvitia.Mail.Host.Components.Layout;
using Elvitia.Mail.Store;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;

namespace Elvitia.Mail.Host.Components.Pages;

/// <summary>List or mint API tokens — admin inventory, or your own mailboxes only.</summary>
[Microsoft.AspNetCore.Components.Route("/admin/tokens")]
public class Tokens : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ServeOptions Options { get; set; } = default!;
    [Inject] private MailboxStore Store { get; set; } = default!;
    [Inject] private IHttpContextAccessor Http { get; set; } = default!;

    private HttpContext Ctx => Http.HttpContext!;
    private bool Admin => MailConsole.IsAdmin(Ctx);
    /// <summary>
    /// This label appears in the description and on the mint button, so the button reads "Mint
    /// Admin token" or "Mint Owner token".
    /// </summary>
    private string Role => Admin ? "Admin" : "Owner";
    private List<(string Id, string Prefix, string Kind, string Who, bool Revoked)> Rows { get; set; } = [];
    private string? Minted { get; set; }
    /// <summary>
    /// A blank or whitespace Minted gives no flash. The token text is shown only on the first load
    /// after the mint post.
    /// </summary>
    private string? Flash => string.IsNullOrWhiteSpace(Minted) ? null : $"New API token (shown once): {Minted}";

    protected override void OnInitialized()
    {
        // On a failed check, Rows stays empty and BuildRenderTree's own check renders only the
        // sign-in notice.
        if (!MailConsole.CanHost(Ctx))
        {
            Nav.NavigateTo("/admin");
            return;
        }

        // Flash shows only when this returns a non-blank value for this path.
        Minted = AdminPages.TakeMinted(Ctx, "/admin/tokens");
        var principal = Ctx.Items["mail.principal"] as string;
        var accountId = MailConsole.AccountId(Ctx);
        foreach (var t in MailTokens.List(Store.Database))
        {
            // A non-admin keeps a token if its principal matches theirs, ignoring case, or if its
            // account id matches exactly. Either match is enough.
            if (!Admin
                && !string.Equals(t.Principal, principal, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(t.AccountId, accountId, StringComparison.Ordinal))
            {
                continue;
            }

            // "role:admin" or an address the store marks as admin gives Admin. A principal
            // starting "mailbox:" that is not an admin address gives Mailbox. Anything else gives
            // Owner.
            var kind = string.Equals(t.Principal, "role:admin", StringComparison.OrdinalIgnoreCase)
                || MailTokens.IsAdminEmail(Store.Database, t.Principal)
                ? "Admin"
                : t.Principal.StartsWith("mailbox:", StringComparison.OrdinalIgnoreCase) ? "Mailbox" : "Owner";
            Rows.Add((t.Id, t.DisplayPrefix, kind, MailTokens.AddressOf(t.Principal), t.Revoked));
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddMarkupContent(2, "API tokens — ");
            title.AddContent(3, Options.EffectiveHostname);
        }));
        builder.CloseComponent();

        // Repeated here because rendering still happens for a caller sent away from OnInitialized.
        if (!MailConsole.CanHost(Ctx))
        {
            builder.AddMarkupContent(4, "<p>Sign in required.</p>");
            return;
        }

        builder.OpenComponent<AdminLayout>(5);
        builder.AddComponentParameter(6, "Flash", Flash);
        builder.AddAttribute(7, "ChildContent", (RenderFragment)RenderBody);
        builder.CloseComponent();
    }

    private void RenderBody(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(8, "<h1>API tokens</h1>\n        ");

        builder.OpenElement(9, "p");
        builder.AddAttribute(10, "class", "srv-sub");
        builder.AddContent(11, "Mint a token for the Mail SDK. This one is ");
        builder.AddContent(12, Role);
        builder.AddMarkupContent(13, " — create mailboxes and bot addresses. A mailbox token only reads and sends as that mailbox.");
        builder.CloseElement();

        // A plain HTML post, so minting is handled by the endpoint and the result arrives on the
        // next load of this page.
        builder.OpenElement(15, "form");
        builder.AddAttribute(16, "method", "post");
        builder.AddAttribute(17, "action", "/admin/tokens/mint");
        builder.OpenElement(18, "button");
        builder.AddAttribute(19, "class", "srv-btn primary");
        builder.AddAttribute(20, "type", "submit");
        builder.AddContent(21, "Mint ");
        builder.AddContent(22, Role);
        builder.AddContent(23, " token");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(25, "<p class=\"srv-sub\">Secrets are hashed. Email addresses are listed in full. Only the token prefix stays after you leave.</p>\n        ");

        builder.OpenElement(26, "table");
        builder.AddMarkupContent(27, "<thead><tr><th>Prefix</th><th>Kind</th><th>Email</th><th></th></tr></thead>");
        builder.OpenElement(28, "tbody");
        // A single placeholder row spans all four columns when no token passed the filter.
        if (Rows.Count == 0)
        {
            builder.AddMarkupContent(29, "<tr><td colspan=\"4\">None yet</td></tr>");
        }
        else
        {
            foreach (var row in Rows)
            {
                builder.OpenElement(30, "tr");

                builder.OpenElement(31, "td");
                builder.AddAttribute(32, "class", "mono");
                builder.AddContent(33, row.Prefix);
                // Only the stored prefix is shown; the ellipsis marks it as a shortened value.
                builder.AddMarkupContent(34, "…");
                builder.CloseElement();

                builder.OpenElement(36, "td");
                builder.AddContent(37, row.Kind);
                builder.CloseElement();

                builder.OpenElement(39, "td");
                builder.AddAttribute(40, "class", "mono");
                builder.AddContent(41, row.Who);
                builder.CloseElement();

                builder.OpenElement(43, "td");
                // Revoked tokens show a label instead of a delete form.
                if (row.Revoked)
                {
                    builder.AddMarkupContent(44, "<span>revoked</span>");
                }
                else
                {
                    builder.OpenElement(45, "form");
                    builder.AddAttribute(46, "method", "post");
                    // The id is URL-escaped so any character in it stays inside its single path
                    // segment.
                    builder.AddAttribute(47, "action", $"/admin/tokens/{Uri.EscapeDataString(row.Id)}/delete");
                    builder.AddAttribute(48, "onsubmit", "return confirm('Delete this API token?');");
                    builder.AddMarkupContent(49, "<button class=\"srv-btn danger\" type=\"submit\">Delete token</button>");
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();
            }
        }

        builder.CloseElement();
        builder.CloseElement();
    }
}
