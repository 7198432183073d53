using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Elvitia.Mail.Host.Components;

/// <summary>The HTML shell every console page renders into.</summary>
public class App : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed source positions for the render diff. Keep them constant and
        // unique when editing.
        builder.AddMarkupContent(0, "<!DOCTYPE html>\n");
        builder.OpenElement(1, "html");
        builder.AddAttribute(2, "lang", "en");
        builder.OpenElement(3, "head");
        // The base href "/" makes the relative script path below resolve from the root on every
        // page path.
        builder.AddMarkupContent(4, "<meta charset=\"utf-8\">\n<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n<base href=\"/\">\n<link rel=\"stylesheet\" href=\"/css/mail.css\">\n");
        // HeadOutlet is where each page's PageTitle is rendered into the head.
        builder.OpenComponent<HeadOutlet>(5);
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenElement(6, "body");
        builder.OpenComponent<Routes>(7);
        builder.CloseComponent();
        // The script comes after Routes, so it loads once the page body is in place.
        builder.AddMarkupContent(8, "<script src=\"_framework/blazor.web.js\"></script>\n");
        builder.CloseElement();
        builder.CloseElement();
    }
}
