namespace Elvitia.SDK.Models.Tools;

/// <summary>A parameter a tool declares.</summary>
public class ToolParameter : ToolParameterBase
{
    public string Description { get; set; } = string.Empty;
    public bool IsRequired { get; set; }
}
