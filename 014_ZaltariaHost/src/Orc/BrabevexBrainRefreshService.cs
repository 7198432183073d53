using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Zaltaria.Host.Orc;

/// <summary>
/// Loads the Brabevex brain once the host runs, then pulls the public snapshot every
/// <see cref="Interval" />. The snapshot comes from the public Brabevex web service; when it cannot
/// be reached the failure is logged and the local brain stays in use.
/// </summary>
public sealed class BrabevexBrainRefreshService : BackgroundService
{
    /// <summary>Same period as the backend's own snapshot refresh default.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromMinutes(15);

    private readonly BrabevexInferenceService _brabevex;
    private readonly ILogger<BrabevexBrainRefreshService> _log;

    public BrabevexBrainRefreshService(BrabevexInferenceService brabevex, ILogger<BrabevexBrainRefreshService> log)
    {
        _brabevex = brabevex;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Yield first, so host start is not held up by the brain load.
        await Task.Yield();
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await _brabevex.RefreshPublicSnapshotAsync(stoppingToken).ConfigureAwait(false);
                _log.LogInformation("Brabevex public snapshot refreshed.");
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                _log.LogWarning("Brabevex public snapshot refresh failed ({Error}); the brain stays local.", ex.GetBaseException().Message);
            }

            try
            {
                await Task.Delay(Interval, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }
}
