using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Elvitia.Srv.Core.Analytics;

/// <summary>
/// Hosts the analytics drain as a background service.
/// </summary>
/// <remarks>
/// The drain runs as a dedicated <see cref="Thread"/> rather than a <c>Task</c> so a stalled
/// disk cannot hold thread-pool workers and starve request handling, and so the thread can be
/// given <see cref="ThreadPriority.BelowNormal"/> to stay off the latency path.
/// </remarks>
public sealed class AnalyticsDrainService : BackgroundService
{
    private readonly AnalyticsDrainPump _pump;
    private readonly AnalyticsOptions _options;
    private readonly ILogger<AnalyticsDrainService> _logger;
    private Thread? _thread;

    /// <summary>
    /// Initializes a new instance of the <see cref="AnalyticsDrainService"/> class.
    /// </summary>
    /// <param name="pump">The pump to drive.</param>
    /// <param name="options">Drain tuning.</param>
    /// <param name="logger">Logger for I/O faults.</param>
    public AnalyticsDrainService(AnalyticsDrainPump pump, AnalyticsOptions options, ILogger<AnalyticsDrainService> logger)
    {
        _pump = pump;
        _options = options;
        _logger = logger;
    }

    /// <inheritdoc/>
    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _thread = new Thread(() => Run(stoppingToken))
        {
            IsBackground = true,
            Name = "srv-analytics-drain",
            Priority = ThreadPriority.BelowNormal,
        };

        _thread.Start();
        // The host gets a finished task straight away. The thread's lifetime is followed only
        // through the join in StopAsync.
        return Task.CompletedTask;
    }

    private void Run(CancellationToken stoppingToken)
    {
        TimeSpan idle = _options.IdleDelay;

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // A pass that drained anything loops at once to catch up, and only an empty pass
                // waits. The wait returns early once stop is requested.
                if (_pump.PumpOnce() == 0)
                {
                    stoppingToken.WaitHandle.WaitOne(idle);
                }
            }
            catch (IOException ex)
            {
                // A full volume or a vanished directory: log, pause briefly and retry.
                _logger.LogError(ex, "Analytics drain failed to write a segment. Retrying.");

                stoppingToken.WaitHandle.WaitOne(TimeSpan.FromSeconds(1));
            }
        }

        try
        {
            // Close out the open segment so the events recorded before shutdown are not lost.
            _pump.Complete();
        }
        catch (IOException ex)
        {
            _logger.LogWarning(ex, "Analytics drain could not seal its final segment; it will be recovered on restart.");
        }
    }

    /// <inheritdoc/>
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // The base StopAsync cancels stoppingToken, which ends the loop in Run; only then is the
        // thread joined. Because it is a background thread, one still running after the five
        // seconds does not keep the process alive.
        await base.StopAsync(cancellationToken).ConfigureAwait(false);

        // Give the final seal a chance to land without holding shutdown hostage to a slow disk.
        _thread?.Join(TimeSpan.FromSeconds(5));
    }
}
