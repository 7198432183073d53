namespace Brabevex.Engine.Reason.Tools;

using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.Tools;

/// <summary>
/// Ambient harness wiring threaded into every tool handler call without
/// widening each handler's positional args. Default instance leaves every
/// optional part unset.
/// </summary>
/// <param name="StateDirectory">
/// Directory for state files; optional pass-through when the handler needs path info.
/// </param>
/// <param name="CapabilityGaps">
/// Sink for capability-gap records when a route hands to a handler that cannot serve.
/// Null discards gaps.
/// </param>
/// <param name="ToolSpecs">
/// Proposals sink for the built-in <c>tool.author</c> handler. Null when
/// the harness did not wire a spec store.
/// </param>
/// <param name="UserConfirmed">
/// True when the caller / user-facing channel has confirmed the user intends this
/// exact tool invocation.
/// </param>
/// <param name="AccountId">
/// Opaque account/credential context for MCP tools with <c>RequiresAccount = true</c>.
/// </param>
/// <param name="ArgumentsJson">
/// JSON object of arguments mapped from the interpreter's free-text payload
/// for MCP <c>tools/call</c>.
/// </param>
/// <param name="McpClients">
/// MCP clients keyed by server id, wired by the caller for
/// dynamically merged <c>mcp.*</c> entries. Null when no clients are connected.
/// </param>
public sealed record ToolInvokeContext(
    string? StateDirectory = null,
    CapabilityGapStore? CapabilityGaps = null,
    ToolSpecStore? ToolSpecs = null,
    bool UserConfirmed = false,
    string? AccountId = null,
    string? ArgumentsJson = null,
    IReadOnlyDictionary<string, IMcpClient>? McpClients = null);

/// <summary>Outcome of running one physical tool.</summary>
public sealed record ToolResult(
    int ExitCode,
    string StdOut,
    string StdErr,
    bool TimedOut = false);
