/*
 * Page routed at /not-found that renders a fixed "not found" message with a link back to the
 * editor at the root path.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Elvitia.Markdown.Components.Pages;

[Route("/not-found")]
public class NotFound : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<div class=\"empty-state\"><p>Page not found.</p>\n    <a href=\"/\">Back to editor</a></div>");
    }
}
