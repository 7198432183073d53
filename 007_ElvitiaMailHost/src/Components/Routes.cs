using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;

namespace Elvitia.Mail.Host.Components;

/// <summary>Routes the console pages found in this assembly.</summary>
public class Routes : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Router>(0);
        // The router finds every [Route] component in this assembly, such as /admin and
        // /admin/domains.
        builder.AddComponentParameter(1, "AppAssembly", typeof(Routes).Assembly);
        builder.AddAttribute(2, "Found", (RenderFragment<Microsoft.AspNetCore.Components.RouteData>)(routeData => routeBuilder =>
        {
            routeBuilder.OpenComponent<RouteView>(3);
            routeBuilder.AddComponentParameter(4, "RouteData", routeData);
            routeBuilder.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
