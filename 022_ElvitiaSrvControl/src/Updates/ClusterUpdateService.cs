using Elvitia.Srv.Abstractions;
using Elvitia.Srv.Abstractions.Admin;
using Elvitia.Srv.Abstractions.Api;
using Elvitia.Srv.Data;
using Microsoft.Extensions.Logging;

namespace Elvitia.Srv.Control.Updates;

/// <summary>
/// The cluster's update state: asks the <see cref="ReleaseSource"/> for the newest release and
/// records it in the <see cref="UpdateCache"/>, from where the data plane pulls it.
/// </summary>
public sealed class ClusterUpdateService
{
    private readonly ReleaseSource _source;
    private readonly UpdateCache _cache;
    private readonly UpdatePulse _pulse;
    private readonly UpdateOptions _options;
    private readonly ISrvStore _store;
    private readonly ILogger<ClusterUpdateService> _logger;

    public ClusterUpdateService(ReleaseSource source, UpdateCache cache, UpdatePulse pulse, UpdateOptions options,
        ISrvStore store, ILogger<ClusterUpdateService> logger)
    {
        _source = source;
        _cache = cache;
        _pulse = pulse;
        _options = options;
        _store = store;
        _logger = logger;
    }

    public Task<ClusterUpdateStatus> StatusAsync(CancellationToken cancellationToken) =>
        Task.FromResult(new ClusterUpdateStatus
        {
            Running = SrvVersion.Current,
            Advertised = _cache.Current?.Version,
            Repository = _options.Repository ?? "",
        });

    /// <summary>One check against the source; a newer release becomes current and wakes the appliers.</summary>
    public async Task CheckAsync(CancellationToken cancellationToken)
    {
        var latest = await _source.LatestAsync(cancellationToken).ConfigureAwait(false);
        if (latest is null) return;
        if (_cache.SetCurrent(latest))
        {
            _logger.LogInformation("Release {Version} is now the cluster's update target.", latest.Version);
            _pulse.Raise();
        }
    }

    /// <summary>Checks now instead of at the next tick, and audits who asked.</summary>
    public async Task<ClusterUpdateStatus> ForceAsync(Principal principal, CancellationToken cancellationToken)
    {
        await CheckAsync(cancellationToken).ConfigureAwait(false);
        await Api.ApiHelpers.AuditAsync(_store, principal, "updates.check", cancellationToken: cancellationToken).ConfigureAwait(false);
        return await StatusAsync(cancellationToken).ConfigureAwait(false);
    }
}
