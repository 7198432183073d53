using System.Threading.Channels;
using Elvitia.Host.Core.CommandServices.Interfaces;
using Elvitia.Host.Core.Tools;
using Elvitia.Protos.V1;
using Google.Protobuf.WellKnownTypes;

namespace Elvitia.Host.Core.CommandServices.Handlers;

/// <summary>Runs a tool on "ExecuteToolRequest" and answers "ExecuteToolResponse".</summary>
public class ToolExecutionCommandHandler : IHostCommandHandler
{
    private readonly ToolService _tools;

    public ToolExecutionCommandHandler(ToolService tools)
    {
        _tools = tools;
    }

    public async Task HandleAsync(Command command, ChannelWriter<Command> responseQueue, CancellationToken cancellationToken = default)
    {
        if (command.Name != "ExecuteToolRequest") return;

        // An exception from the unpack or the tool propagates out of HandleAsync, and then no
        // reply is written.
        var response = await _tools.ExecuteAsync(command.Payload.Unpack<ExecuteToolRequest>(), cancellationToken);
        responseQueue.TryWrite(new Command
        {
            Name = "ExecuteToolResponse",
            SessionId = command.SessionId,
            RequestId = command.RequestId,
            Payload = Any.Pack(response),
        });
    }
}
