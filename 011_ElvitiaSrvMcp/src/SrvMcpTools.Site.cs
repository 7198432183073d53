/*
 * Site-scoped tools for environment variables, deploys, release listing and rollback. Each tool
 * resolves the site and checks a permission through ResolveForAsync before doing anything else.
 * The environment tools only accept managed-app workloads. They write the site record, publish the
 * config and audit only the variable name, and they report back counts, never values. Deploy and
 * rollback hand the work to the deployer and then audit the bundle involved. Summarize maps a
 * stored bundle to the summary shape both deploy and the release list return.
 */
using System.ComponentModel;
using Elvitia.Srv.Abstractions.Admin;
using Elvitia.Srv.Abstractions.Nodes;
using Elvitia.Srv.Abstractions.Sites;
using Elvitia.Srv.Data;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace Elvitia.Srv.Mcp;

/// <summary>The site side: environment variables, deploys, releases and rollbacks.</summary>
public sealed partial class SrvMcpTools
{
    // ---- environment -----------------------------------------------------------

    [McpServerTool(Name = "srv_site_env_set"), Description(
        "Set one environment variable on a managed-app site. Merges with the existing map: other keys are left " +
        "alone. The value is stored and injected into the child on the next provision; it is never returned by any " +
        "MCP tool, including srv_site_get. Static, proxy, AlnoVio and mail sites have no process environment to set.")]
    public async Task<string> SetSiteEnvAsync(
        [Description("The site's slug or id.")] string site,
        [Description("Variable name, e.g. 'CONNECTION_STRING'. No whitespace or '='.")] string name,
        [Description("Value to store. Never echoed back.")] string value,
        CancellationToken cancellationToken = default)
    {
        // ManageSites on the specific site is required to change its environment.
        var (resolved, p) = await ResolveForAsync(site, Permission.ManageSites, cancellationToken).ConfigureAwait(false);
        // The type pattern both rejects other kinds and binds app, which the Set call below works
        // on.
        if (resolved.Workload is not ManagedAppWorkload app)
        {
            // Refusing plainly beats silently writing a field the other kinds never read.
            throw new McpException(
                $"'{resolved.Slug}' is a {resolved.Workload.Kind} site: only managed apps " +
                "have a process environment to set.");
        }

        // RequireName signals a bad name with ArgumentException. It is rethrown as McpException so
        // the rule's message is returned as the tool error.
        try { SiteEnvironment.RequireName(name); }
        catch (ArgumentException ex) { throw new McpException(ex.Message); }

        // A null value is stored as the empty string. The site is written as a copy with only its
        // workload replaced, so other fields keep their stored values.
        var updated = await store.Sites.UpdateAsync(resolved with { Workload = SiteEnvironment.Set(app, name, value ?? "") }, cancellationToken).ConfigureAwait(false);
        await publisher.PublishAsync(cancellationToken).ConfigureAwait(false);
        // The audit detail carries only the variable name, escaped by JsonName, and never the
        // value.
        await guard.AuditAsync(p, "site.env.set", "site", resolved.Id, $"{{\"via\":\"mcp\",\"name\":{JsonName(name)}}}", true, cancellationToken).ConfigureAwait(false);
        // The count is read from the record the store returns. The cast relies on that record
        // still holding the managed-app workload just written.
        var count = ((ManagedAppWorkload)updated.Workload).Environment.Count;
        return $"Set '{name}' on '{resolved.Slug}'. {count.ToString(System.Globalization.CultureInfo.InvariantCulture)} " +
               "variable(s) in the map. Nodes pick this up on the next poll. Values are not readable over MCP.";
    }

