/*
 * Shows "Signing out…" while the gateway's sign-out runs during initialization, then does a full
 * page load of the sign-in page.
 */
using Elvitia.Srv.Admin.Components.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Elvitia.Srv.Admin.Components.Pages;

/// <summary>Signs out (clears the token) and returns to the sign-in page.</summary>
[Route("/signin/out")]
public class SignOut : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IAdminGateway Gateway { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Sign out")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n");
        builder.AddMarkupContent(4, "<p class=\"srv-sub\">Signing out…</p>");
    }

    protected override async Task OnInitializedAsync()
    {
        await Gateway.SignOutAsync();
        // forceLoad makes the browser request the page from the server instead of routing inside
        // the running app, so in-memory client state is discarded.
        Nav.NavigateTo("signin", forceLoad: true);
    }
}
