using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Zaltaria.Host;

/// <summary>
/// The running brain checks the release feed for a newer <c>zaltaria-v*</c> release (via
/// Velopack) and, **only when allowed**, drains sessions and swaps to it. The gate is the user's
/// <c>auto-update</c> preference (default **on**).
///
/// Runs as a hosted service. Safe to leave on a dev box: the update check reports "not installed"
/// when the app isn't a packaged install.
/// </summary>
public sealed class HostAutoUpdateService : BackgroundService
{
    /// <summary>How often to check the feed.</summary>
    public static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(15);

    /// <summary>Delay the first check so a fresh start / just-applied update isn't hammered.</summary>
    private static readonly TimeSpan FirstDelay = TimeSpan.FromMinutes(1);

    private readonly HostUpdateService _updates;
    private readonly IHost _host;
    private readonly ILogger<HostAutoUpdateService> _log;

    public HostAutoUpdateService(HostUpdateService updates, IHost host, ILogger<HostAutoUpdateService> log)
    {
        _updates = updates;
        _host = host;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Cancellation during the first delay ends the service before any check runs.
        try { await Task.Delay(FirstDelay, stoppingToken).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }

        // The preference is re-read every cycle, so toggling it takes effect at the next poll
        // without a restart.
        while (!stoppingToken.IsCancellationRequested)
        {
            if (_updates.AutoEnabled)
                await TickAsync(stoppingToken).ConfigureAwait(false);

            // A stop request during the wait ends the loop instead of throwing out of
            // ExecuteAsync.
            try { await Task.Delay(PollInterval, stoppingToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task TickAsync(CancellationToken ct)
    {
        try
        {
            // Draining is bounded to 20 seconds, so a stuck shutdown cannot hold back the swap
            // forever.
            var result = await _updates.CheckAndApplyAsync(
                drainHost: () => _host.StopAsync(TimeSpan.FromSeconds(20)),
                status: msg => _log.LogInformation("Auto-update: {Status}", msg),
                ct: ct).ConfigureAwait(false);

            // "applied" exits the process; the routine outcomes are not logged again.
            if (result != "applied" && result != "up_to_date" && result != "not_installed"
                && result != "busy" && result != "no_feed")
                _log.LogInformation("Auto-update check: {Result}", result);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex) { _log.LogWarning(ex, "Auto-update poll failed."); }
    }
}
