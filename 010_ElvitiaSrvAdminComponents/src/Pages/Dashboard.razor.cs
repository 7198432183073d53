/*
 * Renders the admin dashboard at the root route. OnInitializedAsync loads sites, nodes and an
 * hourly analytics rollup through the injected gateway, then stores the counts and the node subset
 * that the build methods read. The render tree is written by hand: BuildRenderTree wraps
 * everything in PageState, passing the loading, error and hint fields and handing BuildContent
 * over as child content. BuildContent then emits the cards, the optional dropped-events notice,
 * the optional attention table and the site table, in that order. The data is fetched only once,
 * during initialization.
 */
using Elvitia.Srv.Abstractions.Analytics;
using Elvitia.Srv.Abstractions.Nodes;
using Elvitia.Srv.Abstractions.Sites;
using Elvitia.Srv.Admin.Components.Services;
using Elvitia.Srv.Admin.Components.Shared;
using Elvitia.Srv.Sdk;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Elvitia.Srv.Admin.Components.Pages;

[Route("/")]
public class Dashboard : ComponentBase
{
    [Inject] private IAdminGateway Gateway { get; set; } = default!;

    /// <summary>
    /// Starts true so any render made before the awaited calls finish shows the loading state; the
    /// finally block clears it whether loading succeeded or failed.
    /// </summary>
    private bool _loading = true;
    private string? _error;
    /// <summary>
    /// Secondary text passed to PageState beside the error; it stays null for unexpected exceptions
    /// and for API errors that are not about authentication.
    /// </summary>
    private string? _hint;

    private IReadOnlyList<Site> _sites = [];
    private IReadOnlyList<NodeDescriptor> _nodes = [];
    /// <summary>
    /// Stays null if the analytics call never completes, so every reader falls back to zero or
    /// skips its block.
    /// </summary>
    private AnalyticsRollup? _summary;

    // Work out the unhealthy nodes once instead of scanning the node list
    // on every render branch.
    private List<NodeDescriptor> _unhealthy = [];
    /// <summary>
    /// Counts sites by desired state, not by any observed state, so this is how many are meant to
    /// be running.
    /// </summary>
    private int _running;
    private int _ready;

