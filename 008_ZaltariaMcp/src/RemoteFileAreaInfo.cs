namespace Zaltaria.Mcp;

/// <summary>A host the file views can reach: its id, its name, whether it is this host, and whether agents
/// and the desktop are allowed there.</summary>
public sealed record FilePeerHost(string HostId, string Name, bool Self, bool AllowAgents, bool AllowDesktop = false);

/// <summary>A file area on a host: its id, its display name, what may be done in it, and the largest file it takes.</summary>
public sealed record RemoteFileAreaInfo(string Id, string DisplayName, bool AllowRead, bool AllowWrite, bool AllowDelete, long MaxFileBytes);
