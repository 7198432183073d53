namespace FenbeTix.Core.Enums;

/// <summary>
/// Keys an issue list can be ordered by.
/// </summary>
public enum IssueSortField
{
    Number,
    Created,
    Activity,
    Priority
}
