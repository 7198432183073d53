namespace Elvitia.Inference.Models;

/// <summary>Token counters of a chat session.</summary>
public sealed class ChatSessionState
{
    public int PastTokensCount { get; set; }
    public int ConsumedTokensCount { get; set; }
    public int LastTokensCapacity { get; set; }
    public int ConsumedSessionCount { get; set; }
}
