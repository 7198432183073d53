using System.Runtime.CompilerServices;
using System.Text;
using Elvitia.Inference.Interfaces;
using Elvitia.Inference.Models;

namespace Elvitia.Inference.Brabevex;

/// <summary>
/// A chat session backed by a Brabevex brain. Each <see cref="ChatAsync"/> call
/// answers one turn through the loaded brain, records it in the history, and
/// streams the reply as sentence-sized chunks.
/// </summary>
public sealed class BrabevexChatSession : IChatSession
{
    private readonly BrabevexModelHandle _handle;
    private readonly global::Brabevex.Engine.Reason.Session _session = new();
    private readonly List<ChatMessage> _history = [];

    internal BrabevexChatSession(BrabevexModelHandle handle, string? systemPrompt)
    {
        _handle = handle;
        if (!string.IsNullOrWhiteSpace(systemPrompt))
            _history.Add(new ChatMessage(ChatRole.System, systemPrompt));
    }

    /// <inheritdoc />
    public IReadOnlyList<ChatMessage> History => _history;

    /// <inheritdoc />
    public async IAsyncEnumerable<string> ChatAsync(
        ChatMessage message,
        TextGenerationParams parameters,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        if (message is null) throw new ArgumentNullException(nameof(message));
        // Respond is checked as well as IsLoaded, because Dispose on the handle clears it.
        if (_handle.Respond is null || !_handle.IsLoaded)
            throw new InvalidOperationException("Brabevex brain is not loaded.");

        // The user turn is recorded before the brain runs, so if Respond throws, the history keeps
        // the user message with no assistant reply after it.
        _history.Add(new ChatMessage(message.Role, message.Content));

        // The brain produces the whole reply before anything is yielded, so cancellation during
        // the call depends on Respond honouring the token; a null reply becomes an empty string
        // and yields no chunks.
        var reply = await _handle.Respond(_session, message.Content, ct).ConfigureAwait(false) ?? string.Empty;
        // Flushes the store and may queue a delta upload; this runs before the reply is yielded,
        // so every completed turn is persisted even if the consumer stops enumerating early.
        _handle.PublicSync?.AfterTurn();
        _history.Add(new ChatMessage(ChatRole.Assistant, reply));

        // Sentence-size chunking gives consumers a familiar streaming shape even
        // though the brain has already produced the full answer.
        foreach (var piece in SplitForStreaming(reply))
        {
            // Cancellation is checked between chunks only; the reply is already in the history by
            // then, so cancelling mid-stream does not undo the turn.
            ct.ThrowIfCancellationRequested();
            yield return piece;
        }
    }

    /// <inheritdoc />
    public ChatSessionState GetState() => new()
    {
        PastTokensCount = _history.Count,
        ConsumedTokensCount = _history.Count,
        LastTokensCapacity = 0,
        ConsumedSessionCount = 0
    };

    /// <inheritdoc />
    public void AddMessage(ChatMessage message)
    {
        if (message is null) throw new ArgumentNullException(nameof(message));
        _history.Add(message);
    }

    /// <inheritdoc />
    public void Dispose() => _session.Reset();

    /// <summary>
    /// Splits after each '.', '!' or '?', keeping one following space with its chunk. For example,
    /// "Hi. Ok!" yields "Hi. " and then "Ok!". Joining the chunks always gives back the original
    /// text.
    /// </summary>
    private static IEnumerable<string> SplitForStreaming(string text)
    {
        if (string.IsNullOrEmpty(text)) yield break;

        var current = new StringBuilder();
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            current.Append(ch);
            if (ch is '.' or '!' or '?')
            {
                // Keep the following space with the sentence so the joined
                // stream reads naturally.
                if (i + 1 < text.Length && text[i + 1] == ' ')
                {
                    current.Append(' ');
                    i++;
                }
                yield return current.ToString();
                current.Clear();
            }
        }
        // Trailing text with no closing punctuation is yielded as the last chunk.
        if (current.Length > 0) yield return current.ToString();
    }
}
