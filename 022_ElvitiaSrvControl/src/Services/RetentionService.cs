/*
 * Runs an hourly pruning loop for the host's lifetime. Each pass computes both cutoffs from one
 * UTC timestamp, prunes analytics and logs, and logs a line only when something was removed. A
 * failed pass is logged and retried an hour later, while cancellation ends the loop.
 */
using Elvitia.Srv.Data;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Elvitia.Srv.Control.Services;

/// <summary>
/// Drops analytics minute buckets and log lines older than their retention
/// windows.
///
/// Kept separate from <see cref="BootstrapService"/>: pruning is periodic
/// and its failure is not initialisation's problem.
/// </summary>
public sealed class RetentionService : BackgroundService
{
    private readonly ISrvStore _store;
    private readonly ControlOptions _options;
    private readonly ILogger<RetentionService> _logger;

    public RetentionService(ISrvStore store, ControlOptions options, ILogger<RetentionService> logger)
    {
        _store = store;
        _options = options;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // One timestamp feeds both cutoffs, so both windows are measured from the same
                // instant; at 12:00 with a two-hour MinuteRetention, 10:00 is passed as the
                // analytics cutoff.
                var now = DateTimeOffset.UtcNow;
                var removed = await _store.Analytics.PruneAsync(now - _options.MinuteRetention, stoppingToken).ConfigureAwait(false);
                var removedLogs = await _store.Logs.PruneAsync(now - _options.LogRetention, stoppingToken).ConfigureAwait(false);
                if (removed > 0 || removedLogs > 0)
                {
                    _logger.LogInformation("Retention removed {Buckets} minute bucket(s) and {Logs} log line(s).", removed, removedLogs);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The filter lets cancellation escape during a pass, so shutdown is not logged as
                // a failure.
                _logger.LogError(ex, "Retention pass failed; will retry.");
            }

            // Hourly is ample.
            try
            {
                await Task.Delay(TimeSpan.FromHours(1), stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Shutdown during the wait ends the loop quietly instead of throwing.
                break;
            }
        }
    }
}
