using Elvitia.Srv.Abstractions.Nodes;

namespace Elvitia.Srv.Data;

public interface INodeStore
{
    Task<IReadOnlyList<NodeDescriptor>> ListAsync(CancellationToken cancellationToken = default);
    Task<NodeDescriptor?> GetAsync(string id, CancellationToken cancellationToken = default);
    Task UpsertAsync(NodeDescriptor node, CancellationToken cancellationToken = default);
    /// <summary>
    /// Deleting a node keeps its runtime id; EnsureRuntimeIdAsync returns that same id when called
    /// again.
    /// </summary>
    Task<bool> DeleteAsync(string id, CancellationToken cancellationToken = default);

    /// <summary>
    /// The node's stable integer runtime id, allocated on first use (monotonic, max existing + 1)
    /// and persisted so it survives restarts and sync deletes. For Docker nodes this named the
    /// <c>dsi-app-{id}</c> container and the host port <c>101{id}</c>; it survives a host/arch
    /// change because the new host is re-registered under the same <paramref name="nodeId"/>.
    /// </summary>
    Task<int> EnsureRuntimeIdAsync(string nodeId, CancellationToken cancellationToken = default);
}
