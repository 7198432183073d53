/*
 * Writes audit entries and reads them back for a time window, optionally narrowed by actor or
 * target and capped at 200.
 */
using Elvitia.Srv.Abstractions.Admin;

namespace Elvitia.Srv.Data;

public interface IAuditStore
{
    Task WriteAsync(AuditEntry entry, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<AuditEntry>> QueryAsync(DateTimeOffset fromUtc, DateTimeOffset toUtc, string? actorId = null, string? targetId = null, int limit = 200, CancellationToken cancellationToken = default);
}
