namespace Zaltaria.Host.Middleware;

/// <summary>
/// Baseline security headers for the local SPA (CSP allows inline styles for the
/// existing CSS; scripts remain strict).
/// </summary>
public sealed class SecurityHeadersMiddleware
{
    /// <summary>
    /// Content-Security-Policy applied to all SPA/API responses.
    /// <para>
    /// <c>connect-src 'self' ws: wss:</c> lets the SignalR hub (same host, <c>ws:</c>)
    /// and the WebSocket desktop-spike stream (<c>/ui/desktop-spike/ws</c>) connect.
    /// </para>
    /// </summary>
    public const string ContentSecurityPolicy =
        "default-src 'self'; script-src 'self'; style-src 'self' 'unsafe-inline'; "
        + "img-src 'self' data: blob:; connect-src 'self' ws: wss:; font-src 'self'; "
        + "frame-ancestors 'none'; base-uri 'self'; form-action 'self'";

    private readonly RequestDelegate _next;

    public SecurityHeadersMiddleware(RequestDelegate next) => _next = next;

    /// <summary>
    /// Headers are set before calling next, so they are already in place when a later component
    /// starts the response.
    /// </summary>
    public Task InvokeAsync(HttpContext context)
    {
        var h = context.Response.Headers;
        h.ContentSecurityPolicy = ContentSecurityPolicy;
        h.XContentTypeOptions = "nosniff";
        // The indexer replaces any earlier value rather than appending to it.
        h["Referrer-Policy"] = "no-referrer";
        return _next(context);
    }
}
