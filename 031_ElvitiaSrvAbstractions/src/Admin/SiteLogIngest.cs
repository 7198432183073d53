namespace Elvitia.Srv.Abstractions.Admin;

/// <summary>A batch of log lines a site sends for storage.</summary>
public sealed record SiteLogIngestRequest
{
    /// <summary>The lines in the batch.</summary>
    public IReadOnlyList<SiteLogLine> Entries { get; init; } = Array.Empty<SiteLogLine>();
}

/// <summary>One log line as a site reports it.</summary>
public sealed record SiteLogLine
{
    /// <summary>When the line was written, if the site supplied it.</summary>
    public DateTimeOffset? Ts { get; init; }

    /// <summary>The level as the site names it.</summary>
    public string? Level { get; init; }

    /// <summary>Where the line came from.</summary>
    public string? Source { get; init; }

    /// <summary>The message text.</summary>
    public string? Message { get; init; }
}

/// <summary>The answer to a <see cref="SiteLogIngestRequest"/>.</summary>
public sealed record LogIngestAck
{
    /// <summary>How many lines were accepted.</summary>
    public int Accepted { get; init; }
}