    protected override async Task OnInitializedAsync()
    {
        // The three calls run one after another, so a failure keeps whatever was already loaded.
        // For example, if ListNodesAsync throws, _sites and _running are set, but _nodes stays
        // empty and _summary stays null.
        try
        {
            _sites = await Gateway.ListSitesAsync();
            _running = _sites.Count(s => s.DesiredState == SiteState.Running);

            _nodes = await Gateway.ListNodesAsync();
            _ready = _nodes.Count(n => n.Health == NodeHealth.Ready);
            // A node whose health is none of Ready, Degraded or Unhealthy appears only in the node
            // total, neither as ready nor here.
            _unhealthy = _nodes
                .Where(n => n.Health is NodeHealth.Degraded or NodeHealth.Unhealthy)
                .ToList();

            var analytics = await Gateway.AnalyticsAsync(
                siteId: "", hours: 24, granularity: RollupGranularity.Hour);
            // Only the summary is kept from the 24-hour, hour-granular response; anything else it
            // carries is not stored.
            _summary = analytics.Summary;
        }
        catch (SrvApiException ex)
        {
            // The API message is shown as is, and a sign-in hint is added only when the exception
            // reports an unauthenticated call.
            _error = ex.Message;
            _hint = ex.IsUnauthenticated ? "Open Sign in in the sidebar." : null;
        }
        catch (HttpRequestException ex)
        {
            // A transport failure gets a fixed message, and the exception text is demoted to the
            // hint.
            _error = "The control plane is not reachable.";
            _hint = ex.Message;
        }
        catch (Exception ex)
        {
            // Any other failure shows only its message and leaves _hint at its initial null.
            _error = ex.Message;
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Sequence numbers act as fixed source positions for Blazor's diffing. They are spread across
    /// the helper methods (0 to 110) so each call site keeps its own number, and loop bodies reuse
    /// the same numbers on every pass.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Srv")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.AddMarkupContent(4, "<h1>Dashboard</h1>\n");
        builder.AddMarkupContent(5, "<p class=\"srv-sub\">Last 24 hours across every site.</p>\n\n");

        builder.OpenComponent<PageState>(6);
        builder.AddComponentParameter(7, "Loading", _loading);
        builder.AddComponentParameter(8, "Error", _error);
        builder.AddComponentParameter(9, "Hint", _hint);
        // BuildContent is passed as a delegate, so PageState decides whether and when the page
        // body is built.
        builder.AddAttribute(10, "ChildContent", (RenderFragment)BuildContent);
        builder.CloseComponent();
    }

    private void BuildContent(RenderTreeBuilder builder)
    {
        BuildCards(builder);

        // The lifted comparison is false when _summary is null, which makes the dereference inside
        // this block reachable only with a summary present.
        if (_summary?.DroppedEvents > 0)
        {
            builder.OpenElement(68, "div");
            builder.AddAttribute(69, "class", "srv-notice");
            builder.AddContent(70, Format.Count(_summary.DroppedEvents));
            builder.AddMarkupContent(71, " analytics event(s) were dropped under load,\n            so these totals are a lower bound.\n        ");
            builder.CloseElement();
        }

        // The attention table is built only when at least one node is Degraded or Unhealthy.
        if (_unhealthy.Count > 0)
        {
            BuildAttention(builder);
        }

        builder.AddMarkupContent(88, "<h2>Sites</h2>");
        // With no sites, an empty-state message with a link to create one replaces the table.
        // Returning here skips only BuildSiteTable, because the cards and notices are already
        // emitted.
        if (_sites.Count == 0)
        {
            builder.AddMarkupContent(89, "<div class=\"srv-empty\">\n            No sites yet. <a href=\"sites/new\">Create one</a> to start serving traffic.\n        </div>");
            return;
        }

        BuildSiteTable(builder);
    }

    private void BuildCards(RenderTreeBuilder builder)
    {
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "srv-cards");

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "srv-card");
        builder.AddMarkupContent(15, "<div class=\"label\">Requests</div>\n            ");
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "value");
        // Missing analytics show zero rather than an empty card.
        builder.AddContent(18, Format.Count(_summary?.Requests ?? 0L));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(19, "\n        ");

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "srv-card");
        builder.AddMarkupContent(22, "<div class=\"label\">Errors</div>\n            ");
        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "value");
        // Client and server errors are summed. For example, 12 client and 3 server errors give a
        // value of 15, and the note below reads 3 server-side.
        builder.AddContent(25, Format.Count((_summary?.ClientErrors ?? 0L) + (_summary?.ServerErrors ?? 0L)));
        builder.CloseElement();
        builder.AddMarkupContent(26, "\n            ");
        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "note");
        builder.AddContent(29, Format.Count(_summary?.ServerErrors ?? 0L));
        builder.AddContent(30, " server-side");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(31, "\n        ");

        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "srv-card");
        builder.AddMarkupContent(34, "<div class=\"label\">p95 latency</div>\n            ");
        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "value");
        // Latency figures are in microseconds and are formatted by Format.Micros; p99 goes in the
        // note beneath p95.
        builder.AddContent(37, Format.Micros(_summary?.P95Micros ?? 0L));
        builder.CloseElement();
        builder.AddMarkupContent(38, "\n            ");
        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "note");
        builder.AddContent(41, "p99 ");
        builder.AddContent(42, Format.Micros(_summary?.P99Micros ?? 0L));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(43, "\n        ");

        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "srv-card");
        builder.AddMarkupContent(46, "<div class=\"label\">Sites running</div>\n            ");
        builder.OpenElement(47, "div");
        builder.AddAttribute(48, "class", "value");
        // Running versus total sites, e.g. 3 of 5 sites wanting Running render as "3 / 5".
        builder.AddContent(49, _running);
        builder.AddContent(50, " / ");
        builder.AddContent(51, _sites.Count);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(52, "\n        ");

        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "class", "srv-card");
        builder.AddMarkupContent(55, "<div class=\"label\">Nodes ready</div>\n            ");
        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "class", "value");
        // Degraded and unhealthy nodes count toward the total but not toward ready, e.g. 4 ready
        // out of 6 reads "4 / 6".
        builder.AddContent(58, _ready);
        builder.AddContent(59, " / ");
        builder.AddContent(60, _nodes.Count);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(61, "\n        ");

        builder.OpenElement(62, "div");
        builder.AddAttribute(63, "class", "srv-card");
        builder.AddMarkupContent(64, "<div class=\"label\">Sent</div>\n            ");
        builder.OpenElement(65, "div");
        builder.AddAttribute(66, "class", "value");
        builder.AddContent(67, Format.Bytes(_summary?.ResponseBytes ?? 0L));
        builder.CloseElement();
        builder.CloseElement();

        // Closes the outer srv-cards container opened at the top of this method.
        builder.CloseElement();
    }

    private void BuildAttention(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(72, "<h2>Needs attention</h2>\n        ");
        builder.OpenElement(73, "table");
        builder.AddAttribute(74, "class", "srv-table");
        builder.AddMarkupContent(75, "<thead><tr><th>Node</th><th>Health</th><th>Last seen</th></tr></thead>\n            ");
        builder.OpenElement(76, "tbody");
        foreach (var node in _unhealthy)
        {
            builder.OpenElement(77, "tr");
            builder.OpenElement(78, "td");
            builder.AddContent(79, node.Name);
            builder.CloseElement();
            builder.AddMarkupContent(80, "\n                        ");
            builder.OpenElement(81, "td");
            builder.OpenElement(82, "span");
            // The badge style comes from Format.NodeBadge, while the health value itself is
            // rendered as its text.
            builder.AddAttribute(83, "class", "srv-badge " + Format.NodeBadge(node.Health));
            builder.AddContent(84, node.Health);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(85, "\n                        ");
            builder.OpenElement(86, "td");
            // Shows how long ago the node was last seen instead of the raw UTC timestamp.
            builder.AddContent(87, Format.Ago(node.LastSeenUtc));
            builder.CloseElement();
            builder.CloseElement();
        }
        // Closes tbody and then the table, matching the two elements opened before the loop.
        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildSiteTable(RenderTreeBuilder builder)
    {
        builder.OpenElement(90, "table");
        builder.AddAttribute(91, "class", "srv-table");
        builder.AddMarkupContent(92, "<thead><tr><th>Site</th><th>State</th><th>Kind</th><th>Bindings</th></tr></thead>\n            ");
        builder.OpenElement(93, "tbody");
        foreach (var site in _sites)
        {
            builder.OpenElement(94, "tr");
            builder.OpenElement(95, "td");
            builder.OpenElement(96, "a");
            // The href is relative, so it resolves against the page's base URL.
            builder.AddAttribute(97, "href", "sites/" + site.Id);
            builder.AddContent(98, site.Name);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(99, "\n                        ");
            builder.OpenElement(100, "td");
            builder.OpenElement(101, "span");
            builder.AddAttribute(102, "class", "srv-badge " + Format.SiteBadge(site.DesiredState));
            builder.AddContent(103, site.DesiredState);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(104, "\n                        ");
            builder.OpenElement(105, "td");
            builder.AddContent(106, site.Workload.Kind);
            builder.CloseElement();
            builder.AddMarkupContent(107, "\n                        ");
            builder.OpenElement(108, "td");
            builder.AddAttribute(109, "class", "mono");
            // Host and path prefix are joined with no separator, and bindings are separated by
            // commas. For example, host "shop" with prefix "/api" renders as "shop/api"; a site
            // with no bindings gets an empty cell.
            builder.AddContent(110, string.Join(", ", site.Bindings.Select(b => b.Host + b.PathPrefix)));
            builder.CloseElement();
            builder.CloseElement();
        }
        // Closes tbody, and the next line closes the table.
        builder.CloseElement();
        builder.CloseElement();
    }
}
