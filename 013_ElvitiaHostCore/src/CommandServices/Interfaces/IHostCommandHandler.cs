using Elvitia.Protos.V1;
using System.Threading.Channels;

namespace Elvitia.Host.Core.CommandServices.Interfaces;

/// <summary>
/// Handles commands that arrive from the Orc; replies are written to the response queue with the
/// command's RequestId. Commands a handler does not know are ignored.
/// </summary>
public interface IHostCommandHandler
{
    Task HandleAsync(Command command, ChannelWriter<Command> responseQueue, CancellationToken cancellationToken = default);
}
