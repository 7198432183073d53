using Elvitia.Inference.Models;

namespace Elvitia.Inference.Interfaces;

/// <summary>A speech-to-text runtime.</summary>
public interface ISpeechToTextBackend
{
    Task ConfigureAsync(BackendConfiguration config);
}
