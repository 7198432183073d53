using System.Text.Json.Serialization;
using Brabevex.Engine.Reason.Understanding;

namespace Brabevex.Engine.Substrate.Tools;

/// <summary>How a plan step reaches execution — the one discriminator
/// <see cref="ToolRuntime"/> dispatches on, and the OCP seam of D-157 (closed
/// persisted domain, open runner registration).</summary>
public enum ToolHandlerKind : byte
{
    /// <summary>A Native Window shim for one declared CLI process.</summary>
    Cli = 0,

    /// <summary>The future in-process runner over the arm's sealed tables.</summary>
    InProcess = 1,

    /// <summary>A call to an external service (today, a scoped MCP server) over its
    /// advertised tools. The handler's future in-container/session lifecycle lands with
    /// the service; the discovery/call surface is complete now.</summary>
    Mcp = 2,
}
