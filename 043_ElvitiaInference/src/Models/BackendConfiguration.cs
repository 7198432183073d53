using Microsoft.Extensions.Logging;

namespace Elvitia.Inference.Models;

/// <summary>Runtime settings a host hands to a backend before it loads anything.</summary>
public sealed class BackendConfiguration
{
    public List<string> SearchDirectories { get; } = new();
    public bool ShowLogs { get; set; }
    public string? Runtime { get; set; }
    public bool AutoFallback { get; set; }
    public bool SkipCheck { get; set; }
    public string? LibraryPath { get; set; }
    public string? SecondaryLibraryPath { get; set; }
    public Action<LogLevel, string>? LogCallback { get; set; }
}
