namespace Elvitia.Host.Core.Services.Mcp;

/// <summary>
/// Ingests MCP tool output into the vector store. Registered by the Zaltaria host (014
/// FenviNorHostExtensions); no caller in this version uses a member of it.
/// </summary>
public sealed class McpIngestionService
{
}
