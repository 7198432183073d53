namespace Elvitia.Srv.Abstractions.Admin;

/// <summary>Where a served site posts its own log lines on its node.</summary>
public static class SiteLogIngest
{
    /// <summary>The ingest path a site posts a <see cref="SiteLogIngestRequest"/> to.</summary>
    public const string Path = "/_srv/logs";

    /// <summary>True when <paramref name="path"/> is the ingest path (case-insensitive, trailing slash allowed).</summary>
    public static bool IsPath(string? path) =>
        path is not null && string.Equals(path.TrimEnd('/'), Path, StringComparison.OrdinalIgnoreCase);
}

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
