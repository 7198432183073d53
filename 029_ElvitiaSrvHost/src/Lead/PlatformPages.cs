using Elvitia.Srv.Abstractions.Sites;

namespace Elvitia.Srv.Host.Lead;

/// <summary>Pages the platform answers with itself, in place of a site that cannot answer.</summary>
internal static class PlatformPages
{
    /// <summary>A managed app that is (re)starting: 503, a retry hint and a page that reloads itself.</summary>
    public static Task RestartingAsync(HttpContext context, Site site)
    {
        context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
        context.Response.Headers.RetryAfter = "5";
        context.Response.Headers.CacheControl = "no-store";
        context.Response.ContentType = "text/html; charset=utf-8";
        var name = System.Net.WebUtility.HtmlEncode(site.Name);
        return context.Response.WriteAsync(
            $"<!doctype html><html><head><meta http-equiv=\"refresh\" content=\"5\"><title>{name}</title></head>" +
            $"<body><p>{name} is starting. This page reloads by itself.</p></body></html>");
    }
}
