/*
 * Builds the app's root component tree. Authentication state cascades to a Router, which finds
 * routable components in this assembly and renders unmatched addresses with Pages.NotFound.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;

namespace Elvitia.Markdown.Components;

public class Routes : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CascadingAuthenticationState>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(childBuilder =>
        {
            childBuilder.OpenComponent<Router>(2);
            childBuilder.AddComponentParameter(3, "AppAssembly", typeof(Routes).Assembly);
            childBuilder.AddComponentParameter(4, "NotFoundPage", typeof(Pages.NotFound));
            // For each matched route, the route data goes to a RouteView, which wraps the page in
            // MainLayout unless the page chooses another layout.
            childBuilder.AddAttribute(5, "Found", (RenderFragment<RouteData>)(routeData => routeBuilder =>
            {
                routeBuilder.OpenComponent<RouteView>(6);
                routeBuilder.AddComponentParameter(7, "RouteData", routeData);
                routeBuilder.AddComponentParameter(8, "DefaultLayout", typeof(Layout.MainLayout));
                routeBuilder.CloseComponent();
            }));
            childBuilder.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
