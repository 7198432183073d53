namespace FenbeTix.Core.Models;

/// <summary>A step of a workflow.</summary>
public class WorkflowStep
{
}
