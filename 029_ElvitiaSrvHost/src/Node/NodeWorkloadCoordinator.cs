using Elvitia.Srv.Abstractions.Config;
using Elvitia.Srv.Abstractions.Control;
using Elvitia.Srv.Abstractions.Sites;

namespace Elvitia.Srv.Host.Node;

/// <summary>
/// Hands each site of the configuration to its handler and collects how each is doing, for the
/// heartbeat. Reconciles run one at a time.
/// </summary>
public sealed class NodeWorkloadCoordinator(SrvRuntime runtime, SiteHandlerRegistry handlers, ILogger<NodeWorkloadCoordinator> logger)
{
    /// <summary>
    /// One permit, so a reconcile and a restart never overlap, and neither do two of either.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>The sites of <paramref name="snapshot"/> this node runs.</summary>
    internal IEnumerable<Site> SitesHere(ConfigSnapshot snapshot) =>
        snapshot.Sites.Where(site => SitePin.AppliesTo(site, runtime.NodeId));

    public async Task ReconcileAsync(ConfigSnapshot snapshot, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Sites no handler claims fall under a null key that the loop below never reads, so
            // they are never reconciled.
            var here = SitesHere(snapshot).ToLookup(handlers.For);
            // Every handler is called, even with an empty list, so one whose sites have all left
            // this node still hears about it.
            foreach (var handler in handlers.Handlers)
            {
                var mine = here[handler].ToList();
                // A failing handler is logged and the rest still run. Cancellation is not caught
                // and ends the whole pass.
                try
                {
                    await handler.ReconcileAsync(mine, snapshot, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    logger.LogError(ex, "{Handler} could not reconcile configuration v{Version}.", handler.GetType().Name, snapshot.Version);
                }
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task RestartAsync(string siteId, CancellationToken cancellationToken)
    {
        // Unknown ids and sites no handler claims are ignored without an error.
        var site = runtime.Snapshot.Sites.FirstOrDefault(s => string.Equals(s.Id, siteId, StringComparison.Ordinal));
        if (site is null || handlers.For(site) is not { } handler)
        {
            return;
        }
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await handler.RestartAsync(site, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Every site this node runs, as its handler sees it.</summary>
    public IReadOnlyList<SiteRuntimeStatus> Describe()
    {
        // Not gated, so it may report while a reconcile is under way.
        var result = new List<SiteRuntimeStatus>();
        foreach (var site in SitesHere(runtime.Snapshot))
        {
            result.Add(handlers.For(site)?.Describe(site)
                ?? new SiteRuntimeStatus { SiteId = site.Id, Phase = WorkloadPhase.Failed, LastError = "No handler serves this kind of site." });
        }
        return result;
    }
}
