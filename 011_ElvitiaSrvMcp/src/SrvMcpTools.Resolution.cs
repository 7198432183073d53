/*
 * Helpers that turn a caller's site or node argument into a stored record, and check the caller's
 * rights, before any site-scoped tool acts. ResolveForAsync checks the caller with no particular
 * permission, then looks the site up, then checks the required permission against that specific
 * site. SiteOrClusterAsync and SetStateAsync both build on it. SetStateAsync is the shared
 * start/stop path: apply the lifecycle verb, refuse it through the mail rules, write the site,
 * publish the config, then audit. The node helpers read the whole node list from the store on
 * every call.
 */
using Elvitia.Srv.Abstractions.Admin;
using Elvitia.Srv.Abstractions.Nodes;
using Elvitia.Srv.Abstractions.Sites;
using Elvitia.Srv.Data;
using ModelContextProtocol;

namespace Elvitia.Srv.Mcp;

public sealed partial class SrvMcpTools
{
    // ---- helpers -------------------------------------------------------------

    private async Task<SiteSummary> SetStateAsync(string site, string verb, string action, CancellationToken cancellationToken)
    {
        // ControlSites is required for both start and stop, and the site must be resolved before
        // its lifecycle can be applied.
        var (resolved, principal) = await ResolveForAsync(site, Permission.ControlSites, cancellationToken).ConfigureAwait(false);
        var next = SiteLifecycle.Apply(resolved, verb);
        // The rule runs on the state after the verb is applied, so a refusal is raised before
        // anything is written or published.
        if (MailSiteRules.RefuseRunning(next) is { } mailReason)
        {
            throw new McpException(mailReason);
        }

        // The steps run in order: store write, config publish, audit. A throw at any step skips
        // the later ones, so the audit entry is written only after the change is stored and
        // published.
        var updated = await store.Sites.UpdateAsync(next, cancellationToken).ConfigureAwait(false);
        await publisher.PublishAsync(cancellationToken).ConfigureAwait(false);
        await guard.AuditAsync(principal, action, "site", resolved.Id, null, true, cancellationToken).ConfigureAwait(false);
        return SiteSummary.From(updated);
    }

    /// <summary>Resolves and checks in one place: every site-scoped tool needs both.</summary>
    private async Task<(Site Site, Principal Principal)> ResolveForAsync(
        string slugOrId, Permission required, CancellationToken cancellationToken)
    {
        await guard.RequireAsync(Permission.None, cancellationToken).ConfigureAwait(false);
        var site = await ResolveAsync(slugOrId, cancellationToken).ConfigureAwait(false);
        // The caller's original text is passed along as well as the resolved site.
        var principal = await guard.RequireForSiteAsync(site, required, cancellationToken, pathOrSlug: slugOrId).ConfigureAwait(false);
        return (site, principal);
    }

    /// <summary>
    /// Resolves an optional site argument. Null or blank means "across every site", which needs
    /// cluster rights.
    /// </summary>
    private async Task<string?> SiteOrClusterAsync(string? site, Permission required, CancellationToken cancellationToken)
    {
        // Null, empty and whitespace-only arguments all take the cluster-wide path, which needs
        // the permission across the cluster.
        if (string.IsNullOrWhiteSpace(site))
        {
            await guard.RequireClusterAsync(required, cancellationToken).ConfigureAwait(false);
            return null;
        }

        // The resolved id is returned, not the slug the caller typed, so a caller filtering by it
        // matches stored records.
        var (resolved, _) = await ResolveForAsync(site, required, cancellationToken).ConfigureAwait(false);
        return resolved.Id;
    }

    private async Task<Site> ResolveAsync(string slugOrId, CancellationToken cancellationToken)
    {
        // The slug lookup runs first, and the id lookup only runs when no slug matches. If a slug
        // happens to equal another site's id, the slug match wins.
        var site = await store.Sites.GetBySlugAsync(slugOrId, cancellationToken).ConfigureAwait(false)
                   ?? await store.Sites.GetAsync(slugOrId, cancellationToken).ConfigureAwait(false);
        return site ?? throw AgentGuard.NoSuchSite(slugOrId);
    }

    private async Task<NodeDescriptor> ResolveNodeAsync(string idOrName, CancellationToken cancellationToken)
    {
        var nodes = await store.Nodes.ListAsync(cancellationToken).ConfigureAwait(false);
        string? problem = null;
        // ResolveNode reports failure by returning null and filling problem. That text becomes the
        // tool error.
        return SitePin.ResolveNode(nodes, idOrName, out problem) ?? throw new McpException(problem);
    }

    /// <summary>
    /// Returns the first Ready node in list order, or else the first node of any health, or else
    /// null when there are no nodes. For nodes [A not Ready, B Ready, C Ready], the result is B.
    /// For [A not Ready], it is A.
    /// </summary>
    private async Task<string?> FirstReadyNodeIdAsync(CancellationToken cancellationToken)
    {
        var nodes = await store.Nodes.ListAsync(cancellationToken).ConfigureAwait(false);
        foreach (var node in nodes)
        {
            if (node.Health == NodeHealth.Ready)
            {
                return node.Id;
            }
        }

        return nodes.Count > 0 ? nodes[0].Id : null;
    }
}
