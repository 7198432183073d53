using System.Collections.Generic;

namespace FenbeTix.Core.Models;

/// <summary>A single expression-guarded branch of a Switch step.</summary>
public class WorkflowConditionBranch
{
    public string? Expression { get; set; }
    /// <summary>
    /// Starts as an empty list, so steps can be added without a null check.
    /// </summary>
    public List<WorkflowStep> Steps { get; set; } = new();
}
