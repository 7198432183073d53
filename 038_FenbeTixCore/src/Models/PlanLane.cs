namespace FenbeTix.Core.Models;

/// <summary>A node of a plan.</summary>
public class PlanLane
{
    public string NodeId { get; set; } = "";
}
