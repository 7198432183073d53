using Elvitia.Srv.Abstractions.Admin;
using Elvitia.Srv.Abstractions.Sites;
using Elvitia.Srv.Data;
using ModelContextProtocol;

namespace Elvitia.Srv.Mcp;

/// <summary>
/// Who is calling a tool, and whether they may. Every tool asks here first; the identity comes
/// from the host's <see cref="IAgentContext"/>, so a tool call never has more rights than the
/// agent's token.
/// </summary>
public sealed class AgentGuard
{
    private readonly IAgentContext context;
    private readonly ISrvStore store;

    public AgentGuard(IAgentContext context, ISrvStore store)
    {
        this.context = context;
        this.store = store;
    }

    /// <summary>The caller, who must hold <paramref name="required"/> cluster-wide or on at least one site.</summary>
    public async Task<Principal> RequireAsync(Permission required, CancellationToken cancellationToken)
    {
        var principal = await ResolveAsync(cancellationToken).ConfigureAwait(false);
        if (principal.Can(required) || principal.SitePermissions.Values.Any(bits => (bits & required) == required))
        {
            return principal;
        }

        throw Denied(required);
    }

    /// <summary>The caller, who must hold <paramref name="required"/> cluster-wide.</summary>
    public async Task<Principal> RequireClusterAsync(Permission required, CancellationToken cancellationToken)
    {
        var principal = await ResolveAsync(cancellationToken).ConfigureAwait(false);
        return principal.Can(required) ? principal : throw Denied(required);
    }

    /// <summary>
    /// The caller, who must see <paramref name="site"/> (its account) and hold <paramref name="required"/>
    /// on it. A site of another account answers as if it did not exist.
    /// </summary>
    public async Task<Principal> RequireForSiteAsync(
        Site site, Permission required, CancellationToken cancellationToken, string? pathOrSlug = null)
    {
        ArgumentNullException.ThrowIfNull(site);
        var principal = await ResolveAsync(cancellationToken).ConfigureAwait(false);
        if (!principal.CanAccessAccount(site))
        {
            throw NoSuchSite(pathOrSlug ?? site.Slug);
        }

        return principal.CanForSite(site.Id, required) ? principal : throw Denied(required);
    }

    /// <summary>The sites of <paramref name="sites"/> the principal may list.</summary>
    public static IEnumerable<Site> VisibleSites(Principal principal, IEnumerable<Site> sites)
    {
        ArgumentNullException.ThrowIfNull(principal);
        return sites.Where(s => principal.CanAccessAccount(s) && principal.CanForSite(s.Id, Permission.ViewSites));
    }

    /// <summary>Writes one audit row for an agent's action.</summary>
    public Task AuditAsync(
        Principal principal, string action, string? targetKind, string? targetId, string? detailJson, bool success,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(principal);
        return store.Audit.WriteAsync(new AuditEntry
        {
            Id = Guid.NewGuid().ToString("n"),
            TimestampUtc = DateTimeOffset.UtcNow,
            ActorKind = principal.Kind,
            ActorId = principal.Id,
            ActorName = principal.DisplayName,
            Action = action,
            TargetKind = targetKind,
            TargetId = targetId,
            Succeeded = success,
            Detail = detailJson,
        }, cancellationToken);
    }

    /// <summary>The answer for a site that does not exist or is not the caller's to see.</summary>
    public static McpException NoSuchSite(string slugOrId) =>
        new($"No site '{slugOrId}'. Call srv_site_list to see the sites this token can reach.");

    private async Task<Principal> ResolveAsync(CancellationToken cancellationToken) =>
        await context.ResolveAsync(cancellationToken).ConfigureAwait(false)
        ?? throw new McpException("This MCP call needs an agent token: Authorization: Bearer srv_… made with --agent.");

    private static McpException Denied(Permission required) =>
        new($"This token lacks the {required} permission for that.");
}
