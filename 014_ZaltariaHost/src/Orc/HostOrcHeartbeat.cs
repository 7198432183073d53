using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Zaltaria.Host.Orc;

/// <summary>
/// Keeps the paired host's Orc client key fresh: every <see cref="HostClientKeyMint.RefreshAfter" />
/// it reissues the key from the enrollment's host secret. An unpaired host does nothing; a failed
/// call is logged and tried again on the next beat.
/// </summary>
public sealed class HostOrcHeartbeat : BackgroundService
{
    private readonly NodeEnrollmentStore _enrollments;
    private readonly HostClientKeyMint _mint;
    private readonly BrabevexOrcStatus _status;
    private readonly ILogger<HostOrcHeartbeat> _log;

    public HostOrcHeartbeat(NodeEnrollmentStore enrollments, HostClientKeyMint mint, BrabevexOrcStatus status, ILogger<HostOrcHeartbeat> log)
    {
        _enrollments = enrollments;
        _mint = mint;
        _status = status;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            var enr = _enrollments.LoadOrCreate();
            if (!string.IsNullOrWhiteSpace(enr.BrabevexHostId) && !string.IsNullOrWhiteSpace(enr.OrcHostSecret))
            {
                try
                {
                    await _mint.GetAsync(enr.BrabevexHostId, enr.BrabevexHostSecret, stoppingToken).ConfigureAwait(false);
                    _status.SetConnected(true);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    _status.SetConnected(false);
                    _log.LogWarning("Orc heartbeat failed: {Error}", ex.GetBaseException().Message);
                }
            }

            try
            {
                await Task.Delay(HostClientKeyMint.RefreshAfter, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }
}
