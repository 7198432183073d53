/*
 * Blazor page that joins a new worker in one pass: on first load it asks the admin gateway who is
 * signed in and sends an anonymous browser to sign-in. It then requires the ManageNodes
 * permission, fetches the enrollment named by the route Id, and approves it if it is not already
 * approved. OnInitializedAsync only sets the fields _redirecting, _error and _enrollment, and
 * BuildRenderTree shows the first state that applies in that order. Gateway failures of the two
 * caught exception types become the on-page message rather than an unhandled error.
 */
using Elvitia.Srv.Abstractions.Admin;
using Elvitia.Srv.Abstractions.Control;
using Elvitia.Srv.Admin.Components.Services;
using Elvitia.Srv.Sdk;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Elvitia.Srv.Admin.Components.Pages;

/// <summary>
/// A friendly one-click join page for a new worker. This page ensures admin sign-in,
/// requires <see cref="Permission.ManageNodes"/>, approves the enrollment,
/// and lets the worker's first poll finish the join.
/// </summary>
[Route("/enroll/{Id}")]
public class Enroll : ComponentBase
{
    /// <summary>
    /// Route segment; passed unchanged to the gateway calls and embedded in the sign-in return
    /// path.
    /// </summary>
    [Parameter] public string Id { get; set; } = "";

    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private IAdminGateway Gateway { get; set; } = null!;

    /// <summary>
    /// Set just before the forced navigation, so any render in the meantime shows the sign-in hint
    /// instead of "Looking up this worker…".
    /// </summary>
    private bool _redirecting;
    private string? _error;
    private NodeEnrollment? _enrollment;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Add worker — Srv")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.AddMarkupContent(4, "<h1>Add this worker</h1>");

        if (_redirecting)
        {
            builder.AddMarkupContent(5, "<p class=\"srv-sub\">Sign in to add this machine to the cluster.</p>");
            return;
        }

        // Must come before the null-enrollment check: _enrollment also stays null after a failure,
        // and without this order the page would show the lookup text forever.
        if (!string.IsNullOrWhiteSpace(_error))
        {
            builder.OpenElement(6, "p");
            builder.AddAttribute(7, "class", "srv-sub");
            builder.AddAttribute(8, "style", "color:#b42318");
            builder.AddContent(9, _error);
            builder.CloseElement();
            builder.AddMarkupContent(10, "\n    ");
            builder.AddMarkupContent(11, "<a class=\"srv-btn\" href=\"nodes\">Nodes</a>");
            return;
        }

        if (_enrollment is null)
        {
            builder.AddMarkupContent(12, "<p class=\"srv-sub\">Looking up this worker…</p>");
            return;
        }

        builder.OpenElement(13, "p");
        builder.AddAttribute(14, "class", "srv-sub");
        builder.OpenElement(15, "span");
        builder.AddAttribute(16, "class", "mono");
        builder.AddContent(17, _enrollment.Name);
        builder.CloseElement();
        builder.AddMarkupContent(18, "\n        at ");
        builder.OpenElement(19, "span");
        builder.AddAttribute(20, "class", "mono");
        builder.AddContent(21, (object?)_enrollment.Endpoint);
        builder.CloseElement();
        // Reflects the record after the approval attempt, because ApproveEnrollmentAsync's result
        // replaces the fetched one.
        if (_enrollment.Status == NodeEnrollmentStatus.Approved)
            builder.AddContent(22, " is approved and should appear on Nodes (refresh if the join is still in flight).");
        else
            builder.AddContent(23, " is waiting to join.");
        builder.CloseElement();
        builder.AddMarkupContent(24, "\n    ");
        builder.AddMarkupContent(25, "<a class=\"srv-btn primary\" href=\"nodes\">View nodes</a>");
    }

    protected override async Task OnInitializedAsync()
    {
        Principal? me;
        try { me = await Gateway.WhoAmIAsync(); }
        catch (Exception ex) when (ex is SrvApiException or HttpRequestException)
        {
            _error = ex.Message;
            return;
        }

        if (me is null)
        {
            // Only a gateway that reports browser sign-in support gets the redirect; otherwise the
            // page stops with a message.
            if (!Gateway.SupportsBrowserSignIn)
            {
                _error = "Sign in to the admin site from a browser to add this worker.";
                return;
            }

            _redirecting = true;
            // The return path is escaped as one query value; for Id "abc" the target is
            // "signin?return=enroll%2Fabc". forceLoad makes the browser do a full page load
            // instead of in-app routing.
            Nav.NavigateTo("signin?return=" + Uri.EscapeDataString("enroll/" + Id), forceLoad: true);
            return;
        }

        if (!me.Can(Permission.ManageNodes))
        {
            _error = "Your account cannot add workers.";
            return;
        }

        try
        {
            _enrollment = await Gateway.GetEnrollmentAsync(Id);
            if (_enrollment is null)
            {
                _error = "This worker is not known yet. Wait a few seconds and refresh.";
                return;
            }

            // Approving only when not yet approved means revisiting the page does not call approve
            // again; the returned enrollment is what gets rendered.
            if (_enrollment.Status != NodeEnrollmentStatus.Approved)
                _enrollment = await Gateway.ApproveEnrollmentAsync(Id);
        }
        catch (Exception ex) when (ex is SrvApiException or HttpRequestException)
        {
            _error = ex.Message;
        }
    }
}
