using FenbeTix.Core.Enums;

namespace FenbeTix.Core.Models;

/// <summary>A single owner of a work item.</summary>
public class WorkItemAssignee
{
    public AssigneeType Type { get; set; }
    /// <summary>
    /// Id and Name default to empty strings, not null.
    /// </summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}
