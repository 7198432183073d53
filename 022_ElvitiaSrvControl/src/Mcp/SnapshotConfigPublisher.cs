using Elvitia.Srv.Control.Snapshot;
using Elvitia.Srv.Mcp;

namespace Elvitia.Srv.Control.Mcp;

/// <summary>
/// The MCP catalogue's seam onto the snapshot publisher. A config change made by an agent
/// propagates through the same <see cref="SnapshotBuilder"/> the HTTP handlers use.
/// </summary>
public sealed class SnapshotConfigPublisher(SnapshotBuilder builder) : IConfigPublisher
{
    /// <inheritdoc />
    public Task<long> PublishAsync(CancellationToken cancellationToken) => builder.PublishAsync(cancellationToken);
}
