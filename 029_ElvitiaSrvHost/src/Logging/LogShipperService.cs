using System.Net.Http.Json;
using Elvitia.Srv.Abstractions.Json;
using Elvitia.Srv.Abstractions.Nodes;

namespace Elvitia.Srv.Host.Logging;

/// <summary>
/// Ships <see cref="HostLogBuffer"/> toward the log store: a worker to its lead
/// (<c>POST /control/logs</c>), a lead to its control plane (<c>POST api/v1/logs</c>). With neither
/// configured the entries stay in the bounded buffer.
/// </summary>
public sealed class LogShipperService(
    SrvOptions options, SrvRuntime runtime, HostLogBuffer buffer, IHttpClientFactory factory, ILogger<LogShipperService> logger) : BackgroundService
{
    private const int BatchSize = 500;
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(2);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // A worker (Node role) ships to its lead; any other role ships to the control plane.
        var (client, path) = options.Role == NodeRole.Node
            ? (factory.CreateClient("lead"), "control/logs")
            : (factory.CreateClient("control-plane"), "api/v1/logs");
        // With no endpoint for the chosen route, the service ends and entries stay in the bounded
        // buffer.
        if (client.BaseAddress is null)
        {
            return;
        }
        using var timer = new PeriodicTimer(Interval);
        while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
        {
            // At most 500 entries per request; at one tick every 2 s, that drains up to 250
            // entries a second.
            var batch = buffer.Drain(BatchSize);
            if (batch.Count == 0)
            {
                continue;
            }
            try
            {
                // The path has no leading slash, so it resolves under the client's BaseAddress.
                using var request = new HttpRequestMessage(HttpMethod.Post, path)
                {
                    Content = JsonContent.Create(batch, SrvJsonContext.Default.IReadOnlyListLogEntry),
                };
                request.Headers.Add("X-Srv-Node", runtime.NodeId);
                using var response = await client.SendAsync(request, stoppingToken).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    logger.LogDebug("Log batch answered {Status}; keeping it for the next pass.", (int)response.StatusCode);
                    // A failed batch is put back for the next tick; while the target keeps
                    // failing, the buffer's bound drops the oldest entries.
                    buffer.Requeue(batch);
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                logger.LogDebug("Could not ship logs: {Message}", ex.Message);
                buffer.Requeue(batch);
            }
        }
    }
}
