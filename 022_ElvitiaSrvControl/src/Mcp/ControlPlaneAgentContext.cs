using Elvitia.Srv.Control.Auth;
using Elvitia.Srv.Mcp;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Elvitia.Srv.Control.Mcp;

/// <summary>
/// Resolves the agent's identity from the MCP tool call's own HTTP request. The agent calls
/// <c>/mcp</c> carrying its <c>Authorization: Bearer srv_…</c> header, and the
/// <see cref="PrincipalResolver"/> resolves it here, so a tool call can never be more privileged
/// than that token already is.
/// </summary>
/// <remarks>
/// A call with no HTTP context resolves to nothing, as does a call without a header token or with
/// an identity that is not an agent.
/// </remarks>
public sealed class ControlPlaneAgentContext(
    IHttpContextAccessor accessor,
    PrincipalResolver resolver,
    Microsoft.Extensions.Logging.ILogger<ControlPlaneAgentContext> logger) : IAgentContext
{
    /// <inheritdoc />
    public async Task<Abstractions.Admin.Principal?> ResolveAsync(CancellationToken cancellationToken)
    {
        var http = accessor.HttpContext;
        // A call that did not arrive over HTTP has no request to read a token from, so it is
        // refused.
        if (http is null)
        {
            logger.LogWarning("An MCP tool was called with no HTTP context; refusing.");
            return null;
        }

        // Only a header bearer governs an MCP tool call. A session cookie must not stand in, so a
        // tool never runs under a user's cookie rather than the agent's own credential.
        if (ApiTokens.ExtractFromHeaders(http.Request) is null)
        {
            logger.LogInformation("An MCP tool was called without a header token; refusing.");
            return null;
        }

        // Header presence was checked above; whether the token is valid is decided here.
        var principal = await resolver.ResolveAsync(http, cancellationToken).ConfigureAwait(false);

        if (principal is null)
        {
            logger.LogInformation("An MCP tool was called without a valid token.");
            return null;
        }

        // A valid token of any other kind is still refused, so user or API identities cannot drive
        // tools.
        if (principal.Kind != Abstractions.Admin.PrincipalKind.Agent)
        {
            logger.LogWarning("An MCP tool was called with a {Kind} identity; only srv_ tokens are accepted.", principal.Kind);
            return null;
        }

        // Only an Agent principal ever leaves this method.
        return principal;
    }
}
