/*
 * Lists the pending mailbox requests that the signed-in user may act on. OnInitialized redirects
 * to /admin unless MailConsole.CanHost passes. Otherwise it keeps only pending rows whose domain
 * passes CanUseDomain, checking rows with no domain against Options.MailDomain. BuildRenderTree
 * runs the CanHost check again and shows "Sign in required." when it fails. Otherwise it renders a
 * table in which each row has Approve and Reject forms posting to paths for that request.
 */
using System;
using System.Collections.Generic;
using Elvitia.Mail.Host.Components.Layout;
using Elvitia.Mail.Store;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;

namespace Elvitia.Mail.Host.Components.Pages;

[Route("/admin/requests")]
public class Requests : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private ServeOptions Options { get; set; } = null!;
    [Inject] private MailboxStore Store { get; set; } = null!;
    [Inject] private IHttpContextAccessor Http { get; set; } = null!;

    private HttpContext? Ctx => Http.HttpContext;
    /// <summary>
    /// Filled once in OnInitialized. It stays empty after a redirect or when no pending row passes
    /// the domain check.
    /// </summary>
    private List<MailboxRequestRow> Items { get; set; } = new();

    protected override void OnInitialized()
    {
        if (!MailConsole.CanHost(Ctx)) { Nav.NavigateTo("/admin"); return; }
        // Only rows with status "pending" are fetched, so requests that are already decided never
        // appear.
        foreach (var row in MailboxRequests.List(Store.Database, "pending"))
        {
            // A row with a null Domain is judged by Options.MailDomain. Its Domain cell still
            // shows the null value, so that cell stays blank.
            if (MailConsole.CanUseDomain(Store, Ctx, row.Domain ?? Options.MailDomain))
                Items.Add(row);
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddMarkupContent(2, "Requests — ");
            title.AddContent(3, Options.EffectiveHostname);
        }));
        builder.CloseComponent();

        // The render runs even after OnInitialized has started a redirect, so the check is
        // repeated here to keep the table from rendering.
        if (!MailConsole.CanHost(Ctx))
        {
            builder.AddMarkupContent(4, "<p>Sign in required.</p>");
            return;
        }

        builder.OpenComponent<AdminLayout>(5);
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(body =>
        {
            body.AddMarkupContent(7, "<h1>Mailbox requests</h1>\n        ");
            body.OpenElement(8, "table");
            body.AddMarkupContent(9, "<thead><tr><th>Mailbox</th><th>Domain</th><th>From</th><th></th></tr></thead>\n            ");
            body.OpenElement(10, "tbody");
            // An empty list still renders the table, with a single row spanning all four columns.
            if (Items.Count == 0)
            {
                body.AddMarkupContent(11, "<tr><td colspan=\"4\">None pending</td></tr>");
            }
            else
            {
                foreach (var row in Items)
                {
                    // Escaping the request Id keeps characters such as '/' or spaces from breaking
                    // the approve and reject paths.
                    var baseAction = "/admin/requests/" + Uri.EscapeDataString(row.Id);
                    body.OpenElement(12, "tr");
                    body.OpenElement(13, "td");
                    body.AddAttribute(14, "class", "mono");
                    body.AddContent(15, row.LocalPart);
                    body.CloseElement();
                    body.AddMarkupContent(16, "\n                            ");
                    body.OpenElement(17, "td");
                    body.AddContent(18, row.Domain);
                    body.CloseElement();
                    body.AddMarkupContent(19, "\n                            ");
                    body.OpenElement(20, "td");
                    body.AddAttribute(21, "class", "mono");
                    body.AddContent(22, row.Principal);
                    body.CloseElement();
                    body.AddMarkupContent(23, "\n                            ");
                    body.OpenElement(24, "td");
                    body.OpenElement(25, "form");
                    body.AddAttribute(26, "method", "post");
                    body.AddAttribute(27, "action", baseAction + "/approve");
                    // Inline display keeps the two one-button forms side by side in the same cell.
                    body.AddAttribute(28, "style", "display:inline");
                    body.AddMarkupContent(29, "<button class=\"srv-btn primary\" type=\"submit\">Approve</button>");
                    body.CloseElement();
                    body.AddMarkupContent(30, "\n                                ");
                    body.OpenElement(31, "form");
                    body.AddAttribute(32, "method", "post");
                    body.AddAttribute(33, "action", baseAction + "/reject");
                    body.AddAttribute(34, "style", "display:inline");
                    body.AddMarkupContent(35, "<button class=\"srv-btn\" type=\"submit\">Reject</button>");
                    body.CloseElement();
                    body.CloseElement();
                    body.CloseElement();
                }
            }
            body.CloseElement();
            body.CloseElement();
        }));
        builder.CloseComponent();
    }
}
