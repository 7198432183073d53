using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

namespace Elvitia.Srv.Control.Auth;

/// <summary>
/// Sets the <c>Secure</c> marker on the session cookies and adds HSTS when the request is HTTPS.
/// The request counts as HTTPS once <see cref="ForwardedSchemeMiddleware"/> has promoted it from a
/// trusted proxy's header. With <c>AuthCookieSecure</c> set to <c>always</c> the cookies are marked
/// <c>Secure</c> regardless; otherwise, on a plain HTTP request, the marker is removed.
/// </summary>
public sealed class AuthCookieSecurityMiddleware
{
    /// <summary>The cookies that bind an account or a session to a browser. Only these are rewritten;
    /// other cookies pass through untouched.</summary>
    public static readonly IReadOnlySet<string> AuthCookieNames = new HashSet<string>(StringComparer.Ordinal)
    {
        "clientKey", "keyExpiration", "userId", "userName", "userRole", "accountId", "accountName", "srv_token"
    };

    private readonly RequestDelegate _next;
    private readonly ControlOptions _options;

    public AuthCookieSecurityMiddleware(RequestDelegate next, ControlOptions options)
        => (_next, _options) = (next, options);

    public Task InvokeAsync(HttpContext context)
    {
        // Runs just before the headers are sent, so cookies appended by later middleware and
        // endpoints are rewritten too. The static lambda takes its state as a tuple, so no closure
        // is captured.
        context.Response.OnStarting(static state =>
        {
            var (ctx, opts) = (ValueTuple<HttpContext, ControlOptions>)state;
            // "always" matches case-insensitively; any other value follows the request scheme.
            var secure = ctx.Request.IsHttps || string.Equals(opts.AuthCookieSecure, "always", StringComparison.OrdinalIgnoreCase);
            var headers = ctx.Response.Headers;

            var setCookies = headers.SetCookie;
            if (setCookies.Count > 0)
                headers.SetCookie = Rewrite(setCookies, secure);

            // HSTS only on an HTTPS exchange: browsers ignore the header over plain HTTP.
            if (ctx.Request.IsHttps && opts.HstsMaxAgeSeconds > 0)
                headers.StrictTransportSecurity = $"max-age={opts.HstsMaxAgeSeconds}";
            return Task.CompletedTask;
        }, (context, _options));
        return _next(context);
    }

    /// <summary>
    /// For each auth cookie, drops any <c>Secure</c> attribute and, when asked, restates it. All other
    /// attributes are preserved, so switching the posture never changes scope or lifetime.
    /// </summary>
    public static StringValues Rewrite(StringValues setCookies, bool secure)
    {
        // Null entries stay null, and count and order are preserved.
        var rewritten = new string?[setCookies.Count];
        for (var i = 0; i < setCookies.Count; i++)
            rewritten[i] = setCookies[i] is { } header ? RewriteOne(header, secure) : null;
        return new StringValues(rewritten);
    }

    private static string? RewriteOne(string header, bool secure)
    {
        var separator = header.IndexOf('=');
        // The name is the trimmed text before the first '=' and is matched case-sensitively. A
        // header with no '=' or an empty name passes through unchanged.
        if (separator <= 0 || !AuthCookieNames.Contains(header[..separator].Trim()))
            return header;

        // The first segment (name=value) is always kept. With secure=false, "userId=7; path=/;
        // Secure" becomes "userId=7; path=/".
        var parts = header.Split(';').Where((part, index) =>
            index == 0 || !part.Trim().Equals("secure", StringComparison.OrdinalIgnoreCase)).ToList();
        // With secure=true the attribute goes last: "userId=7; path=/; secure".
        if (secure)
            parts.Add(" secure");
        return string.Join(';', parts);
    }
}
