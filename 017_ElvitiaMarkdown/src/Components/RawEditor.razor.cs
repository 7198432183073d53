using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Elvitia.Markdown.Components;

/// <summary>
/// Plain textarea bound by hand so typing is not overwritten by the parent's echo of the same text.
/// </summary>
public class RawEditor : ComponentBase
{
    [Parameter]
    public string Value { get; set; } = string.Empty;

    [Parameter]
    public string Placeholder { get; set; } = "Write markdown…";

    [Parameter]
    public EventCallback<string> ValueChanged { get; set; }

    public ElementReference Root { get; private set; }

    // Sentinel distinct from any real string so the first render always applies.
    private string _renderedValue = "\0";
    private bool _hasRendered;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "textarea");
        builder.AddAttribute(1, "class", "raw-editor");
        builder.AddAttribute(2, "lang", "en-US");
        builder.AddAttribute(3, "spellcheck", "true");
        builder.AddAttribute(4, "placeholder", Placeholder);
        builder.AddAttribute(5, "value", Value);
        builder.AddAttribute(6, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnInput));
        builder.AddElementReferenceCapture(7, element => Root = element);
        builder.CloseElement();
    }

    // The parent writes the text we just emitted back into Value; skip
    // re-rendering for that echo.
    protected override bool ShouldRender()
    {
        // The first render must always run so the element and its reference exist.
        if (!_hasRendered) return true;
        return !string.Equals(Value, _renderedValue, StringComparison.Ordinal);
    }

    protected override void OnAfterRender(bool firstRender)
    {
        // Null is stored as empty so the later ordinal comparison has a concrete baseline.
        _renderedValue = Value ?? string.Empty;
        _hasRendered = true;
    }

    private Task OnInput(ChangeEventArgs e)
    {
        var text = e.Value as string ?? string.Empty;
        // Recorded before raising the callback because the parent may re-render synchronously
        // during the invoke.
        _renderedValue = text; // mark as raised-from-us so ShouldRender skips it
        return ValueChanged.InvokeAsync(text);
    }
}
