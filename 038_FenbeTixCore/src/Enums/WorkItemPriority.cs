namespace FenbeTix.Core.Enums;

/// <summary>Ordered lowest to highest, so sorting by value sorts by urgency.</summary>
public enum WorkItemPriority
{
    Low,
    Medium,
    High,
    Critical
}
