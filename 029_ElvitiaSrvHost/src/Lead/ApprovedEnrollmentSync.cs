/*
 * Fetches the control plane's enrollment list over HTTP, keeps only the ids whose status is
 * Approved, and passes them to the node registry. When no control-plane endpoint is configured, a
 * non-success status or a null body comes back, or the request or parse fails, it returns without
 * calling the registry, so the current admission set stays unchanged.
 */
using System.Text.Json;
using Elvitia.Srv.Abstractions.Control;
using Elvitia.Srv.Abstractions.Json;
using Elvitia.Srv.Core.Membership;

namespace Elvitia.Srv.Host.Lead;

/// <summary>
/// Keeps the standalone lead's in-memory admission set current with the control plane's
/// durable enrollment state. Existing admitted nodes can reconnect across a lead restart
/// even if the approval push is delayed; brand-new nodes still need approval first.
/// </summary>
public sealed class ApprovedEnrollmentSync
{
    private readonly SrvOptions _options;
    private readonly NodeRegistry _registry;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<ApprovedEnrollmentSync> _logger;

    public ApprovedEnrollmentSync(
        SrvOptions options,
        NodeRegistry registry,
        IHttpClientFactory httpClientFactory,
        ILogger<ApprovedEnrollmentSync> logger)
    {
        _options = options;
        _registry = registry;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    public async Task RefreshAsync(CancellationToken cancellationToken)
    {
        // With no endpoint configured there is nothing to sync, so the registry is left as it is.
        if (_options.ControlPlaneEndpoint is null)
        {
            return;
        }

        try
        {
            var client = _httpClientFactory.CreateClient("control-plane");
            using var response = await client.GetAsync("api/v1/nodes/enrollments", cancellationToken).ConfigureAwait(false);
            // A failed status is logged and skipped rather than treated as an empty list, so nodes
            // already admitted are not dropped.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning(
                    "Could not refresh approved enrollments from the control plane: HTTP {Status}.",
                    (int)response.StatusCode);
                return;
            }

            var enrollments = await response.Content.ReadFromJsonAsync(
                SrvJsonContext.Default.IReadOnlyListNodeEnrollment,
                cancellationToken).ConfigureAwait(false);
            if (enrollments is null)
            {
                return;
            }

            // Pending or other statuses are filtered out; for example, five enrollments with two
            // approved produce two ids.
            var approved = enrollments
                .Where(item => item.Status == NodeEnrollmentStatus.Approved)
                .Select(item => item.Id)
                .ToArray();
            _registry.ApplyApprovedEnrollments(approved);
            _logger.LogInformation("Lead now admits {Count} approved enrollment(s).", approved.Length);
        }
        catch (Exception exception) when (
            exception is HttpRequestException or TaskCanceledException or JsonException)
        {
            // A cancelled token or client timeout surfaces as TaskCanceledException and is logged
            // here instead of propagating; other exception types still escape.
            _logger.LogWarning(exception, "Could not refresh approved enrollments from the control plane.");
        }
    }
}
