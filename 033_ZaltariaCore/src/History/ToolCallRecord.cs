namespace Zaltaria.Core.History;

/// <summary>One recorded tool call, as listed on the history page and by <c>/api/v1/history</c>.</summary>
public sealed record ToolCallRecord(
    DateTimeOffset TimestampUtc,
    string ToolName,
    string? AgentId,
    string? AgentName,
    bool Success,
    string? ErrorCode,
    int DurationMs,
    string? ArgsSummary);