    [McpServerTool(Name = "srv_site_env_unset"), Description(
        "Remove one environment variable from a managed-app site. Missing names are a no-op. Values are never returned."
    )]
    public async Task<string> UnsetSiteEnvAsync(
        [Description("The site's slug or id.")] string site,
        [Description("Variable name to remove.")] string name,
        CancellationToken cancellationToken = default)
    {
        // Same permission and kind checks as setting a variable.
        var (resolved, p) = await ResolveForAsync(site, Permission.ManageSites, cancellationToken).ConfigureAwait(false);
        if (resolved.Workload is not ManagedAppWorkload app)
        {
            throw new McpException(
                $"'{resolved.Slug}' is a {resolved.Workload.Kind} site: only managed apps " +
                "have a process environment to change.");
        }

        try { SiteEnvironment.RequireName(name); }
        catch (ArgumentException ex) { throw new McpException(ex.Message); }

        // This is captured from the pre-update map so the reply can tell a removal from a no-op.
        // The update, publish and audit below still run when the name was absent.
        var had = app.Environment.ContainsKey(name);
        var updated = await store.Sites.UpdateAsync(resolved with { Workload = SiteEnvironment.Unset(app, name) }, cancellationToken).ConfigureAwait(false);
        await publisher.PublishAsync(cancellationToken).ConfigureAwait(false);
        await guard.AuditAsync(p, "site.env.unset", "site", resolved.Id, $"{{\"via\":\"mcp\",\"name\":{JsonName(name)}}}", true, cancellationToken).ConfigureAwait(false);
        // When the name was absent, this count is computed but the second message does not use it.
        var count = ((ManagedAppWorkload)updated.Workload).Environment.Count;
        return had
            ? $"Removed '{name}' from '{resolved.Slug}'. {count.ToString(System.Globalization.CultureInfo.InvariantCulture)} variable(s) remain."
            : $"'{resolved.Slug}' had no variable named '{name}'. Nothing changed.";
    }

