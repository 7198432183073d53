using Elvitia.Mail.Smtp;

namespace Elvitia.Mail.Host;

/// <summary>
/// Holds the queue drainer, the EHLO name and the proxy token for outbound delivery.
/// </summary>
public sealed class OutboundRuntime(QueueDrainer drainer, string? heloName, string? proxyToken)
{
    public QueueDrainer Drainer { get; } = drainer;
    public string? HeloName { get; } = heloName;
    internal string? ProxyToken { get; } = proxyToken;

    /// <summary>
    /// Only HeloName is printed, so logging this object does not write out ProxyToken.
    /// </summary>
    public override string ToString()
        => "OutboundRuntime { HeloName = " + (HeloName ?? "(none)") + " }";
}

/// <summary>JSON row for an outbound queue item.</summary>
public sealed record OutboundQueueItemDto
{
    /// <summary>
    /// Required members must be set in the object initializer; Attempts and LastError may be
    /// omitted.
    /// </summary>
    public required string Id { get; init; }
    public required string To { get; init; }
    public required string From { get; init; }
    public required string State { get; init; }
    public int Attempts { get; init; }
    public required string CreatedUtc { get; init; }
    public required string NextAttemptUtc { get; init; }
    public string? LastError { get; init; }
}

/// <summary>JSON shape for the outbound delivery status.</summary>
public sealed record OutboundStatusResponse
{
    public required string HeloName { get; init; }
    public required bool   HeloValid { get; init; }
    public required string ReportingMta { get; init; }
    public required string Path { get; init; }
    public required IReadOnlyList<int> BackoffMinutes { get; init; }
    /// <summary>
    /// These three are optional and stay zero when not set.
    /// </summary>
    public double MaxAgeHours { get; init; }
    public int MaxAttempts { get; init; }
    public double DelayNoticeAfterHours { get; init; }
    public required IReadOnlyDictionary<string, int> QueueCounts { get; init; }
    public required IReadOnlyList<OutboundQueueItemDto> Pending { get; init; }
    public required IReadOnlyList<OutboundQueueItemDto> RecentBounces { get; init; }
}

/// <summary>Body for an outbound domain probe.</summary>
public sealed record OutboundProbeRequest
{
    public required string Domain { get; init; }
}
