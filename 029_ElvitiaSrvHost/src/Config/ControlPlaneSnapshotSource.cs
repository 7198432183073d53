using System.Net;
using System.Net.Http.Json;
using Elvitia.Srv.Abstractions.Config;
using Elvitia.Srv.Abstractions.Json;
using Microsoft.Extensions.Logging;

namespace Elvitia.Srv.Host.Config;

/// <summary>
/// Fetches the node's configuration over its control-plane connection to a lead.
/// </summary>
/// <remarks>
/// <para>
/// GET <c>{path}?since=N</c> answers whether the catalog has moved past N. The path is
/// relative so the client's base address is the only place the lead's URL appears.
/// </para>
/// <para>
/// Failures — refusals, timeouts, non-success statuses, unreadable JSON — are logged and
/// nothing is returned, so the last good snapshot is kept: a dead control plane must not
/// take serving down with it. Not-modified is normal and stays quiet.
/// </para>
/// </remarks>
public sealed class ControlPlaneSnapshotSource(
    HttpClient client, string path, ILogger<ControlPlaneSnapshotSource> logger) : ISnapshotSource
{
    /// <summary>Not a snapshot: the control plane's own catalog, at its own path.</summary>
    public const string ControlPlanePath = "api/v1/config";

    /// <summary>A lead's snapshot, under the control route above.</summary>
    public const string LeadPath = "control/config";

    public async Task<ConfigSnapshot?> FetchAsync(long knownVersion, CancellationToken cancellationToken)
    {
        try
        {
            // Passing the known version lets the lead answer 304 when nothing has changed.
            using var response = await client.GetAsync($"{path}?since={knownVersion}", cancellationToken).ConfigureAwait(false);
            if (response.StatusCode is HttpStatusCode.NotModified)
            {
                return null; // already current
            }

            // Any other non-success status throws HttpRequestException and is handled below.
            response.EnsureSuccessStatusCode();
            var snapshot = await response.Content
                .ReadFromJsonAsync(SrvJsonContext.Default.ConfigSnapshot, cancellationToken)
                .ConfigureAwait(false);
            // A body of JSON null yields null, which the caller treats the same as not-modified.
            return snapshot;
        }
        catch (Exception exception) when (
            exception is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            // HttpClient timeouts surface as TaskCanceledException, which is why it is caught
            // alongside the request and JSON failures.
            logger.LogWarning(exception, "Could not fetch configuration from the control plane; keeping current config.");
            return null;
        }
    }
}
