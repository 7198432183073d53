using Elvitia.Srv.Abstractions.Config;
using Elvitia.Srv.Abstractions.Control;
using Elvitia.Srv.Abstractions.Sites;
using Elvitia.Srv.Host.Lead;

namespace Elvitia.Srv.Host.Node;

/// <summary>Forwards a reverse-proxy site's requests to its upstreams, in turn.</summary>
public sealed class ProxySiteHandler(RequestForwarder forwarder) : ISiteHandler
{
    /// <summary>
    /// One counter shared by every proxy site this handler serves.
    /// </summary>
    private int _next;

    public bool CanHandle(Site site) => site.Workload is ProxyWorkload;

    public async Task HandleAsync(HttpContext context, Site site)
    {
        var upstreams = ((ProxyWorkload)site.Workload).Upstreams;
        // The uint casts keep the index non-negative once the counter wraps. After int.MaxValue it
        // becomes int.MinValue, read as 2147483648, which picks index 2 of three upstreams. An
        // upstream that is not an absolute URI answers unavailable rather than moving on to the
        // next one.
        if (upstreams.Count == 0 || !Uri.TryCreate(upstreams[(int)((uint)Interlocked.Increment(ref _next) % (uint)upstreams.Count)], UriKind.Absolute, out var upstream))
        {
            NodePipeline.WriteSiteUnavailable(context);
            return;
        }
        NodePipeline.Answer(context, await forwarder.ForwardToAsync(context, upstream, site.Slug, site.Policy.RequestTimeout, context.RequestAborted).ConfigureAwait(false));
    }

    public Task ReconcileAsync(IReadOnlyList<Site> sites, ConfigSnapshot snapshot, CancellationToken cancellationToken) => Task.CompletedTask;

    public Task RestartAsync(Site site, CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// Always one desired instance, ready unless the site is stopped.
    /// </summary>
    public SiteRuntimeStatus Describe(Site site) => new()
    {
        SiteId = site.Id,
        Phase = site.DesiredState == SiteState.Stopped ? WorkloadPhase.Stopped : WorkloadPhase.Ready,
        ReadyInstances = site.DesiredState == SiteState.Stopped ? 0 : 1,
        DesiredInstances = 1,
    };
}
