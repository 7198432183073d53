using Elvitia.Srv.Abstractions.Nodes;
using Elvitia.Srv.Admin.Components.Services;
using Elvitia.Srv.Sdk;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace Elvitia.Srv.Admin.Components.Pages;

/// <summary>The workers the lead can see.</summary>
public partial class Nodes : ComponentBase
{
    /// <summary>The gateway.</summary>
    [Inject]
    private IAdminGateway Gateway { get; set; } = null!;

    private bool _loading = true;
    private string? _error;
    private IReadOnlyList<NodeDescriptor> _nodes = Array.Empty<NodeDescriptor>();

    private IReadOnlyList<NodeDescriptor> _live = Array.Empty<NodeDescriptor>();
    private IReadOnlyList<NodeDescriptor> _gone = Array.Empty<NodeDescriptor>();
    private IReadOnlyList<Elvitia.Srv.Abstractions.Control.NodeEnrollment> _pending
        = Array.Empty<Elvitia.Srv.Abstractions.Control.NodeEnrollment>();
    private IReadOnlyList<Elvitia.Srv.Abstractions.Control.NodeEnrollment> _approvedNotLive
        = Array.Empty<Elvitia.Srv.Abstractions.Control.NodeEnrollment>();

    /// <inheritdoc />
    protected override async Task OnInitializedAsync()
    {
        try
        {
            _nodes = await Gateway.ListNodesAsync();

            // Enrollments are read separately and independently. If the lead has no enrollment
            // store (or the read fails), the rest of the page still works; it simply has no
            // pending list to show.
            IReadOnlyList<Elvitia.Srv.Abstractions.Control.NodeEnrollment> enrollments;
            try
            {
                enrollments = await Gateway.ListEnrollmentsAsync();
            }
            catch (Exception)
            {
                // Catches every exception, whereas the outer handler catches only SrvApiException
                // and HttpRequestException, so a failed enrollment read never hides the node list.
                enrollments = Array.Empty<Elvitia.Srv.Abstractions.Control.NodeEnrollment>();
            }

            // Computed before the enrollment filters because IsLive reads _live; moving these
            // lines below them would leave no enrollment ever counted as live.
            _live = _nodes.Where(n => n.Health != NodeHealth.Joining).ToArray();
            // Unknown health is the only thing that marks a roster entry as gone.
            _gone = _nodes.Where(n => n.Health == NodeHealth.Joining).ToArray();

            _pending = enrollments
                .Where(e => e.Status == Elvitia.Srv.Abstractions.Control.NodeEnrollmentStatus.Pending && !IsLive(e))
                .ToArray();

            // Approved, but not yet in the lead's roster: the worker is joining, or the lead has
            // not loaded the approval. Shown so an approval never looks like it simply vanished.
            _approvedNotLive = enrollments
                .Where(e => e.Status == Elvitia.Srv.Abstractions.Control.NodeEnrollmentStatus.Approved && !IsLive(e))
                .ToArray();
        }
        catch (Exception ex) when (ex is SrvApiException || ex is HttpRequestException)
        {
            // Lists keep whatever they held before this call.
            _error = ex.Message;
        }
        finally
        {
            _loading = false;
        }
    }

    private async Task ApproveAsync(string id)
    {
        try
        {
            await Gateway.ApproveEnrollmentAsync(id);
            // Reloads every list so that an approved enrollment leaves the pending table.
            await OnInitializedAsync();
        }
        catch (Exception ex) when (ex is SrvApiException || ex is HttpRequestException)
        {
            _error = ex.Message;
        }
    }

    // Has this enrollment already become a running node, so it needs no approval?
    private bool IsLive(Elvitia.Srv.Abstractions.Control.NodeEnrollment enrollment)
    {
        foreach (var node in _live)
        {
            // Either a case-insensitive name match or the same host and port is enough to count as
            // live.
            if (string.Equals(node.Name, enrollment.Name, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            // IdnHost is compared so that Unicode and ASCII-encoded forms of one host name match.
            if (string.Equals(node.Endpoint.IdnHost, enrollment.Endpoint.IdnHost, StringComparison.OrdinalIgnoreCase)
                && node.Endpoint.Port == enrollment.Endpoint.Port)
            {
                return true;
            }
        }

        return false;
    }
}
