using System.Text.Json;

namespace Zaltaria.Mcp;

/// <summary>One call an agent makes: the operation to run and the parameters it takes, such as window,
/// position, size, input, keys, an app to start with its arguments, or a file.</summary>
public sealed record AgentCall(
    string Op, string? WindowId = null, int X = 0, int Y = 0, int Width = 0, int Height = 0, int MaxEdgePx = 0,
    string? Format = null, string? Button = null, int ClickCount = 1, string? Text = null, string? Key = null,
    string[]? Modifiers = null, int DelayMs = 0, string? Grid = null, int ToX = 0, int ToY = 0, int Steps = 0,
    string? AppId = null, string[]? Args = null,
    string? File = null);

// ---- remote desktop gateway --------------------------------------------------------------------

/// <summary>A desktop gateway that serves only this host; a call for any other host fails as unreachable.</summary>
public sealed class LocalOnlyDesktopGateway : IRemoteDesktopGateway
{
    /// <summary>
    /// Null, empty or whitespace, "local" or "this" in any case, and "." all mean this host; any
    /// other id counts as remote.
    /// </summary>
    public bool IsLocal(string hostId) =>
        string.IsNullOrWhiteSpace(hostId) || hostId.Equals("local", StringComparison.OrdinalIgnoreCase)
        || hostId.Equals("this", StringComparison.OrdinalIgnoreCase) || hostId == ".";
    /// <summary>
    /// Always throws at the call itself rather than returning a faulted task, because the method is
    /// not async. This happens before the caller awaits and for any host id, local ones included.
    /// </summary>
    public Task<JsonElement> InvokeAsync(string hostId, AgentCall call, CancellationToken ct = default) =>
        throw new InvalidOperationException($"Host {hostId} is not reachable from this ZALTARIA instance.");
}
