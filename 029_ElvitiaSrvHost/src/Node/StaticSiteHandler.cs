using Elvitia.Srv.Abstractions.Config;
using Elvitia.Srv.Abstractions.Control;
using Elvitia.Srv.Abstractions.Sites;
using Microsoft.AspNetCore.StaticFiles;

namespace Elvitia.Srv.Host.Node;

/// <summary>Serves a static site's files from its extracted bundle.</summary>
public sealed class StaticSiteHandler(SrvOptions options, BundleInventory inventory) : ISiteHandler
{
    private static readonly FileExtensionContentTypeProvider ContentTypes = new();

    public bool CanHandle(Site site) => site.Workload is StaticWorkload;

    public async Task HandleAsync(HttpContext context, Site site)
    {
        var workload = (StaticWorkload)site.Workload;
        // Checked before the method, so a missing bundle answers unavailable even to a POST.
        if (!inventory.Has(workload.BundleId))
        {
            NodePipeline.WriteSiteUnavailable(context);
            return;
        }
        if (!HttpMethods.IsGet(context.Request.Method) && !HttpMethods.IsHead(context.Request.Method))
        {
            context.Response.StatusCode = StatusCodes.Status405MethodNotAllowed;
            context.Response.Headers.Allow = "GET, HEAD";
            return;
        }

        // Resolved to a full path so Locate can compare it with the resolved candidate.
        var root = Path.GetFullPath(Path.Combine(options.ResolveBundleDirectory(), workload.BundleId));
        var file = Locate(root, context.Request.Path.Value ?? "/", workload.DefaultDocument);
        var status = StatusCodes.Status200OK;
        // Fallback order: the path itself, then the default document with 200 for a single-page
        // app, then the not-found document with 404, then a bare 404.
        if (file is null && workload.SpaFallback)
        {
            file = Locate(root, "/" + workload.DefaultDocument, workload.DefaultDocument);
        }
        if (file is null && !string.IsNullOrEmpty(workload.NotFoundDocument))
        {
            file = Locate(root, "/" + workload.NotFoundDocument, workload.DefaultDocument);
            status = StatusCodes.Status404NotFound;
        }
        if (file is null)
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        context.Response.StatusCode = status;
        // Unknown extensions are sent as generic binary.
        context.Response.ContentType = ContentTypes.TryGetContentType(file, out var type) ? type : "application/octet-stream";
        // HTML pages take the document cache policy, and every other file takes the immutable one.
        context.Response.Headers.CacheControl = IsDocument(file) ? workload.DocumentCacheControl : workload.ImmutableCacheControl;
        // Set before the HEAD return so that HEAD reports the same length a GET would send.
        context.Response.ContentLength = new FileInfo(file).Length;
        if (HttpMethods.IsHead(context.Request.Method))
        {
            return;
        }
        await context.Response.SendFileAsync(file, context.RequestAborted).ConfigureAwait(false);
    }

    /// <summary>The file a request path names inside <paramref name="root"/>, never outside it.</summary>
    internal static string? Locate(string root, string requestPath, string defaultDocument)
    {
        // Decoded before resolving, so an escaped "%2e%2e/" becomes "../" and is caught by the
        // containment check below.
        var relative = Uri.UnescapeDataString(requestPath).TrimStart('/');
        var candidate = Path.GetFullPath(Path.Combine(root, relative));
        // The trailing separator stops a sibling such as "abc2" from passing as inside root "abc".
        // The root itself is allowed so that "/" reaches the default document.
        if (!candidate.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            && candidate != root)
        {
            return null;
        }
        // A directory serves its default document; if that file is missing, the result is null.
        if (Directory.Exists(candidate))
        {
            candidate = Path.Combine(candidate, defaultDocument);
        }
        return File.Exists(candidate) ? candidate : null;
    }

    private static bool IsDocument(string file) =>
        file.EndsWith(".html", StringComparison.OrdinalIgnoreCase) || file.EndsWith(".htm", StringComparison.OrdinalIgnoreCase);

    public Task ReconcileAsync(IReadOnlyList<Site> sites, ConfigSnapshot snapshot, CancellationToken cancellationToken) => Task.CompletedTask;

    public Task RestartAsync(Site site, CancellationToken cancellationToken) => Task.CompletedTask;

    public SiteRuntimeStatus Describe(Site site)
    {
        var workload = (StaticWorkload)site.Workload;
        // Stopped outranks everything. Otherwise the site stays provisioning until its bundle is
        // on disk.
        var ready = site.DesiredState != SiteState.Stopped && inventory.Has(workload.BundleId);
        return new SiteRuntimeStatus
        {
            SiteId = site.Id,
            Phase = site.DesiredState == SiteState.Stopped ? WorkloadPhase.Stopped : ready ? WorkloadPhase.Ready : WorkloadPhase.Provisioning,
            ReadyInstances = ready ? 1 : 0,
            DesiredInstances = 1,
            ServingBundleId = ready ? workload.BundleId : null,
        };
    }
}
