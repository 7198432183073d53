/*
 * Carries the outcome of a policy check. Ok builds an allow with optional agent and app context,
 * and Deny builds a refusal with an error code and message and no context.
 */
using Zaltaria.Abstractions.Auth;
using Zaltaria.Abstractions.Policy;

namespace Zaltaria.Core.Policy;

public sealed record PolicyDecision(
    bool Allowed,
    string? ErrorCode,
    string? Message,
    AgentContext? Agent = null,
    AppEntry? App = null)
{
    public static PolicyDecision Ok(AgentContext? agent = null, AppEntry? app = null)
        => new(true, null, null, agent, app);

    public static PolicyDecision Deny(string code, string message)
        => new(false, code, message);
}
