using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using Elvitia.Host.Core.CommandServices.Interfaces;
using Elvitia.Protos.V1;
using Google.Protobuf.WellKnownTypes;

namespace Elvitia.Host.Core.CommandServices.Handlers;

/// <summary>Answers the Orc's "ConnectRequest" with this host's environment.</summary>
public class ConnectRequestCommandHandler : IHostCommandHandler
{
    public Task HandleAsync(Command command, ChannelWriter<Command> responseQueue, CancellationToken cancellationToken = default)
    {
        // Each handler receives every command, so anything else is ignored at once.
        if (command.Name != "ConnectRequest") return Task.CompletedTask;

        // RequestId is copied so the Orc can match the answer to its request. If the stream has
        // closed, TryWrite fails and the answer is dropped.
        responseQueue.TryWrite(new Command
        {
            Name = "ConnectResponse",
            RequestId = command.RequestId,
            Payload = Any.Pack(new EnvironmentRequest
            {
                OperatingSystem = RuntimeInformation.OSDescription,
                OperatingSystemVersion = Environment.OSVersion.VersionString,
                AppVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? string.Empty,
            }),
        });
        return Task.CompletedTask;
    }
}
