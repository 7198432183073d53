/*
 * Renders a sign-in card inside an auth-body wrapper: a fixed brand line, Title as the heading,
 * Lead as a paragraph, an optional error paragraph, then whatever ChildContent the caller
 * supplies.
 */
using Microsoft.AspNetCore.Components;

namespace Elvitia.Mail.Host.Components.Layout;

public class AuthCard : ComponentBase
{
    /// <summary>
    /// Title and Lead default to empty strings, so leaving them unset renders empty h1 and lead
    /// elements rather than failing.
    /// </summary>
    [Parameter] public string Title { get; set; } = "";
    [Parameter] public string Lead { get; set; } = "";
    [Parameter] public string? Error { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "auth-body");
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "card");
        __builder.AddMarkupContent(4, "<div class=\"brand\">ELVITIA MAIL</div>\n        ");
        __builder.OpenElement(5, "h1");
        __builder.AddContent(6, Title);
        __builder.CloseElement();
        __builder.AddMarkupContent(7, "\n        ");
        __builder.OpenElement(8, "p");
        __builder.AddAttribute(9, "class", "lead");
        __builder.AddContent(10, Lead);
        __builder.CloseElement();
        // Error appears only when it holds a non-whitespace character; null, empty or spaces-only
        // values render no err paragraph.
        if (!string.IsNullOrWhiteSpace(Error))
        {
            __builder.OpenElement(11, "p");
            __builder.AddAttribute(12, "class", "err");
            __builder.AddContent(13, Error);
            __builder.CloseElement();
        }
        __builder.AddContent(14, ChildContent);
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
