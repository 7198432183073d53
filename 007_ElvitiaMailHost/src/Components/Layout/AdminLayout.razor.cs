/*
 * Lays out the admin console page: a nav bar with a brand link, fixed links and a footer, and a
 * main area that shows an optional flash message above the page body passed in as ChildContent.
 * The current HTTP context is read once per render through the injected accessor. The admin check
 * made on that context decides both whether the Traffic link appears and the Admin value handed to
 * MailIoStrip. Sign-out is a plain HTML form that posts to /admin/logout rather than a component
 * event.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Components.Routing;

namespace Elvitia.Mail.Host.Components.Layout;

public class AdminLayout : ComponentBase
{
    [Inject] private IHttpContextAccessor Http { get; set; } = null!;

    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public string? Flash { get; set; }
    [Parameter] public bool Wide { get; set; }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "srv-shell");
        __builder.OpenElement(2, "nav");
        __builder.AddAttribute(3, "class", "srv-nav");
        __builder.AddMarkupContent(4, "<a class=\"srv-brand\" href=\"/admin\" title=\"Mail\"><img class=\"srv-brand-logo\" src=\"/img/elvitia-logo-color-white.svg\" alt=\"Elvitia\">\n            <span class=\"srv-brand-product\">MAIL</span></a>\n        ");
        __builder.OpenComponent<NavLink>(5);
        __builder.AddComponentParameter(6, "href", (object?)"/admin");
        // NavLinkMatch.All marks Mailboxes active only when the URL is exactly /admin; the other
        // links keep the default prefix match, and under prefix matching /admin would also be
        // active on /admin/domains and every other admin page.
        __builder.AddComponentParameter(7, "Match", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<NavLinkMatch>(NavLinkMatch.All));
        __builder.AddAttribute(8, "ChildContent", (RenderFragment)((__builder2) => {
__builder2.AddContent(9, "Mailboxes");
}
));
        __builder.CloseComponent();
        __builder.AddMarkupContent(10, "\n        ");
        __builder.OpenComponent<NavLink>(11);
        __builder.AddComponentParameter(12, "href", (object?)"/admin/mailboxes/new");
        __builder.AddAttribute(13, "ChildContent", (RenderFragment)((__builder2) => {
__builder2.AddContent(14, "New mailbox");
}
));
        __builder.CloseComponent();
        __builder.AddMarkupContent(15, "\n        ");
        __builder.OpenComponent<NavLink>(16);
        __builder.AddComponentParameter(17, "href", (object?)"/admin/requests");
        __builder.AddAttribute(18, "ChildContent", (RenderFragment)((__builder2) => {
__builder2.AddContent(19, "Requests");
}
));
        __builder.CloseComponent();
        __builder.AddMarkupContent(20, "\n        ");
        __builder.OpenComponent<NavLink>(21);
        __builder.AddComponentParameter(22, "href", (object?)"/admin/domains");
        __builder.AddAttribute(23, "ChildContent", (RenderFragment)((__builder2) => {
__builder2.AddContent(24, "Domains");
}
));
        __builder.CloseComponent();
        __builder.AddMarkupContent(25, "\n        ");
        __builder.OpenComponent<NavLink>(26);
        __builder.AddComponentParameter(27, "href", (object?)"/admin/tokens");
        __builder.AddAttribute(28, "ChildContent", (RenderFragment)((__builder2) => {
__builder2.AddContent(29, "API tokens");
}
));
        __builder.CloseComponent();
        // HttpContext may be null when no HTTP request is active, so both admin checks below test
        // for null first and treat that case as not admin.
        HttpContext? __hc = Http.HttpContext;
        if (__hc != null && MailConsole.IsAdmin(__hc))
        {
            __builder.OpenComponent<NavLink>(30);
            __builder.AddComponentParameter(31, "href", (object?)"/admin/traffic");
            __builder.AddAttribute(32, "ChildContent", (RenderFragment)((__builder2) => {
__builder2.AddContent(33, "Traffic");
}
));
            __builder.CloseComponent();
        }
        __builder.OpenElement(34, "div");
        __builder.AddAttribute(35, "class", "srv-nav-footer");
        __builder.OpenComponent<MailIoStrip>(36);
        // Uses the same admin test as the Traffic link, computed again from __hc, so the footer
        // strip and the nav link agree within one render.
        __builder.AddComponentParameter(37, "Admin", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>((__hc != null && MailConsole.IsAdmin(__hc))));
        __builder.CloseComponent();
        __builder.AddMarkupContent(38, "\n            ");
        __builder.AddMarkupContent(39, "<form method=\"post\" action=\"/admin/logout\"><button class=\"srv-btn\" type=\"submit\">Sign out</button></form>");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(40, "\n    ");
        __builder.OpenElement(41, "main");
        // Wide set to true gives the class "srv-main wide"; otherwise it is just "srv-main".
        __builder.AddAttribute(42, "class", "srv-main" + (Wide ? " wide" : ""));
        // Flash shows only when it has a non-whitespace character, so null, empty or blank values
        // render no srv-ok banner.
        if (!string.IsNullOrWhiteSpace(Flash))
        {
            __builder.OpenElement(43, "div");
            __builder.AddAttribute(44, "class", "srv-ok");
            __builder.AddContent(45, Flash);
            __builder.CloseElement();
        }
        // The page body renders after any flash banner, inside the main element.
        __builder.AddContent(46, ChildContent);
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
