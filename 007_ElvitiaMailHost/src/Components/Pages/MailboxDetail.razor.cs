/*
 * Renders the admin page for a single mailbox, chosen by the route Id. OnInitialized checks access
 * with MailConsole.CanManageMailbox and redirects to /admin when it is denied. Otherwise it loads
 * the profile, takes any one-time minted token stored for this page's path, and turns the
 * allowlist and aliases into newline-separated text. BuildRenderTree builds the markup by hand: a
 * title, then either "Not found." or an AdminLayout that wraps plain HTML forms. Each form posts
 * to a sub-path of the mailbox URL: save, token, enable or disable, and delete. No Blazor event
 * handlers are attached, so every change leaves the page as a form post.
 */
using System;
using Elvitia.Mail.Host.Components.Layout;
using Elvitia.Mail.Store;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;

namespace Elvitia.Mail.Host.Components.Pages;

[Route("/admin/mailboxes/{Id}")]
public class MailboxDetail : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private ServeOptions Options { get; set; } = null!;
    [Inject] private MailboxStore Store { get; set; } = null!;
    [Inject] private IHttpContextAccessor Http { get; set; } = null!;

    /// <summary>
    /// Comes from the {Id} route segment and is used raw for store lookups. It is URL-escaped
    /// wherever it becomes part of a path.
    /// </summary>
    [Parameter] public string Id { get; set; } = "";
    /// <summary>
    /// Read from the query string and shown as an error paragraph only when it is not blank.
    /// </summary>
    [SupplyParameterFromQuery] public string? Error { get; set; }

    /// <summary>
    /// Null when no HTTP request is in flight. OnInitialized passes it unchecked to
    /// CanManageMailbox and dereferences it only after that check has passed.
    /// </summary>
    private HttpContext? Ctx => Http.HttpContext;
    /// <summary>
    /// Stays null after a denied access check or when AdminMailbox.Read returns null. In both cases
    /// BuildRenderTree renders only the title and "Not found.".
    /// </summary>
    private MailboxProfile? Profile { get; set; }
    /// <summary>
    /// Newline-joined allowlist entries used as the allowlist textarea's initial text. An empty
    /// list gives an empty string.
    /// </summary>
    private string Allow { get; set; } = "";
    private string AliasText { get; set; } = "";
    private string? Minted { get; set; }
    /// <summary>
    /// The allowlist field appears only when a profile is loaded and IsBot accepts its Kind and
    /// Principal.
    /// </summary>
    private bool ShowAllowlist =>
        Profile is not null && MailboxAllowlist.IsBot(Profile.Kind, Profile.Principal);
    /// <summary>
    /// Minted is the token the mint post handed over and is displayed as given. When it is blank,
    /// the layout receives null and shows no message.
    /// </summary>
    private string Flash => string.IsNullOrWhiteSpace(Minted) ? null! : $"New PAT (shown once): {Minted}";

    protected override void OnInitialized()
    {
        // Returning here skips every load, so the render that follows still sees a null Profile.
        if (!MailConsole.CanManageMailbox(Store, Ctx, Id))
        { Nav.NavigateTo("/admin"); return; }
        Profile = AdminMailbox.Read(Store, Id);
        // The key is built with the same escaping as baseAction in BuildRenderTree, so it matches
        // the page's own path. For example, Id "a b" gives "/admin/mailboxes/a%20b".
        Minted = AdminPages.TakeMinted(Ctx!, "/admin/mailboxes/" + Uri.EscapeDataString(Id));
        // Joining with '\n' puts one entry on each textarea line, which matches the "one address
        // per line" label.
        Allow = string.Join('\n', MailboxAllowlist.List(Store.Database, Id));
        AliasText = string.Join('\n', MailboxAliases.List(Store.Database, Id));
    }

    /// <summary>
    /// Each builder call carries a fixed literal sequence number, and Blazor's diffing depends on
    /// those numbers. Keep them unique and unchanged when moving or adding calls.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, Profile?.Address ?? "Mailbox");
            title.AddMarkupContent(3, " — ");
            title.AddContent(4, Options.EffectiveHostname);
        }));
        builder.CloseComponent();

        if (Profile is null)
        {
            builder.AddMarkupContent(5, "<p>Not found.</p>");
            return;
        }

        builder.OpenComponent<AdminLayout>(6);
        builder.AddComponentParameter(7, "Flash", Flash);
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(body =>
        {
            // This fragment is attached only after the null check above, so Profile is set
            // whenever it runs.
            var profile = Profile!;
            // All five forms post to paths under this base, so the escaped Id is computed once.
            var baseAction = "/admin/mailboxes/" + Uri.EscapeDataString(Id);

            body.OpenElement(9, "h1");
            body.AddContent(10, profile.Address);
            body.CloseElement();
            body.AddMarkupContent(11, "\n        ");
            body.OpenElement(12, "p");
            body.AddAttribute(13, "class", "srv-sub");
            body.AddContent(14, profile.Kind);
            body.AddMarkupContent(15, " · owner ");
            body.AddContent(16, profile.Principal);
            body.AddMarkupContent(17, " · address ");
            body.AddContent(18, profile.Address);
            // An enabled mailbox adds an empty string, leaving the subtitle without the disabled
            // marker.
            body.AddContent(19, profile.Disabled ? " · disabled" : "");
            body.CloseElement();

            if (!string.IsNullOrWhiteSpace(Error))
            {
                body.OpenElement(20, "p");
                body.AddAttribute(21, "class", "err");
                body.AddContent(22, Error);
                body.CloseElement();
            }

            body.OpenElement(23, "form");
            body.AddAttribute(24, "method", "post");
            body.AddAttribute(25, "action", baseAction + "/save");
            body.OpenElement(26, "div");
            body.AddAttribute(27, "class", "srv-field");
            body.AddMarkupContent(28, "<label for=\"displayName\">Display name</label>\n                ");
            body.OpenElement(29, "input");
            body.AddAttribute(30, "id", "displayName");
            body.AddAttribute(31, "name", "displayName");
            body.AddAttribute(32, "value", profile.DisplayName);
            body.CloseElement();
            body.CloseElement();
            body.AddMarkupContent(33, "\n            ");
            body.OpenElement(34, "div");
            body.AddAttribute(35, "class", "srv-field");
            body.AddMarkupContent(36, "<label for=\"aliases\">Aliases (one address per line)</label>\n                ");
            body.OpenElement(37, "textarea");
            body.AddAttribute(38, "id", "aliases");
            body.AddAttribute(39, "name", "aliases");
            body.AddAttribute(40, "rows", "4");
            body.AddContent(41, AliasText);
            body.CloseElement();
            body.AddMarkupContent(42, "\n                ");
            body.AddMarkupContent(43, "<p class=\"srv-hint\">Extra recipient addresses that deliver into this mailbox.</p>");
            body.CloseElement();

            // For non-bot mailboxes the save form has no allowlist field, so its post carries
            // none.
            if (ShowAllowlist)
            {
                body.OpenElement(44, "div");
                body.AddAttribute(45, "class", "srv-field");
                body.AddMarkupContent(46, "<label for=\"allowlist\">Allowlist (one address per line)</label>\n                    ");
                body.OpenElement(47, "textarea");
                body.AddAttribute(48, "id", "allowlist");
                body.AddAttribute(49, "name", "allowlist");
                body.AddAttribute(50, "rows", "6");
                body.AddContent(51, Allow);
                body.CloseElement();
                body.AddMarkupContent(52, "\n                    ");
                body.AddMarkupContent(53, "<p class=\"srv-hint\">Bot mailboxes can send only to these addresses.</p>");
                body.CloseElement();
            }

            body.AddMarkupContent(54, "<div class=\"srv-actions\"><button class=\"srv-btn primary\" type=\"submit\">Save</button></div>");
            body.CloseElement();
            body.AddMarkupContent(55, "\n        ");

            body.OpenElement(56, "form");
            body.AddAttribute(57, "method", "post");
            body.AddAttribute(58, "action", baseAction + "/token");
            body.AddAttribute(59, "class", "srv-actions");
            body.AddMarkupContent(60, "<button class=\"srv-btn\" type=\"submit\">Mint mailbox PAT</button>");
            body.CloseElement();

            // Only one of the enable and disable forms is rendered, depending on the current
            // Disabled flag. The two branches use separate sequence numbers.
            if (profile.Disabled)
            {
                body.OpenElement(61, "form");
                body.AddAttribute(62, "method", "post");
                body.AddAttribute(63, "action", baseAction + "/enable");
                body.AddAttribute(64, "class", "srv-actions");
                body.AddMarkupContent(65, "<button class=\"srv-btn primary\" type=\"submit\">Enable mailbox</button>");
                body.CloseElement();
            }
            else
            {
                body.OpenElement(66, "form");
                body.AddAttribute(67, "method", "post");
                body.AddAttribute(68, "action", baseAction + "/disable");
                body.AddAttribute(69, "class", "srv-actions");
                body.AddMarkupContent(70, "<button class=\"srv-btn danger\" type=\"submit\">Disable mailbox</button>");
                body.CloseElement();
            }

            body.OpenElement(71, "form");
            body.AddAttribute(72, "method", "post");
            body.AddAttribute(73, "action", baseAction + "/delete");
            body.AddAttribute(74, "class", "srv-actions");
            // The browser's confirm dialog runs before the post. Cancelling it returns false and
            // stops the submission.
            body.AddAttribute(75, "onsubmit", "return confirm('Delete this mailbox and all stored mail?');");
            body.AddMarkupContent(76, "<button class=\"srv-btn danger\" type=\"submit\">Delete mailbox</button>");
            body.CloseElement();
        }));
        builder.CloseComponent();
    }
}
