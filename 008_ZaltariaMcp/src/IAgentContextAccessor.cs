using Zaltaria.Abstractions.Auth;

namespace Zaltaria.Mcp;

/// <summary>The agent of the request in flight, set by the host's agent auth middleware.</summary>
public interface IAgentContextAccessor
{
    AgentContext? Current { get; set; }
}

/// <summary>Keeps the agent in an async-local slot, so it follows the request into the tool call.</summary>
public sealed class AgentContextAccessor : IAgentContextAccessor
{
    private static readonly AsyncLocal<AgentContext?> Slot = new();

    public AgentContext? Current
    {
        get => Slot.Value;
        set => Slot.Value = value;
    }
}
