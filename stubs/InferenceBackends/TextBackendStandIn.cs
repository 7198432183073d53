// Stand-in for the native text-inference runtimes (LLamaSharp/llama.cpp, ONNX Runtime GenAI, the
// hosted Llogos runtime): their libraries and model weights can't be had here. The backend takes
// its configuration and refuses every load through the contract's own error path.
using Elvitia.Inference.Interfaces;
using Elvitia.Inference.Models;

namespace Elvitia.Inference;

public abstract class TextBackendStandIn : ITextInferenceBackend
{
    public abstract string BackendName { get; }

    public BackendConfiguration? Configuration { get; private set; }

    public Task ConfigureAsync(BackendConfiguration config)
    {
        Configuration = config;
        return Task.CompletedTask;
    }

    public Task<IModelHandle> LoadModelAsync(ModelLoadRequest request) =>
        Task.FromException<IModelHandle>(new NotSupportedException(
            $"{BackendName} runtime is not available on this machine; model {request.ModelId} was not loaded."));

    public void UnloadModel(IModelHandle handle) => handle.Dispose();

    public Task<IChatSession> CreateChatSessionAsync(IModelHandle handle, string? systemPrompt = null) =>
        Task.FromException<IChatSession>(new InvalidOperationException($"{BackendName} has no loaded model."));

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
