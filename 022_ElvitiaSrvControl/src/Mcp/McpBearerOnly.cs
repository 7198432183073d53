using Elvitia.Srv.Control.Auth;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Elvitia.Srv.Control.Mcp;

/// <summary>
/// Fences <c>/mcp</c> off from browser session cookies: it admits only a request carrying a bearer
/// token in its <c>Authorization</c> header.
/// </summary>
/// <remarks>
/// <para>
/// The MCP endpoint is reachable cross-origin for remote agents. A user's session cookie is sent
/// automatically when their browser reaches this host, so a cross-origin request carrying that cookie
/// would otherwise act as that user. Refusing cookies here — before the MCP handler — means there is
/// no cookie path into <c>/mcp</c> at all.
/// </para>
/// <para>
/// An <c>OPTIONS</c> preflight is forwarded rather than answered here, because the browser sends it
/// without a credential and cannot attach one: refusing it would break a legitimate cross-origin
/// call. It carries nothing, and the actual request it unblocks is the one that gets checked.
/// </para>
/// </remarks>
public static class McpBearerOnly
{
    /// <summary>The one endpoint this fence applies to.</summary>
    public const string Path = "/mcp";

    /// <summary>True when the request may reach the MCP endpoint. Exposed as the test seam.</summary>
    public static bool Admits(HttpRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // OPTIONS passes on any request. Otherwise only the presence of a header token is checked;
        // its validity is left to the handler behind.
        return HttpMethods.IsOptions(request.Method) || ApiTokens.ExtractFromHeaders(request) is not null;
    }

    /// <summary>
    /// Registers the fence in front of the routing pipeline, so it governs <c>/mcp</c> whether the
    /// MCP transport is handling it or not.
    /// </summary>
    public static IApplicationBuilder UseMcpBearerOnly(this IApplicationBuilder app) =>
        app.Use(async (context, next) =>
        {
            // The match is case-insensitive and segment-wise: "/MCP" and "/mcp/x" are fenced,
            // "/mcpx" is not.
            if (context.Request.Path.StartsWithSegments(Path, StringComparison.OrdinalIgnoreCase)
                && !Admits(context.Request))
            {
                // The response is completed here and next is never called, so the MCP handler does
                // not see the request.
                await RejectAsync(context).ConfigureAwait(false);
                return;
            }

            await next(context).ConfigureAwait(false);
        });

    internal static Task RejectAsync(HttpContext context)
    {
        // A 401 with a Bearer challenge lets a client tell a missing credential apart from a
        // refused one.
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;

        // Present the Bearer scheme as the way to authenticate.
        context.Response.Headers.WWWAuthenticate = "Bearer";
        // The body is a fixed JSON string with no request data in it.
        context.Response.ContentType = "application/json";
        return context.Response.WriteAsync(
            "{\"error\":\"unauthorized\",\"detail\":\"/mcp needs Authorization: Bearer srv_… (an API or agent token). Browser sign-in cookies are not accepted.\"}");
    }
}
