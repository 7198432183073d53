namespace FenbeTix.Core.Models;

/// <summary>A node of a plan.</summary>
public class PlanStage
{
    public string NodeId { get; set; } = "";
}
