using System.Net.Http.Json;
using Elvitia.Srv.Abstractions.Json;
using Elvitia.Srv.Core.Membership;

namespace Elvitia.Srv.Host.Lead;

/// <summary>
/// A lead reports its members to the control plane (<c>POST api/v1/nodes/report</c>) and adopts the
/// runtime ids the control plane assigns them, so analytics from every node name the same ids.
/// </summary>
public sealed class NodeReportService(
    SrvOptions options, NodeRegistry registry, IHttpClientFactory factory, ILogger<NodeReportService> logger) : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(10);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var client = factory.CreateClient("control-plane");
        if (!options.IsLead || client.BaseAddress is null)
        {
            return;
        }
        using var timer = new PeriodicTimer(Interval);
        // do/while, so the first report goes out at start instead of after the first 10 s tick.
        do
        {
            var nodes = registry.Describe();
            if (nodes.Count == 0)
            {
                // In a do/while, continue jumps to the condition, so an empty registry still waits
                // for the next tick.
                continue;
            }
            // Network, timeout and bad-JSON failures are logged at debug and retried on the next
            // tick.
            try
            {
                using var response = await client.PostAsJsonAsync("api/v1/nodes/report", nodes, SrvJsonContext.Default.IReadOnlyListNodeDescriptor, stoppingToken).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    logger.LogDebug("Node report answered {Status}.", (int)response.StatusCode);
                    continue;
                }
                var roster = await response.Content.ReadFromJsonAsync(SrvJsonContext.Default.NodeRosterResponse, stoppingToken).ConfigureAwait(false);
                // Ids are adopted only from a successful reply, and an empty alias list changes
                // nothing.
                if (roster is not null && roster.Aliases.Count > 0)
                {
                    registry.AdoptRuntimeIds(roster.Aliases);
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
            {
                logger.LogDebug("Could not report nodes: {Message}", ex.Message);
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false));
    }
}
