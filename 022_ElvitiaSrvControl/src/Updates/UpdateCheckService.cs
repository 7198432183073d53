using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Elvitia.Srv.Control.Updates;

/// <summary>Asks the release source for the newest release every <see cref="UpdateOptions.CheckInterval"/>; idle when no source is configured.</summary>
public sealed class UpdateCheckService(ClusterUpdateService updates, UpdateOptions options, ILogger<UpdateCheckService> logger)
    : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!options.IsConfigured || !options.Enabled)
        {
            logger.LogInformation("No release source configured (Updates:Server, Updates:Repository); update checks are off.");
            return;
        }
        using var timer = new PeriodicTimer(options.CheckInterval);
        do
        {
            try
            {
                await updates.CheckAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                logger.LogWarning(exception, "Update check failed; will retry.");
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false));
    }
}
