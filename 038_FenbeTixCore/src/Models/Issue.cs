using FenbeTix.Core.Enums;

namespace FenbeTix.Core.Models;

/// <summary>An issue of a repository.</summary>
public class Issue
{
    public string id { get; set; } = "";
    public int Number { get; set; }
    public string Title { get; set; } = "";
    public string? Description { get; set; }
    public string AuthorName { get; set; } = "";
    /// <summary>
    /// Null when the issue has no assignee.
    /// </summary>
    public WorkItemAssignee? Assignee { get; set; }
    public List<string> Labels { get; set; } = new();
    public WorkItemCategory Category { get; set; }
    /// <summary>
    /// Sorting by Priority follows the enum's numeric order, with Low first.
    /// </summary>
    public WorkItemPriority Priority { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime? UpdatedUtc { get; set; }
    public DateTime? ClosedUtc { get; set; }
}
