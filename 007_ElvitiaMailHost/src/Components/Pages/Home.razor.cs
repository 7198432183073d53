using Elvitia.Mail.Host.Components.Layout;
using Elvitia.Mail.Store;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;

namespace Elvitia.Mail.Host.Components.Pages;

/// <summary>
/// The console root: the sign-in card for anyone who is not signed in as an owner or admin, else
/// the mailboxes the caller may manage.
/// </summary>
[Route("/admin")]
public class Home : ComponentBase
{
    [Inject] private ServeOptions Options { get; set; } = null!;
    [Inject] private MailboxStore Store { get; set; } = null!;
    [Inject] private IHttpContextAccessor Http { get; set; } = null!;

    private bool _canHost;
    private List<MailboxProfile> Mailboxes { get; set; } = new();

    protected override void OnInitialized()
    {
        var ctx = Http.HttpContext;
        if (ctx is null || !MailConsole.CanHost(ctx)) return;
        _canHost = true;
        Mailboxes = MailConsole.ListMailboxIds(Store, ctx).Select(id => AdminMailbox.Read(Store, id)).ToList();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddMarkupContent(2, "Mailboxes — ");
            title.AddContent(3, Options.EffectiveHostname);
        }));
        builder.CloseComponent();

        if (!_canHost)
        {
            builder.OpenComponent<AuthCard>(4);
            builder.AddComponentParameter(5, "Title", "Sign in");
            builder.AddComponentParameter(6, "Lead", "Account owners and Fenvinor admins sign in with a one-time code.");
            builder.AddAttribute(7, "ChildContent", (RenderFragment)(card =>
            {
                card.AddMarkupContent(8, "<form method=\"post\" action=\"/admin/login\"><label for=\"email\">E-mail</label>\n                <input id=\"email\" name=\"email\" type=\"email\" required autofocus>\n                <button class=\"srv-btn primary\" type=\"submit\">Send code</button></form>");
            }));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<AdminLayout>(9);
        builder.AddAttribute(10, "ChildContent", (RenderFragment)(body =>
        {
            body.AddMarkupContent(11, "<h1>Mailboxes</h1>");
            if (Mailboxes.Count == 0)
            {
                body.AddMarkupContent(12, "<p class=\"srv-sub\">No mailboxes yet. <a href=\"/admin/mailboxes/new\">Create one</a>.</p>");
                return;
            }
            body.OpenElement(13, "table");
            body.AddAttribute(14, "class", "srv-table");
            body.AddMarkupContent(15, "<thead><tr><th>Address</th><th>Name</th><th>Kind</th><th>State</th></tr></thead>");
            body.OpenElement(16, "tbody");
            foreach (var mailbox in Mailboxes)
            {
                body.OpenElement(17, "tr");
                body.OpenElement(18, "td");
                body.OpenElement(19, "a");
                body.AddAttribute(20, "class", "mono");
                body.AddAttribute(21, "href", "/admin/mailboxes/" + Uri.EscapeDataString(mailbox.Id));
                body.AddContent(22, mailbox.Address);
                body.CloseElement();
                body.CloseElement();
                body.OpenElement(23, "td");
                body.AddContent(24, mailbox.DisplayName);
                body.CloseElement();
                body.OpenElement(25, "td");
                body.AddContent(26, mailbox.Kind);
                body.CloseElement();
                body.OpenElement(27, "td");
                body.AddContent(28, mailbox.Disabled ? "disabled" : "active");
                body.CloseElement();
                body.CloseElement();
            }
            body.CloseElement();
            body.CloseElement();
        }));
        builder.CloseComponent();
    }
}
