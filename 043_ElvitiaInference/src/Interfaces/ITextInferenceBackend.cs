using Elvitia.Inference.Models;

namespace Elvitia.Inference.Interfaces;

/// <summary>A text-generation runtime: configure, load models, open chat sessions.</summary>
public interface ITextInferenceBackend : IAsyncDisposable
{
    string BackendName { get; }
    Task ConfigureAsync(BackendConfiguration config);
    Task<IModelHandle> LoadModelAsync(ModelLoadRequest request);
    void UnloadModel(IModelHandle handle);
    Task<IChatSession> CreateChatSessionAsync(IModelHandle handle, string? systemPrompt = null);
}
