/*
 * Requires an agent bearer token on any request whose path starts with the /mcp segment, and
 * passes every other path straight on. For /mcp it refuses with 429 while the agent-plane failure
 * limiter is tripped. It then checks the Authorization header through the policy engine and
 * records a limiter failure on each rejection. On success it publishes the agent on the accessor,
 * records the session, and clears the accessor after the downstream pipeline returns or throws.
 */
using Zaltaria.Abstractions.Auth;
using Zaltaria.Core.Auth;
using Zaltaria.Core.Policy;
using Zaltaria.Host.Sessions;
using Zaltaria.Mcp;
using System.Text.Json;

namespace Zaltaria.Host.Auth;

public sealed class AgentAuthMiddleware
{
    private readonly RequestDelegate _next;

    public AgentAuthMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(
        HttpContext context,
        IPolicyEngine policyEngine,
        IPolicyStore policyStore,
        AuthFailureLimiter limiter,
        IAgentContextAccessor agentAccessor,
        AgentSessionRegistry sessions)
    {
        if (!context.Request.Path.StartsWithSegments("/mcp"))
        {
            await _next(context);
            return;
        }

        var settings = policyStore.Current.Settings;
        // The limit is checked before the header is read, so a limited caller gets 429 even with a
        // valid token.
        if (limiter.IsLimited(AuthFailureLimiter.Plane.Agent, settings.AuthFailureWindowSeconds, settings.AuthFailureMaxAttempts))
        {
            context.Response.StatusCode = StatusCodes.Status429TooManyRequests;
            await context.Response.WriteAsJsonAsync(new { error = new { code = "rate_limited", message = "Too many failed agent authentications." } });
            return;
        }

        if (!context.Request.Headers.TryGetValue("Authorization", out var auth) ||
            !auth.ToString().StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            limiter.RecordFailure(AuthFailureLimiter.Plane.Agent, settings.AuthFailureWindowSeconds);
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            await context.Response.WriteAsJsonAsync(new { error = new { code = "unauthorized", message = "Agent bearer token required." } });
            return;
        }

        // The prefix was matched case-insensitively, so slicing by its length is exact: "bearer
        // abc " yields "abc".
        var plaintext = auth.ToString()["Bearer ".Length..].Trim();
        var decision = policyEngine.AuthenticateAgent(plaintext);
        if (!decision.Allowed || decision.Agent is null)
        {
            limiter.RecordFailure(AuthFailureLimiter.Plane.Agent, settings.AuthFailureWindowSeconds);
            var code = decision.ErrorCode ?? "unauthorized";
            // Only "agent_disabled" maps to 403; any other code, or a null one defaulted to
            // "unauthorized", gives 401.
            context.Response.StatusCode = code == "agent_disabled"
                ? StatusCodes.Status403Forbidden
                : StatusCodes.Status401Unauthorized;
            await context.Response.WriteAsJsonAsync(new { error = new { code, message = decision.Message } });
            return;
        }

        agentAccessor.Current = decision.Agent;
        var mcpSessionId = context.Request.Headers["Mcp-Session-Id"].ToString();
        // An empty or whitespace session id reaches Touch as null.
        if (string.IsNullOrWhiteSpace(mcpSessionId))
            mcpSessionId = context.Request.Headers["mcp-session-id"].ToString();

        sessions.Touch(
            decision.Agent.AgentId,
            decision.Agent.Name,
            string.IsNullOrWhiteSpace(mcpSessionId) ? null : mcpSessionId,
            context.Connection.RemoteIpAddress?.ToString());
        try
        {
            await _next(context);
        }
        finally
        {
            agentAccessor.Current = null;
        }
    }
}
