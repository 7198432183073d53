using Elvitia.Srv.Abstractions.Admin;
using Elvitia.Srv.Abstractions.Json;
using Elvitia.Srv.Abstractions.Sites;
using Elvitia.Srv.Host.Lead;
using Elvitia.Srv.Host.Logging;

namespace Elvitia.Srv.Host.Node;

/// <summary>
/// The node port: resolves the Host header to a site and hands the request to the site's handler.
/// Also takes the node-local platform paths: a site's own log lines (<see cref="SiteLogIngest.Path"/>)
/// and the LAN route to a database site running here (<see cref="AlnoVioLanRoute.PathPrefix"/>).
/// </summary>
public sealed class NodePipeline(
    SrvRuntime runtime, SiteHandlerRegistry handlers, HostLogBuffer logs, RequestForwarder forwarder,
    IAlnoVioLocalOrigins origins)
{
    /// <summary>The header a node answers with when it cannot serve a site the lead sent it.</summary>
    public const string SiteUnavailableHeader = "X-Srv-Site-Unavailable";

    public async Task HandleAsync(HttpContext context)
    {
        var path = context.Request.Path.Value ?? "/";
        if (path.StartsWith(AlnoVioLanRoute.PathPrefix, StringComparison.OrdinalIgnoreCase))
        {
            await LanRouteAsync(context, path).ConfigureAwait(false);
            return;
        }

        if (!runtime.TryResolveSite(context.Request.Host.Host, out var site))
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }
        context.Items[SiteLogs.HttpContextSiteKey] = site;

        if (SiteLogIngest.IsPath(path) && HttpMethods.IsPost(context.Request.Method))
        {
            await IngestSiteLogsAsync(context, site).ConfigureAwait(false);
            return;
        }

        if (site.DesiredState == SiteState.Stopped || handlers.For(site) is not { } handler)
        {
            WriteSiteUnavailable(context);
            return;
        }
        await handler.HandleAsync(context, site).ConfigureAwait(false);
    }

    /// <summary>503 with the signal the lead's forwarder reads to try another member.</summary>
    public static void WriteSiteUnavailable(HttpContext context)
    {
        context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
        context.Response.Headers[SiteUnavailableHeader] = "1";
        context.Response.Headers.RetryAfter = "5";
    }

    /// <summary>A forward that failed before the response started answers with the status it chose (502, 504).</summary>
    public static void Answer(HttpContext context, ForwardResult result)
    {
        if (!context.Response.HasStarted && result.Status is ForwardStatus.UpstreamError or ForwardStatus.TimedOut)
        {
            context.Response.StatusCode = result.StatusCode;
        }
    }

    private async Task IngestSiteLogsAsync(HttpContext context, Site site)
    {
        SiteLogIngestRequest? request;
        try
        {
            request = await context.Request.ReadFromJsonAsync(SrvJsonContext.Default.SiteLogIngestRequest, context.RequestAborted).ConfigureAwait(false);
        }
        catch (System.Text.Json.JsonException)
        {
            request = null;
        }
        if (request is null)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }
        var entries = SiteLogs.Bind(site.Id, runtime.NodeId, request);
        foreach (var entry in entries)
        {
            logs.Enqueue(entry);
        }
        await context.Response.WriteAsJsonAsync(new LogIngestAck { Accepted = entries.Count }, SrvJsonContext.Default.LogIngestAck).ConfigureAwait(false);
    }

    private async Task LanRouteAsync(HttpContext context, string path)
    {
        var rest = path[AlnoVioLanRoute.PathPrefix.Length..];
        var slash = rest.IndexOf('/');
        var slug = Uri.UnescapeDataString(slash < 0 ? rest : rest[..slash]);
        var db = runtime.Snapshot.Sites.FirstOrDefault(s =>
            s.Workload.Kind == WorkloadKind.AlnoVio && string.Equals(s.Slug, slug, StringComparison.OrdinalIgnoreCase));
        if (db is null || !origins.TryGetLoopback(db.Id, out var loopback))
        {
            WriteSiteUnavailable(context);
            return;
        }
        context.Request.Path = slash < 0 ? "/" : rest[slash..];
        Answer(context, await forwarder.ForwardToAsync(context, loopback, db.Slug, db.Policy.RequestTimeout, context.RequestAborted).ConfigureAwait(false));
    }
}
