using System.Runtime.InteropServices;
using Elvitia.Srv.Abstractions;
using Elvitia.Srv.Abstractions.Control;

namespace Elvitia.Srv.Host.Node;

/// <summary>
/// Stages each release before the node is asked to restart into it, so the restart does not
/// also have to wait for the download.
/// </summary>
public sealed class UpdatePrefetchService : BackgroundService
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(5);

    private readonly SrvRuntime _runtime;
    private readonly IUpdateSource _updates;
    private readonly IUpdateApplier _applier;
    private readonly UpdateWake _wake;
    private readonly ILogger<UpdatePrefetchService> _logger;

    public UpdatePrefetchService(
        SrvRuntime runtime, IUpdateSource updates, IUpdateApplier applier, UpdateWake wake,
        ILogger<UpdatePrefetchService> logger)
    {
        _runtime = runtime;
        _updates = updates;
        _applier = applier;
        _wake = wake;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Give the node a moment after start before the first look, unless a release is announced sooner.
        try
        {
            // A wake and a timeout both lead to the first look. Only cancellation ends the service
            // here.
            await _wake.WaitAsync(TimeSpan.FromSeconds(30), stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await PrefetchAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogDebug(ex, "Could not stage the next release ahead of time.");
            }

            // A release the lead announces now is staged now instead of up to five minutes later.
            try
            {
                await _wake.WaitAsync(PollInterval, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private async Task PrefetchAsync(CancellationToken cancellationToken)
    {
        var current = await _updates.CurrentAsync(cancellationToken).ConfigureAwait(false);
        // Only a release newer than the running build is staged. An announcement of the same or an
        // older version fetches nothing.
        if (current is null || !SrvVersion.IsNewer(current.Version, _runtime.BuildVersion))
        {
            return;
        }
        // This check is what stops a re-download every five minutes once a release is staged.
        if (_applier.FindStaged(current.Version) is not null)
        {
            return;
        }

        // await using closes the download and its response stream whether staging succeeds or not.
        await using var download = await _updates
            .OpenAsync(current.Version, RuntimeInformation.RuntimeIdentifier, cancellationToken)
            .ConfigureAwait(false);
        if (download is null)
        {
            return;
        }
        var staged = await _applier
            .StageAsync(download.Content, current.Version, download.Hash, cancellationToken)
            .ConfigureAwait(false);
        if (staged is not null)
        {
            _logger.LogInformation(
                "Release {Version} is staged and ready; this node will restart onto it when the lead says so.",
                current.Version);
        }
    }
}
