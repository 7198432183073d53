namespace Elvitia.SDK.Models.Tools;

/// <summary>A tool run that is ready to go: what it is doing and the work that yields its output.</summary>
public class ToolExecutionContext
{
    public string ExecutionMessage { get; set; } = string.Empty;
    public Task<string>? ExecutionTask { get; set; }
}
