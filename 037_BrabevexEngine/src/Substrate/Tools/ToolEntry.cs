namespace Brabevex.Engine.Substrate.Tools;

/// <summary>
/// One row in <see cref="ToolRegistry"/>. Each entry describes a COMPLETE skill — a cohesive action
/// composed of multiple interactions that accomplishes one intent (doc/5.TOOLS.md §2.2). A skill has a
/// natural-language FACE (<see cref="ToolId"/> — what the user's words are matched against) and a
/// definition: <see cref="HandlerKind"/> (how the handler is dispatched — in-process, external server or
/// spawned tool), <see cref="Contract"/> (the contract the handler offers) and optional
/// <see cref="ToolVerification"/> metadata for replayable readonly builtins. The registry matches a command
/// to its ToolEntry (Tools.md §2.2).
/// </summary>
/// <remarks>
/// Per the planning doc this is a record; does not participate in hot-path equality — the registry keys
/// on the string <see cref="ToolId"/> instead so dictionary lookups stay cheap.
/// </remarks>
public sealed record ToolEntry
{
    public required string ToolId { get; init; }
    public required string DisplayName { get; init; }
    public required ToolHandlerKind HandlerKind { get; init; }
    public required ToolContract Contract { get; init; }

    /// <summary>Optional InProcess dispatch key (e.g. a builtin name). Additive; defaults to null.</summary>
    public string? CodeSymbol { get; init; }

    /// <summary>Optional readonly-chain verification metadata. Additive; attach for replayable builtins.</summary>
    public ToolVerification? Verification { get; init; }

    /// <summary>How this skill is invoked and where it came from.</summary>
    public ToolSourceKind SourceKind { get; init; }

    /// <summary>For Mcp skills: id of the registered MCP server connection (null for non-MCP skills).</summary>
    public string? McpServerId { get; init; } = null;

    /// <summary>For Mcp skills: the tool name on the MCP server (null for non-MCP skills).</summary>
    public string? McpToolName { get; init; } = null;

    /// <summary>For Mcp skills: raw JSON-schema string carried verbatim from MCP. Null for non-MCP skills.</summary>
    public string? InputSchemaJson { get; init; } = null;

    /// <summary>Renders a one-line summary for diagnostics and response drafting.</summary>
    public string Render() => $"{ToolId} ({DisplayName}, {HandlerKind}, readOnly={Contract.ReadOnly})";
}
