namespace Zaltaria.Abstractions;

/// <summary>Product identity strings shared across hosts and clients.</summary>
public static class ProductInfo
{
    /// <summary>
    /// Shared by hosts and clients, so changing these values changes the contract on both sides.
    /// </summary>
    public const string Name = "ZALTARIA";

    /// <summary>Default loopback listen URL for the embedded MCP server.</summary>
    public const string DefaultListenUrl = "http://127.0.0.1:17322";

    /// <summary>Default MCP streamable HTTP path.</summary>
    public const string DefaultMcpPath = "/mcp";

    /// <summary>Default embedded admin Web UI path.</summary>
    public const string DefaultUiPath = "/ui";
}
