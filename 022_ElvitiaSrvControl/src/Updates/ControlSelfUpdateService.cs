using Elvitia.Srv.Abstractions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Elvitia.Srv.Control.Updates;

/// <summary>
/// When the cluster's update target is newer than this control plane, stages it through the
/// <see cref="ControlUpdateApplier"/>. Wakes on the <see cref="UpdatePulse"/>.
/// </summary>
public sealed class ControlSelfUpdateService(UpdateCache cache, UpdatePulse pulse, ControlUpdateApplier applier,
    UpdateOptions options, ILogger<ControlSelfUpdateService> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Without configured updates the service ends at once and never stages anything.
        if (!options.IsConfigured) return;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // The wait comes before each look, so nothing is staged until a pulse arrives or
                // the wait elapses.
                await pulse.WaitAsync(options.CheckInterval, stoppingToken).ConfigureAwait(false);
                var target = cache.Current?.Version;
                // Only a strictly newer target is staged. Equal or older ones are ignored.
                if (target is not null && SrvVersion.IsNewer(target, SrvVersion.Current))
                {
                    var staged = await applier.StageAsync(target, stoppingToken).ConfigureAwait(false);
                    // Null means the release has no archive for this runtime, and nothing is
                    // logged.
                    if (staged is not null)
                        logger.LogInformation("Control plane {Version} is staged; restart the service to run it.", target);
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception exception)
            {
                // Other failures are logged and the loop returns to the wait.
                logger.LogWarning(exception, "Control self-update failed; will retry.");
            }
        }
    }
}
