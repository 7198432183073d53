/*
 * Shows a read-only table of audit entries fetched once from the admin gateway when the page
 * initializes. OnInitializedAsync fills _entries or _error and then clears _loading.
 * BuildRenderTree passes those three fields to PageState and supplies the table as its child
 * content, with one row per entry in the order the gateway returned them.
 */
using Elvitia.Srv.Abstractions.Admin;
using Elvitia.Srv.Admin.Components.Services;
using Elvitia.Srv.Admin.Components.Shared;
using Elvitia.Srv.Sdk;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Elvitia.Srv.Admin.Components.Pages;

[Route("/audit")]
public class Audit : ComponentBase
{
    /// <summary>
    /// Starts true so the first render, before the gateway call finishes, is flagged as loading;
    /// nothing sets it back to true.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Starts as an empty list, so a render before the fetch completes, or after a failed fetch,
    /// counts as empty rather than dereferencing null.
    /// </summary>
    private IReadOnlyList<AuditEntry> _entries = [];
    private string? _error;

    [Inject] private IAdminGateway Gateway { get; set; } = default!;

    protected override async Task OnInitializedAsync()
    {
        // The two arguments go to the gateway unchanged. Only SrvApiException and
        // HttpRequestException become _error; any other exception propagates out of
        // initialization. The finally clears _loading in every case.
        try { _entries = await Gateway.AuditAsync(7, 200); }
        catch (Exception ex) when (ex is SrvApiException or HttpRequestException) { _error = ex.Message; }
        finally { _loading = false; }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Audit — Srv")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.AddMarkupContent(4, "<h1>Audit</h1>\n");
        builder.AddMarkupContent(5, "<p class=\"srv-sub\">Every administrative action, including those taken by agents over MCP.</p>\n\n");

        builder.OpenComponent<PageState>(6);
        builder.AddComponentParameter(7, "Loading", _loading);
        builder.AddComponentParameter(8, "Error", _error);
        // Empty is computed from the current list, so after a failed load both Error and Empty are
        // true; PageState receives both.
        builder.AddComponentParameter(9, "Empty", _entries.Count == 0);
        builder.AddComponentParameter(10, "EmptyMessage", "No administrative actions in the last week.");
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(12, "table");
            content.AddAttribute(13, "class", "srv-table");
            content.AddMarkupContent(14, "<thead><tr><th>When</th><th>Actor</th><th>Action</th><th>Target</th><th>Result</th></tr></thead>\n        ");
            content.OpenElement(15, "tbody");
            // Every row reuses the same sequence numbers (16 to 38). The render-tree diff relies
            // on that, because a sequence number identifies a position in the code, not a row.
            foreach (var entry in _entries)
            {
                content.OpenElement(16, "tr");

                content.OpenElement(17, "td");
                content.AddContent(18, Format.Stamp(entry.TimestampUtc));
                content.CloseElement();
                content.AddMarkupContent(19, "\n                    ");

                content.OpenElement(20, "td");
                // When ActorName is null, the raw ActorId is shown instead. ActorKind follows it
                // in a badge inside the same cell.
                content.AddContent(21, entry.ActorName ?? entry.ActorId);
                content.AddMarkupContent(22, "\n                        ");
                content.OpenElement(23, "span");
                content.AddAttribute(24, "class", "srv-badge");
                content.AddContent(25, entry.ActorKind);
                content.CloseElement();
                content.CloseElement();
                content.AddMarkupContent(26, "\n                    ");

                content.OpenElement(27, "td");
                content.AddAttribute(28, "class", "mono");
                content.AddContent(29, entry.Action);
                content.CloseElement();
                content.AddMarkupContent(30, "\n                    ");

                content.OpenElement(31, "td");
                content.AddAttribute(32, "class", "mono");
                // A null TargetId renders as a dash so the column never appears blank.
                content.AddContent(33, entry.TargetId ?? "—");
                content.CloseElement();
                content.AddMarkupContent(34, "\n                    ");

                content.OpenElement(35, "td");
                content.OpenElement(36, "span");
                // Succeeded selects both the badge class suffix and its text: true gives
                // "ok"/"ok", false gives "bad"/"failed".
                content.AddAttribute(37, "class", "srv-badge " + (entry.Succeeded ? "ok" : "bad"));
                content.AddContent(38, entry.Succeeded ? "ok" : "failed");
                content.CloseElement();
                content.CloseElement();

                content.CloseElement();
            }
            content.CloseElement();
            content.CloseElement();
        }));
        builder.CloseComponent();
    }
}
