using Elvitia.Srv.Core.Analytics;

namespace Elvitia.Srv.Host.Analytics;

/// <summary>
/// Sends this node's sealed analytics segments to the control plane (<c>POST api/v1/analytics</c>,
/// the segment file as the body) and deletes each one the control plane has taken. Without a
/// control plane the segments stay on disk, within the store's backlog cap.
/// </summary>
public sealed class AnalyticsShipperService(
    SegmentStore store, SrvRuntime runtime, IHttpClientFactory factory, ILogger<AnalyticsShipperService> logger) : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(15);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var client = factory.CreateClient("control-plane");
        if (client.BaseAddress is null)
        {
            return;
        }
        using var timer = new PeriodicTimer(Interval);
        while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
        {
            foreach (var segment in store.ListSealed())
            {
                try
                {
                    await using var file = File.OpenRead(segment.Path);
                    using var request = new HttpRequestMessage(HttpMethod.Post, "api/v1/analytics") { Content = new StreamContent(file) };
                    request.Headers.Add("X-Srv-Node", runtime.NodeId);
                    using var response = await client.SendAsync(request, stoppingToken).ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        // Kept for the next pass; a 4xx for one segment should not hold up the rest.
                        logger.LogDebug("Segment {Segment} answered {Status}.", segment.Id, (int)response.StatusCode);
                        continue;
                    }
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
                {
                    logger.LogDebug("Could not ship analytics: {Message}", ex.Message);
                    break;
                }
                store.Delete(segment.Id);
            }
        }
    }
}
