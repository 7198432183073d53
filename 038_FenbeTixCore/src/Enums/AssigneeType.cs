namespace FenbeTix.Core.Enums;

/// <summary>
/// Whether a work item is assigned to a person or an agent.
/// </summary>
public enum AssigneeType
{
    User,
    Agent
}
