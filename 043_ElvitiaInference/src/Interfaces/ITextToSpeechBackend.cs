using Elvitia.Inference.Models;

namespace Elvitia.Inference.Interfaces;

/// <summary>A text-to-speech runtime.</summary>
public interface ITextToSpeechBackend
{
    Task ConfigureAsync(BackendConfiguration config);
}
