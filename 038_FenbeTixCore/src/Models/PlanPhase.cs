namespace FenbeTix.Core.Models;

/// <summary>A node of a plan.</summary>
public class PlanPhase
{
    public string NodeId { get; set; } = "";
}