    // Names and ids are plain identifiers, but quote defensively so the detail column stays valid JSON.
    private static string JsonName(string name) => "\"" + name.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal) + "\"";

    /// <summary>
    /// Proxy sites are refused first. The source path is then checked against the control plane's
    /// own file system before the deployer packs it.
    /// </summary>
    [McpServerTool(Name = "srv_site_deploy"), Description(
        "Deploy a directory to a static or managed-app site. The directory is packed, hashed " +
        "and distributed to every node, which verifies it before serving. This is the only way " +
        "content reaches a node. The path is read by the control-plane process, so it must be " +
        "a directory that process can see — this will not work for a path on a different machine.")]
    public async Task<BundleSummary> DeploySiteAsync(
        [Description("The site's slug or id.")] string site,
        [Description("Directory to deploy. Everything under it is served, paths relative to it.")]
        string sourcePath,
        [Description("Upload without making it live. Activate later with srv_site_rollback.")]
        bool stage = false,
        [Description("Free text recorded against the release, e.g. why it went out.")]
        string? notes = null,
        CancellationToken cancellationToken = default)
    {
        // DeploySites, not ManageSites, is the permission for uploading content.
        var (resolved, principal) = await ResolveForAsync(site, Permission.DeploySites, cancellationToken).ConfigureAwait(false);
        // Only proxy workloads are refused here; every other kind is passed on to the deployer.
        if (resolved.Workload is ProxyWorkload)
        {
            throw new McpException($"'{resolved.Slug}' is a proxy site: it forwards to origins you already run, so there is nothing to deploy to it.");
        }

        // Directory.Exists also returns false for a path that names a file, or one this process
        // cannot access, so all of these get the same message.
        if (!Directory.Exists(sourcePath))
        {
            throw new McpException(
                $"The control plane cannot see a directory at '{sourcePath}'. " +
                "The path must be readable by the control-plane process.");
        }

        // activate is the inverse of stage: the default stage=false activates the new bundle at
        // once, and stage=true only uploads it. The principal's display name is recorded as the
        // uploader.
        var bundle = await deployer.DeployAsync(
                resolved, sourcePath, activate: !stage, notes, principal.DisplayName, cancellationToken)
            .ConfigureAwait(false);

        // The activated flag in the detail JSON is derived from stage, so it matches what was
        // requested of the deployer.
        await guard.AuditAsync(principal, "bundle.upload", "site", resolved.Id,
            $"{{\"via\":\"mcp\",\"bundle\":\"{bundle.Id}\",\"hash\":\"{bundle.Hash}\",\"activated\":{(stage ? "false" : "true")}}}", true,
            cancellationToken).ConfigureAwait(false);
        return Summarize(bundle, resolved.Slug);
    }

    [McpServerTool(Name = "srv_site_releases"), Description(
        "Every release deployed to a site, newest first, and which one is live. " +
        "Use this before rolling back so you name the right one.")]
    public async Task<IReadOnlyList<BundleSummary>> ListReleasesAsync(
        [Description("The site's slug or id.")] string site,
        CancellationToken cancellationToken = default)
    {
        // ViewSites is enough to read the release list.
        var (resolved, _) = await ResolveForAsync(site, Permission.ViewSites, cancellationToken).ConfigureAwait(false);
        // The store's order is kept as is. No sorting happens here.
        var bundles = await store.Bundles.ListAsync(resolved.Id, cancellationToken).ConfigureAwait(false);
        var list = new List<BundleSummary>(bundles.Count);
        foreach (var bundle in bundles)
        {
            list.Add(Summarize(bundle, resolved.Slug));
        }

        return list;
    }

    [McpServerTool(Name = "srv_site_rollback"), Description(
        "Point a site at a release it already has. With no bundleId this goes back one release, " +
        "which is what you want when a deploy has just broken something. Nothing is rebuilt: " +
        "the previous bytes are still on disk, so this is exact.")]
    public async Task<string> RollbackSiteAsync(
        [Description("The site's slug or id.")] string site,
        [Description("Release to activate. Omit to go back one.")]
        string? bundleId = null,
        CancellationToken cancellationToken = default)
    {
        // Rollback needs the same DeploySites permission as a deploy.
        var (resolved, principal) = await ResolveForAsync(site, Permission.DeploySites, cancellationToken).ConfigureAwait(false);
        var bundles = await store.Bundles.ListAsync(resolved.Id, cancellationToken).ConfigureAwait(false);

        DeploymentBundle? target = null;
        // The live release is the first bundle marked active in the list, or null if none is.
        var live = bundles.FirstOrDefault(b => b.IsActive);
        // With an id, the first exact ordinal match wins. Without one, the loop picks the highest
        // version that is below the live one and not active. For versions 1 to 5 with 4 live, 5 is
        // skipped as newer and the result is 3. With nothing live, the newest inactive bundle is
        // chosen.
        foreach (var bundle in bundles)
        {
            if (bundleId is not null)
            {
                if (string.Equals(bundle.Id, bundleId, StringComparison.Ordinal))
                {
                    target = bundle;
                    break;
                }

                continue;
            }

            // No id given: the newest release older than the one already live.
            if (!bundle.IsActive && (live is null || bundle.Version < live.Version)
                && (target is null || bundle.Version > target.Version))
            {
                target = bundle;
            }
        }

        // Null here means either no older release exists, or the given id matched none of this
        // site's bundles. The message differs by case.
        if (target is null)
        {
            throw new McpException(bundleId is null
                ? $"'{resolved.Slug}' has no earlier release to roll back to."
                : $"'{resolved.Slug}' has no release '{bundleId}'. Call srv_site_releases to list them.");
        }

        // Activation is left to the deployer. No config publish happens in this method.
        await deployer.ActivateAsync(resolved, target, cancellationToken).ConfigureAwait(false);
        await guard.AuditAsync(principal, "bundle.activate", "site", resolved.Id,
            $"{{\"via\":\"mcp\",\"bundle\":\"{target.Id}\",\"version\":{target.Version.ToString(System.Globalization.CultureInfo.InvariantCulture)}}}", true,
            cancellationToken).ConfigureAwait(false);
        // Version is formatted with the invariant culture, so the reply reads the same on any
        // server locale.
        return $"'{resolved.Slug}' is now serving v{target.Version.ToString(System.Globalization.CultureInfo.InvariantCulture)} ({target.Id}).";
    }

    /// <summary>
    /// Created uses the "u" format pattern, which writes a sortable date and time ending in Z. It
    /// does not convert the value, so it relies on CreatedUtc already being UTC.
    /// </summary>
    private static BundleSummary Summarize(DeploymentBundle bundle, string slug) => new()
    {
        Id = bundle.Id,
        Site = slug,
        Version = bundle.Version,
        Hash = bundle.Hash,
        SizeBytes = bundle.SizeBytes,
        UploadedBy = bundle.UploadedBy,
        Created = bundle.CreatedUtc.ToString("u", System.Globalization.CultureInfo.InvariantCulture),
        IsActive = bundle.IsActive,
    };
}
