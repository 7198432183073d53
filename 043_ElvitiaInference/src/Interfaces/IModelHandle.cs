namespace Elvitia.Inference.Interfaces;

/// <summary>A model loaded by a backend.</summary>
public interface IModelHandle : IDisposable
{
    string ModelId { get; }
    string FilePath { get; }
    bool IsLoaded { get; }
}
