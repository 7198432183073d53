using Zaltaria.Abstractions.Auth;
using Zaltaria.Abstractions.Identity;
using Zaltaria.Abstractions.Policy;

namespace Zaltaria.Core.Policy;

/// <summary>
/// Each call returns a PolicyDecision rather than throwing, so callers must check the outcome.
/// </summary>
public interface IPolicyEngine
{
    /// <summary>
    /// Authenticate an agent using its bearer token.
    /// </summary>
    PolicyDecision AuthenticateAgent(string? bearerToken);

    /// <summary>Authorize a tool call only for the named application whose current process identity matches.</summary>
    PolicyDecision AuthorizeApp(AgentContext agent, ProcessIdentity? process, ToolPermissionCategory category);

    /// <summary>Try to match a launched process identity against configured applications.</summary>
    AppEntry? TryMatchApp(ProcessIdentity? process);

    /// <summary>Authorize launching a named application by id.</summary>
    PolicyDecision AuthorizeLaunch(AgentContext agent, string appId);
}
