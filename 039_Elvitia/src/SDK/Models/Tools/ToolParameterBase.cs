namespace Elvitia.SDK.Models.Tools;

/// <summary>A named value handed to a tool.</summary>
public class ToolParameterBase
{
    public string Name { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
}
