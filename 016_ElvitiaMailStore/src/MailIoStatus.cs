using AlnoVio.Execution;

namespace Elvitia.Mail.Store;

/// <summary>
/// The states of the inbound and outbound I/O lights.
/// </summary>
public sealed record MailIoLights(string Inbound, string Outbound);

/// <summary>
/// Pure classifiers for the two I/O lights on the mail status bar —
/// extracted so the rules are testable without a running service.
/// </summary>
public static class MailIoStatus
{
    /// <summary>
    /// Inbound is up when the inbound listener is listening. Outbound shows
    /// a bounce first, then a down path, then queue trouble, else the path.
    /// </summary>
    public static MailIoLights Combine(
        bool inboundListening,
        string? outboundPath,
        string? queueWorst)
    {
        var inbound = inboundListening ? "up" : "down";
        // With no path reported, the light shows "omitted".
        var path = string.IsNullOrWhiteSpace(outboundPath) ? "omitted" : outboundPath.Trim().ToLowerInvariant();
        var queue = string.IsNullOrWhiteSpace(queueWorst) ? "ok" : queueWorst.Trim().ToLowerInvariant();
        // Precedence is bounced, then path "down", then deferred, then queued, then the path
        // itself. For example, deferred with path "up" gives "deferred"; with "down" it gives
        // "down". Any other queue value falls through to the path.
        var outbound = queue switch
        {
            "bounced" => "bounced",
            _ => path == "down" ? "down" : queue switch
            {
                "deferred" => "deferred",
                "queued" => "queued",
                _ => path,
            },
        };
        return new MailIoLights(inbound, outbound);
    }

    /// <summary>
    /// Worst state across the service's own outbound queue: bounced beats
    /// deferred beats queued beats ok.
    /// </summary>
    public static string QueueWorst(ElvitiaDatabase db)
    {
        ArgumentNullException.ThrowIfNull(db);
        var rows = MailSql.Query(db,
            "SELECT state FROM send_queue");
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in rows.Rows)
        {
            // A null or blank state counts as queued, matching StatusOf.
            var s = row[0].IsNullLike || string.IsNullOrWhiteSpace(row[0].AsString)
                ? "queued"
                : row[0].AsString.Trim().ToLowerInvariant();
            seen.Add(s);
        }
        if (seen.Contains("bounced")) return "bounced";
        if (seen.Contains("deferred")) return "deferred";
        if (seen.Contains("queued")) return "queued";
        // Other states, such as delivered, or an empty queue, give "ok".
        return "ok";
    }
}
