using Elvitia.Srv.Abstractions.Admin;
using LogLevel = Elvitia.Srv.Abstractions.Admin.LogLevel;

namespace Elvitia.Srv.Host.Logging;

/// <summary>
/// Builds capture-sink entries (CONSOLE-HOSTED-PEER-SPEC §5.1). A served site's console
/// output has no other console (the peer is the process — nobody is watching), so the
/// lead captures it into its own stream under a per-site stream key. Also home of the
/// pure raw-log ingest binding (CONSOLE-HOSTED-PEER-SPEC §8.2), tested in isolation.
/// </summary>
internal static class SiteLogs
{
    /// <summary>Shared per-line cap — the imports-page logs: message 2000 chars.</summary>
    public const int MaxMessageChars = 2000;

    /// <summary>HTTP context key under which the site id is kept.</summary>
    public const string HttpContextSiteKey = "srv.site";

    /// <summary>
    /// Build one capture-sink entry: both ids, source defaulted per kind, timestamp
    /// defaulted to now, message truncated.
    /// </summary>
    public static LogEntry Capture(
        string siteId,
        string? nodeId,
        LogKind kind,
        LogLevel level,
        string? source,
        string message,
        DateTimeOffset? timestampUtc = null) => new()
        {
            TimestampUtc = timestampUtc ?? DateTimeOffset.UtcNow,
            Level = level,
            Kind = kind,
            SiteId = siteId,
            NodeId = nodeId,
            Source = source ?? SourceFor(kind),
            Message = Truncate(message),
        };

    /// <summary>
    /// Bind a local peer's raw capture lines into canonical entries (§8.2): messages
    /// truncated, levels parsed loosely (unknown → information), sources trimmed,
    /// blank/empty lines dropped, batch capped at 100 lines.
    /// </summary>
    public static IReadOnlyList<LogEntry> Bind(string siteId, string? nodeId, SiteLogIngestRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A null entry list is treated as empty.
        var lines = request.Entries ?? Array.Empty<SiteLogLine>();
        if (lines.Count == 0) return Array.Empty<LogEntry>();

        var take = Math.Min(lines.Count, 100);
        var entries = new List<LogEntry>(take);
        for (var i = 0; i < take; i++)
        {
            var line = lines[i];
            // Null lines and whitespace-only messages are skipped without any error.
            if (line is null || string.IsNullOrWhiteSpace(line.Message)) continue;
            entries.Add(Capture(
                siteId,
                nodeId,
                KindForSource(line.Source),
                ParseLevel(line.Level),
                string.IsNullOrWhiteSpace(line.Source) ? "console" : line.Source!.Trim(),
                line.Message,
                line.Ts));
        }
        return entries;
    }

    /// <summary>
    /// Loose level parse for raw capture lines: trace → Trace, debug → Debug,
    /// info(rmation)/log → Information, warn(ing) → Warning, error → Error,
    /// fatal/critical → Critical; unknown → Information (§8.2).
    /// </summary>
    public static LogLevel ParseLevel(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return LogLevel.Information;
        return value.Trim().ToLowerInvariant() switch
        {
            "trace" => LogLevel.Trace,
            "debug" => LogLevel.Debug,
            "info" or "information" or "log" => LogLevel.Information,
            "warn" or "warning" => LogLevel.Warning,
            "error" => LogLevel.Error,
            "fatal" or "critical" => LogLevel.Critical,
            _ => LogLevel.Information,
        };
    }

    /// <summary>Cap one line's message at <see cref="MaxMessageChars"/>.</summary>
    public static string Truncate(string message)
    {
        // A null or empty message becomes an empty string instead of throwing.
        if (string.IsNullOrEmpty(message)) return string.Empty;
        // Keeps MaxMessageChars - 1 characters and appends an ellipsis, so a capped message is
        // exactly 2000 characters. A 2500-character message becomes 1999 characters plus "…", and
        // a message of exactly 2000 is kept whole.
        return message.Length <= MaxMessageChars ? message : message[..(MaxMessageChars - 1)] + "…";
    }

    /// <summary>
    /// Platform and any kind not listed here both map to "platform".
    /// </summary>
    private static string SourceFor(LogKind kind) => kind switch
    {
        LogKind.Stdout => "stdout",
        LogKind.Stderr => "stderr",
        LogKind.Access => "access",
        _ => "platform",
    };

    /// <summary>
    /// "console" itself falls through to the default arm, which yields Stdout.
    /// </summary>
    private static LogKind KindForSource(string? source) => source?.Trim().ToLowerInvariant() switch
    {
        "stdout" => LogKind.Stdout,
        "stderr" => LogKind.Stderr,
        "access" => LogKind.Access,
        "platform" => LogKind.Platform,
        _ => LogKind.Stdout,
    };
}
