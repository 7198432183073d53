using Elvitia.Srv.Abstractions.Config;
using Elvitia.Srv.Abstractions.Control;
using Elvitia.Srv.Abstractions.Sites;

namespace Elvitia.Srv.Host.Node;

/// <summary>
/// Serves one kind of workload on the node port and keeps its sites' runtime (processes, ports)
/// in step with configuration.
/// </summary>
public interface ISiteHandler
{
    /// <summary>Whether this handler serves <paramref name="site"/>; the first handler that claims a site serves it.</summary>
    bool CanHandle(Site site);

    /// <summary>Answers one request for <paramref name="site"/>.</summary>
    Task HandleAsync(HttpContext context, Site site);

    /// <summary>Brings this handler's sites to what <paramref name="snapshot"/> asks: starts, restarts, stops.</summary>
    Task ReconcileAsync(IReadOnlyList<Site> sites, ConfigSnapshot snapshot, CancellationToken cancellationToken);

    /// <summary>Restarts one site (new bundle, operator command).</summary>
    Task RestartAsync(Site site, CancellationToken cancellationToken);

    /// <summary>How <paramref name="site"/> is doing on this node.</summary>
    SiteRuntimeStatus Describe(Site site);
}
