namespace Elvitia.Inference.Models;

/// <summary>What a backend is asked to load.</summary>
public sealed class ModelLoadRequest
{
    public string ModelId { get; set; } = string.Empty;
    public string? FilePath { get; set; }
    public uint ContextSize { get; set; }
    public string? ShardDirectory { get; set; }
}
