using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Zaltaria.Core.Config;

namespace Zaltaria.Host.Orc;

/// <summary>
/// Switches Brabevex inference to a sidecar engine once one is installed under
/// <c>brabevex-engine/&lt;version&gt;</c> with <c>current.txt</c> naming it. Engines are published on
/// an outside feed that this host does not reach; without an installed engine the in-process brain
/// keeps serving.
/// </summary>
public sealed class BrabevexEngineUpdater : BackgroundService
{
    public static readonly TimeSpan Interval = TimeSpan.FromMinutes(15);

    private readonly BrabevexInferenceService _brabevex;
    private readonly ZaltariaPaths _paths;
    private readonly ILogger<BrabevexEngineUpdater> _log;
    private bool _reportedNone;

    public BrabevexEngineUpdater(BrabevexInferenceService brabevex, ZaltariaPaths paths, ILogger<BrabevexEngineUpdater> log)
    {
        _brabevex = brabevex;
        _paths = paths;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await Task.Yield();
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var pointer = Path.Combine(_paths.BrabevexEngineDir, "current.txt");
                var version = File.Exists(pointer) ? (await File.ReadAllTextAsync(pointer, stoppingToken).ConfigureAwait(false)).Trim() : null;
                if (string.IsNullOrEmpty(version))
                {
                    if (!_reportedNone)
                    {
                        _log.LogInformation("No Brabevex engine installed under {Dir}; the in-process brain serves inference.", _paths.BrabevexEngineDir);
                        _reportedNone = true;
                    }
                }
                // A swap put off while inference is busy, or a sidecar that failed to start, is tried again on the next check.
                else if (!string.Equals(version, _brabevex.SidecarVersion, StringComparison.Ordinal))
                {
                    await _brabevex.ApplyDownloadedRuntimeAsync(stoppingToken).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                _log.LogWarning("Brabevex engine check failed: {Error}", ex.GetBaseException().Message);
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
