using Elvitia.Inference.Models;

namespace Elvitia.Inference.Interfaces;

/// <summary>A conversation over a loaded model.</summary>
public interface IChatSession : IDisposable
{
    IReadOnlyList<ChatMessage> History { get; }
    IAsyncEnumerable<string> ChatAsync(ChatMessage message, TextGenerationParams parameters, CancellationToken ct = default);
    ChatSessionState GetState();
    void AddMessage(ChatMessage message);
}
