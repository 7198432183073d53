using System.Threading.Channels;
using Elvitia.Host.Core.CommandServices.Interfaces;
using Elvitia.Protos.V1;

namespace Elvitia.Host.Core.CommandServices.Handlers;

/// <summary>
/// MCP sync handler the Zaltaria host registers (014 FenviNorHostExtensions). The Orc protocol of
/// this version has no MCP sync command, so every command is one this handler does not know and,
/// like any handler, it ignores it.
/// </summary>
public class McpSyncCommandHandler : IHostCommandHandler
{
    public Task HandleAsync(Command command, ChannelWriter<Command> responseQueue, CancellationToken cancellationToken = default) =>
        Task.CompletedTask;
}
