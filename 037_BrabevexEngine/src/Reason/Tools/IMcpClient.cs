using System.Collections.Generic;
using System.Text.Json;

namespace Brabevex.Engine.Reason.Tools;

/// <summary>
/// The narrow surface the engine depends on for an MCP server. Two shapes: a network-served
/// companion (<see cref="Tools.McpClient"/> — Brain, Code) and one the engine holds inside the FF1
/// container itself (an in-cartridge service the arm registers; <c>RequiresAccount == false</c>).
/// <para>
/// Tools owns this narrow client surface rather than reaching into a server process directly, so
/// each MCP server can evolve behind it without the engine seeing the seam.
/// </para>
/// </summary>
public interface IMcpClient
{
    /// <summary>The <c>source_id</c> this client's tools come from on the substrate side.</summary>
    string ServerId { get; }

    /// <summary>Human-readable display name for the picker.</summary>
    string DisplayName { get; }

    /// <summary>
    /// <c>true</c> for a server gated by account auth (Brain: login before calling). <c>false</c> for
    /// a server the engine holds in the FF1 container itself (an in-cartridge service, like Code) — no
    /// authentication needed, the client is connected at arm time.
    /// </summary>
    bool RequiresAccount { get; }

    /// <summary>Look up the tools the server advertises.</summary>
    IReadOnlyList<McpToolDescriptor> ListTools();

    /// <summary>Invoke a tool on the server.</summary>
    McpCallResult Call(string toolName, string argumentsJson);
}
