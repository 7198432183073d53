/*
 * Answers file requests on behalf of this host only. IsLocal counts a blank id, "local", "this" in
 * any case, or "." as this host. ListHostsAsync reports a single entry for this machine. Each
 * area, list, stat, read, write and delete call returns an already-faulted task holding a
 * host_offline FileAreaException, whatever host id it gets.
 */
using Zaltaria.Core.Files;

namespace Zaltaria.Mcp;

/// <summary>A file gateway that knows only this host; every request for a host's areas or files fails as offline.</summary>
public sealed class LocalOnlyFileGateway : IRemoteFileGateway
{
    /// <summary>
    /// For example, "LOCAL" and "   " both count as local, while "local2" does not.
    /// </summary>
    public bool IsLocal(string hostId) =>
        string.IsNullOrWhiteSpace(hostId) || hostId.Equals("local", StringComparison.OrdinalIgnoreCase)
        || hostId.Equals("this", StringComparison.OrdinalIgnoreCase) || hostId == ".";

    /// <summary>
    /// The entry has id "local", the machine name plus " ZALTARIA", Self true and AllowAgents
    /// false, and AllowDesktop keeps its default of false.
    /// </summary>
    public Task<IReadOnlyList<FilePeerHost>> ListHostsAsync(CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<FilePeerHost>>([new FilePeerHost("local", Environment.MachineName + " ZALTARIA", true, false)]);

    /// <summary>
    /// The failure comes back inside the task rather than being thrown, so callers see it only when
    /// they await.
    /// </summary>
    public Task<IReadOnlyList<RemoteFileAreaInfo>> AreasAsync(string hostId, CancellationToken ct = default) => Task.FromException<IReadOnlyList<RemoteFileAreaInfo>>(Remote(hostId));
    public Task<IReadOnlyList<FileListEntry>> ListAsync(string hostId, string areaId, string path, CancellationToken ct = default) => Task.FromException<IReadOnlyList<FileListEntry>>(Remote(hostId));
    public Task<(long Size, DateTimeOffset ModifiedUtc)> StatAsync(string hostId, string areaId, string path, CancellationToken ct = default) => Task.FromException<(long Size, DateTimeOffset ModifiedUtc)>(Remote(hostId));
    public Task<byte[]> ReadAsync(string hostId, string areaId, string path, long offset, int length, CancellationToken ct = default) => Task.FromException<byte[]>(Remote(hostId));
    public Task WriteAsync(string hostId, string areaId, string path, byte[] body, string actor, CancellationToken ct = default) => Task.FromException(Remote(hostId));
    public Task DeleteAsync(string hostId, string areaId, string path, string actor, CancellationToken ct = default) => Task.FromException(Remote(hostId));

    private static FileAreaException Remote(string hostId) =>
        new("host_offline", $"Host {hostId} is not reachable from this ZALTARIA instance.");
}
