namespace FenbeTix.Core.Enums;

/// <summary>
/// Kind of work item; Issue.Category holds one.
/// </summary>
public enum WorkItemCategory
{
    Task,
    Bug,
    Feature
}
