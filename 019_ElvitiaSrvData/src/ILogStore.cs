using Elvitia.Srv.Abstractions.Admin;

namespace Elvitia.Srv.Data;

/// <summary>
/// Centralized log entries from nodes ride on each node's heartbeat; one batched write per
/// node replaces a per-request logging call.
/// </summary>
public interface ILogStore
{
    /// <summary>
    /// Takes one node's heartbeat batch in a single write instead of a call per entry.
    /// </summary>
    Task AppendAsync(IReadOnlyList<LogEntry> entries, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<LogEntry>> QueryAsync(LogQuery query, CancellationToken cancellationToken = default);
    /// <summary>
    /// Time-based counterpart to ClearAsync, which removes by site instead.
    /// </summary>
    Task<int> PruneAsync(DateTimeOffset cutoffUtc, CancellationToken cancellationToken = default);

    /// <summary>Deletes all logs, or only one site's (<paramref name="siteId"/>) when set. Returns the number removed.</summary>
    Task<int> ClearAsync(string? siteId, CancellationToken cancellationToken = default);
}
