using Zaltaria.Core;
using Zaltaria.Core.Files;

namespace Zaltaria.Mcp;

/// <summary>
/// Facade over a peer's file surface for the MCP filesystem tools: list the known
/// hosts, list a host's areas, and <c>list/stat/read/write/delete</c> on a host's Area.
/// </summary>
public interface IRemoteFileGateway
{
    /// <summary>
    /// True when hostId names this machine, letting callers tell the local host apart from
    /// networked peers.
    /// </summary>
    bool IsLocal(string hostId);
    Task<IReadOnlyList<FilePeerHost>> ListHostsAsync(CancellationToken ct = default);
    Task<IReadOnlyList<RemoteFileAreaInfo>> AreasAsync(string hostId, CancellationToken ct = default);
    Task<IReadOnlyList<FileListEntry>> ListAsync(string hostId, string areaId, string path, CancellationToken ct = default);
    Task<(long Size, DateTimeOffset ModifiedUtc)> StatAsync(string hostId, string areaId, string path, CancellationToken ct = default);
    /// <summary>
    /// Reads a slice of the file starting at offset, reading at most length bytes; length is an
    /// int, so one call returns under 2 GiB.
    /// </summary>
    Task<byte[]> ReadAsync(string hostId, string areaId, string path, long offset, int length, CancellationToken ct = default);
    /// <summary>
    /// The actor string is passed with writes and deletes.
    /// </summary>
    Task WriteAsync(string hostId, string areaId, string path, byte[] body, string actor, CancellationToken ct = default);
    Task DeleteAsync(string hostId, string areaId, string path, string actor, CancellationToken ct = default);
}
