using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Elvitia.Host.Core.Models;
using Elvitia.Inference.Interfaces;
using Elvitia.Inference.Models;
using Elvitia.Protos.V1;
using Microsoft.Extensions.Logging;

namespace Elvitia.Host.Core.Services;

/// <summary>
/// Open inference sessions of this host: each is a chat session over a loaded model's text
/// backend, keyed by its inference id.
/// </summary>
public class InferenceService
{
    /// <summary>
    /// Stats of one inference. They change only when a send finishes its stream.
    /// </summary>
    private sealed class OpenInference
    {
        public required string SessionId { get; init; }
        public required IChatSession Chat { get; init; }
        public int LastMessageTokenCount;
        public int SessionTokenCount;
        public int LastMessageComputeTimeMs;
        public int SessionComputeTimeMs;
    }

    private readonly ModelService _models;
    private readonly ILogger<InferenceService> _logger;
    /// <summary>
    /// Keyed by the inference id made in CreateAsync, not by session id; one session can hold
    /// several inferences.
    /// </summary>
    private readonly ConcurrentDictionary<string, OpenInference> _open = new();

    public InferenceService(ModelService models, ILogger<InferenceService> logger)
    {
        _models = models;
        _logger = logger;
    }

    public int OpenSessionCount => _open.Count;

    /// <summary>
    /// Opens a chat over the model the request names (empty: the default loaded text model);
    /// fails as <see cref="InferenceModelResolver.Resolve"/> does when no such model is loaded.
    /// </summary>
    public virtual async Task<CreateInferenceResponse> CreateAsync(CreateInferenceRequest request)
    {
        LocalModel model = InferenceModelResolver.Resolve(_models.LocalModels, request.ModelName, AIModelTypes.TextGeneration);
        var backend = model.Backend ?? throw new InvalidOperationException($"Model {model.AIModel.Name} has no backend.");
        // A blank or whitespace prompt is passed as null rather than as an empty prompt.
        var chat = await backend.CreateChatSessionAsync(model.ModelHandle!,
            string.IsNullOrWhiteSpace(request.InitializationPrompt) ? null : request.InitializationPrompt);

        // "N" gives 32 hex digits without hyphens.
        var inferenceId = Guid.NewGuid().ToString("N");
        _open[inferenceId] = new OpenInference { SessionId = request.SessionId, Chat = chat };
        _logger.LogInformation("Inference {InferenceId} opened on {Model}.", inferenceId, model.AIModel.Name);
        return new CreateInferenceResponse { SessionId = request.SessionId, InferenceId = inferenceId };
    }

    /// <summary>Runs one user turn and streams the reply as text chunks.</summary>
    public virtual async IAsyncEnumerable<SendInferenceResponse> SendAsync(SendInferenceRequest request, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // This iterator body runs on the first MoveNext, so an unknown id throws inside the
        // caller's await foreach, not at the call.
        if (!_open.TryGetValue(request.InferenceId, out var open))
            throw new KeyNotFoundException($"No open inference {request.InferenceId}.");

        var watch = Stopwatch.StartNew();
        // The token counts kept below are the number of chunks the backend yields.
        var count = 0;
        await foreach (var chunk in open.Chat.ChatAsync(new ChatMessage(ChatRole.User, request.Text ?? ""), new TextGenerationParams(), cancellationToken))
        {
            count++;
            yield return new SendInferenceResponse
            {
                SessionId = request.SessionId,
                InferenceId = request.InferenceId,
                Id = Guid.NewGuid().ToString("N"),
                Type = InferenceResponseTypes.Text,
                Content = chunk,
                AuthorRole = "assistant",
            };
        }

        // Reached only when the stream ends normally. A cancelled or failing send, or a consumer
        // that stops early, leaves the stats unchanged. Example: sends of 12 and 30 chunks give
        // LastMessageTokenCount 30 and SessionTokenCount 42.
        open.LastMessageTokenCount = count;
        open.SessionTokenCount += count;
        open.LastMessageComputeTimeMs = (int)watch.ElapsedMilliseconds;
        open.SessionComputeTimeMs += open.LastMessageComputeTimeMs;
    }

    public virtual InferenceStatsResponse GetStats(InferenceStatsRequest request)
    {
        // An unknown id is answered with Success false rather than an exception.
        if (!_open.TryGetValue(request.InferenceId, out var open))
            return new InferenceStatsResponse { SessionId = request.SessionId, InferenceId = request.InferenceId, Success = false };
        return new InferenceStatsResponse
        {
            SessionId = request.SessionId,
            InferenceId = request.InferenceId,
            Success = true,
            LastMessageTokenCount = open.LastMessageTokenCount,
            SessionTokenCount = open.SessionTokenCount,
            LastMessageComputeTimeMs = open.LastMessageComputeTimeMs,
            SessionComputeTimeMs = open.SessionComputeTimeMs,
        };
    }

    public virtual CloseInferenceResponse Close(CloseInferenceRequest request)
    {
        // Removing first means a second Close of the same id gets false and disposes nothing. open
        // is null when nothing was removed.
        var closed = _open.TryRemove(request.InferenceId, out var open);
        open?.Chat.Dispose();
        if (closed)
            _logger.LogInformation("Inference {InferenceId} closed ({Reason}).", request.InferenceId, request.Reason);
        return new CloseInferenceResponse { SessionId = request.SessionId, InferenceId = request.InferenceId, Success = closed };
    }

    /// <summary>Closes every open inference as the host shuts down.</summary>
    public Task CloseAllAtHostClosingAsync()
    {
        // Iterates a snapshot; each Close removes its own entry.
        foreach (var (id, open) in _open.ToArray())
            Close(new CloseInferenceRequest { SessionId = open.SessionId, InferenceId = id, Reason = InferenceCloseReasons.CloseHostClosing });
        return Task.CompletedTask;
    }
}
