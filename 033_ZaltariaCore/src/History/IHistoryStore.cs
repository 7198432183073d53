namespace Zaltaria.Core.History;

/// <summary>Append-only call log.</summary>
public interface IHistoryStore
{
    /// <summary>
    /// Call before AppendAsync or ListRecentAsync.
    /// </summary>
    Task EnsureCreatedAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Append a record. <paramref name="args"/> are scrubbed against the known-sensitive key list and,
    /// when <paramref name="redactTypedText"/> is true and <paramref name="toolName"/> is a type_text-like tool,
    /// replaced with { "redacted": true, "length": N }.
    /// </summary>
    Task AppendAsync(
        string agentId,
        string? agentName,
        string toolName,
        IReadOnlyDictionary<string, object?>? args,
        bool success,
        string? errorCode,
        int durationMs,
        bool redactTypedText,
        CancellationToken cancellationToken = default);

    /// <summary>Last N records, newest first.</summary>
    Task<IReadOnlyList<ToolCallRecord>> ListRecentAsync(int take, CancellationToken cancellationToken = default);
}
