/*
 * Shows rendered Markdown in an empty div that JavaScript fills after each render, with the
 * Generation parameter deciding when to render. After each render, OnAfterRenderAsync sends Html
 * to the dmd.* script functions. If a DotNetRef is supplied, it also wires links and editing back
 * to Home. A failed script call clears the tracking fields so that a later parameter update tries
 * again.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace Elvitia.Markdown.Components;

public class FormattedPreview : ComponentBase
{
    [Inject]
    private IJSRuntime Js { get; set; } = default!;

    [Parameter]
    public string Html { get; set; } = string.Empty;

    [Parameter]
    public int Generation { get; set; }

    [Parameter]
    public DotNetObjectReference<Pages.Home>? DotNetRef { get; set; }

    public ElementReference Root { get; private set; }

    private int _renderedGeneration = int.MinValue;
    private int _appliedGeneration = int.MinValue;
    private string? _appliedHtml;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "preview markdown-body preview-editable");
        builder.AddAttribute(2, "lang", "en-US");
        builder.AddElementReferenceCapture(3, element => Root = element);
        builder.CloseElement();
    }

    /// <summary>
    /// Only a new Generation causes a render, and OnAfterRenderAsync runs only after a render, so a
    /// change to Html alone with the same Generation is not sent to the page.
    /// </summary>
    protected override bool ShouldRender() => Generation != _renderedGeneration;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        _renderedGeneration = Generation;

        // Skips the script calls when this exact generation and HTML pair was already applied. The
        // first pass always proceeds, because _appliedHtml starts null and Html is never null by
        // default.
        if (_appliedGeneration == Generation
            && string.Equals(_appliedHtml, Html, StringComparison.Ordinal))
        {
            return;
        }

        _appliedGeneration = Generation;
        _appliedHtml = Html;

        try
        {
            // The HTML is placed into Root first, then enhancement and wiring run on that same
            // element.
            await Js.InvokeVoidAsync("dmd.setPreviewHtml", Root, Html);
            await Js.InvokeVoidAsync("dmd.enhancePreview", Root);
            if (DotNetRef is not null)
            {
                await Js.InvokeVoidAsync("dmd.wirePreviewLinks", Root, DotNetRef);
                await Js.InvokeVoidAsync("dmd.wireFormattedEditor", Root, DotNetRef, Generation);
            }
        }
        catch (JSException)
        {
            // Preview can render before dmd.js is loaded on first navigation.
            _appliedGeneration = int.MinValue;
            _appliedHtml = null;
            // Setting _renderedGeneration back to int.MinValue makes ShouldRender return true on
            // the next parameter update, even with an unchanged Generation.
            _renderedGeneration = int.MinValue;
        }
    }
}
