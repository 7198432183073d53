using Elvitia.Mail.Host.Components.Layout;
using Elvitia.Mail.Store;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;

namespace Elvitia.Mail.Host.Components.Pages;

/// <summary>
/// The mail domains the caller hosts (all of them for an admin), with the add and remove forms that
/// post to AdminPages.
/// </summary>
[Route("/admin/domains")]
public class Domains : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private ServeOptions Options { get; set; } = null!;
    [Inject] private MailboxStore Store { get; set; } = null!;
    [Inject] private IHttpContextAccessor Http { get; set; } = null!;

    [SupplyParameterFromQuery(Name = "error")] public string? Error { get; set; }

    private HttpContext Ctx => Http.HttpContext!;
    private List<MailDomainRow> Rows { get; set; } = new();

    protected override void OnInitialized()
    {
        // Callers who cannot host are sent back to the console root.
        if (!MailConsole.CanHost(Ctx)) { Nav.NavigateTo("/admin"); return; }
        // A null account filter lists every domain, so only admins see all of them.
        Rows = MailDomains.List(Store.Database, MailConsole.IsAdmin(Ctx) ? null : MailConsole.AccountId(Ctx)).ToList();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddMarkupContent(2, "Domains — ");
            title.AddContent(3, Options.EffectiveHostname);
        }));
        builder.CloseComponent();
        // NavigateTo does not stop rendering, so the body is withheld here as well.
        if (!MailConsole.CanHost(Ctx)) return;

        builder.OpenComponent<AdminLayout>(4);
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(body =>
        {
            body.AddMarkupContent(6, "<h1>Domains</h1>");
            // The error comes from the query string. AddContent renders it as encoded text, never
            // as markup.
            if (!string.IsNullOrWhiteSpace(Error))
            {
                body.OpenElement(7, "p");
                body.AddAttribute(8, "class", "err");
                body.AddContent(9, Error);
                body.CloseElement();
            }
            body.OpenElement(10, "table");
            body.AddAttribute(11, "class", "srv-table");
            body.AddMarkupContent(12, "<thead><tr><th>Domain</th><th>Account</th><th>Since</th><th></th></tr></thead>");
            body.OpenElement(13, "tbody");
            // Sequence numbers inside the loop repeat on every row by design. They mark source
            // positions and must not be computed per row.
            foreach (var row in Rows)
            {
                body.OpenElement(14, "tr");
                body.OpenElement(15, "td");
                body.AddAttribute(16, "class", "mono");
                body.AddContent(17, row.Domain);
                body.CloseElement();
                body.OpenElement(18, "td");
                body.AddAttribute(19, "class", "mono");
                body.AddContent(20, row.AccountId);
                body.CloseElement();
                body.OpenElement(21, "td");
                body.AddContent(22, row.CreatedUtc);
                body.CloseElement();
                body.OpenElement(23, "td");
                body.OpenElement(24, "form");
                body.AddAttribute(25, "method", "post");
                body.AddAttribute(26, "action", "/admin/domains/remove");
                // The browser asks for confirmation before the post, because releasing a domain
                // disables its mailboxes.
                body.AddAttribute(27, "onsubmit", "return confirm('Release this domain? Its mailboxes are disabled.');");
                body.OpenElement(28, "input");
                body.AddAttribute(29, "type", "hidden");
                body.AddAttribute(30, "name", "domain");
                // Each row's form posts its own domain as the value to release.
                body.AddAttribute(31, "value", row.Domain);
                body.CloseElement();
                body.AddMarkupContent(32, "<button class=\"srv-btn\" type=\"submit\">Remove</button>");
                body.CloseElement();
                body.CloseElement();
                body.CloseElement();
            }
            body.CloseElement();
            body.CloseElement();
            body.AddMarkupContent(33, "<form method=\"post\" action=\"/admin/domains/add\" class=\"srv-actions\"><div class=\"srv-field\"><label for=\"domain\">Add domain</label>\n                <input id=\"domain\" name=\"domain\" required placeholder=\"example.com\"></div>\n                <button class=\"srv-btn primary\" type=\"submit\">Add</button></form>");
        }));
        builder.CloseComponent();
    }
}
