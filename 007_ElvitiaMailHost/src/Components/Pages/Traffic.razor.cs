/*
 * Shows mail traffic for a time window, for admins only. OnInitialized reads optional from and to
 * values from the query string and defaults the window to the last day up to now. It puts the
 * bounds in order, echoes them back into the filter inputs, and loads the matching rows from
 * MailboxTraffic. Signed-in non-admins are redirected to /admin. Callers who cannot use the
 * console get a sign-in card from BuildRenderTree instead. The filter form submits by GET back to
 * this route, so each window change is a fresh page load.
 */
using System.Globalization;
using System.Linq;
using Elvitia.Mail.Host.Components.Layout;
using Elvitia.Mail.Store;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;

namespace Elvitia.Mail.Host.Components.Pages;

/// <summary>Admin-only mail traffic window for this engine.</summary>
[Microsoft.AspNetCore.Components.Route("/admin/traffic")]
public class Traffic : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ServeOptions Options { get; set; } = default!;
    [Inject] private MailboxStore Store { get; set; } = default!;
    [Inject] private IHttpContextAccessor Http { get; set; } = default!;

    /// <summary>
    /// Filled from the query parameters that the filter form's "from" and "to" inputs submit.
    /// </summary>
    [SupplyParameterFromQuery] public string? From { get; set; }
    [SupplyParameterFromQuery] public string? To { get; set; }

    private HttpContext Ctx => Http.HttpContext!;
    private string FromInput { get; set; } = "";
    private string ToInput { get; set; } = "";
    private List<MailboxTrafficRow> Rows { get; set; } = [];

    protected override void OnInitialized()
    {
        // Signed-in non-admins are redirected. Callers who cannot use the console are left for
        // BuildRenderTree to show the sign-in card. In both cases Rows stays empty.
        if (!MailConsole.IsAdmin(Ctx))
        {
            if (MailConsole.CanHost(Ctx))
            {
                Nav.NavigateTo("/admin");
            }

            return;
        }

        // With neither value given, the window is the 24 hours ending now. With only From given,
        // the window runs from it to now. If From is later than To, the two are swapped, so the
        // query never gets a reversed range.
        var until = ParseUtc(To) ?? DateTimeOffset.UtcNow;
        var since = ParseUtc(From) ?? until.AddDays(-1);
        if (since > until)
        {
            (since, until) = (until, since);
        }

        // The inputs show the bounds actually used, including defaults and swaps, so the form
        // reflects the current window.
        FromInput = FormatInput(since);
        ToInput = FormatInput(until);
        // The rows are copied into a list once, so rendering does not query the store again.
        Rows = MailboxTraffic.List(Store.Database, since, until).ToList();
    }

    private static DateTimeOffset? ParseUtc(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Parses with the invariant culture and labels the result UTC without any conversion. A
        // datetime-local value such as "2020-01-02T03:04" is therefore read as UTC wall-clock
        // time. Text that does not parse is treated as absent, so the default applies.
        return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
            ? new DateTimeOffset(DateTime.SpecifyKind(parsed, DateTimeKind.Utc))
            : null;
    }

    /// <summary>
    /// Matches the datetime-local input format at minute precision, so seconds in the bounds are
    /// not echoed back.
    /// </summary>
    private static string FormatInput(DateTimeOffset value)
        => value.UtcDateTime.ToString("yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddMarkupContent(2, "Traffic — ");
            title.AddContent(3, Options.EffectiveHostname);
        }));
        builder.CloseComponent();

        // Mirrors OnInitialized. A signed-in non-admin being redirected gets only the page title,
        // and anyone else gets the sign-in card.
        if (!MailConsole.IsAdmin(Ctx))
        {
            if (!MailConsole.CanHost(Ctx))
            {
                builder.OpenComponent<AuthCard>(4);
                builder.AddComponentParameter(5, "Title", "Sign in");
                builder.AddComponentParameter(6, "Lead", "Fenvinor admins sign in with a one-time code.");
                builder.AddAttribute(7, "ChildContent", (RenderFragment)(card =>
                    card.AddMarkupContent(8, "<p class=\"alt\"><a href=\"/admin\">Sign in</a></p>")));
                builder.CloseComponent();
            }

            return;
        }

        builder.OpenComponent<AdminLayout>(9);
        // The traffic table has six columns, so the layout is asked for its wide variant.
        builder.AddComponentParameter(10, "Wide", true);
        builder.AddAttribute(11, "ChildContent", (RenderFragment)RenderBody);
        builder.CloseComponent();
    }

    private void RenderBody(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(12, "<h1>Traffic</h1>\n        ");
        builder.AddMarkupContent(13, "<p class=\"srv-sub\">Inbound and outbound mail on this engine. Times are UTC.</p>\n        ");

        // GET keeps the window in the URL, so a filtered view can be reloaded or linked.
        builder.OpenElement(14, "form");
        builder.AddAttribute(15, "method", "get");
        builder.AddAttribute(16, "action", "/admin/traffic");
        builder.AddAttribute(17, "class", "traffic-filter");

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "srv-field");
        builder.AddMarkupContent(20, "<label for=\"from\">From</label>");
        builder.OpenElement(21, "input");
        builder.AddAttribute(22, "id", "from");
        builder.AddAttribute(23, "name", "from");
        builder.AddAttribute(24, "type", "datetime-local");
        builder.AddAttribute(25, "value", FromInput);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "srv-field");
        builder.AddMarkupContent(29, "<label for=\"to\">To</label>");
        builder.OpenElement(30, "input");
        builder.AddAttribute(31, "id", "to");
        builder.AddAttribute(32, "name", "to");
        builder.AddAttribute(33, "type", "datetime-local");
        builder.AddAttribute(34, "value", ToInput);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(36, "<div class=\"srv-actions\"><button class=\"srv-btn primary\" type=\"submit\">Apply</button></div>");
        builder.CloseElement();

        builder.OpenElement(38, "table");
        builder.AddMarkupContent(39, "<thead><tr><th>Direction</th><th>From</th><th>To</th><th>Subject</th><th>Status</th><th>Created</th></tr></thead>");
        builder.OpenElement(40, "tbody");
        // An empty window renders one placeholder row spanning all six columns.
        if (Rows.Count == 0)
        {
            builder.AddMarkupContent(41, "<tr><td colspan=\"6\">No mail in this window.</td></tr>");
        }
        else
        {
            foreach (var row in Rows)
            {
                builder.OpenElement(42, "tr");

                builder.OpenElement(43, "td");
                builder.AddContent(44, row.Direction);
                builder.CloseElement();

                builder.OpenElement(46, "td");
                builder.AddAttribute(47, "class", "mono");
                builder.AddContent(48, row.From);
                builder.CloseElement();

                builder.OpenElement(50, "td");
                builder.AddAttribute(51, "class", "mono");
                builder.AddContent(52, row.To);
                builder.CloseElement();

                builder.OpenElement(54, "td");
                builder.AddContent(55, row.Subject);
                builder.CloseElement();

                builder.OpenElement(57, "td");
                builder.AddAttribute(58, "class", "mono");
                builder.AddContent(59, row.Status);
                builder.CloseElement();

                builder.OpenElement(61, "td");
                builder.AddAttribute(62, "class", "mono");
                // CreatedUtc is rendered as the row supplies it, with no formatting applied here.
                builder.AddContent(63, row.CreatedUtc);
                builder.CloseElement();

                builder.CloseElement();
            }
        }

        builder.CloseElement();
        builder.CloseElement();
    }
}
