/*
 * Immutable records for a newly created agent with its token and MCP config, and for a running
 * process.
 */
namespace Zaltaria.Host.Ui;

public sealed record CreatedAgent(string Id, string Name, string Token, string McpConfigJson);

public sealed record RunningProcessInfo(
    int Pid,
    string DisplayName,
    string ExecutableName,
    string ExecutablePath,
    int WindowCount);
