using System.Text.Json;

namespace Zaltaria.Mcp;

/// <summary>
/// Carries an <see cref="AgentCall" /> to a host's desktop and returns that host's JSON reply.
/// </summary>
public interface IRemoteDesktopGateway
{
    /// <summary>True when hostId names this machine.</summary>
    bool IsLocal(string hostId);

    Task<JsonElement> InvokeAsync(string hostId, AgentCall call, CancellationToken ct = default);
}
