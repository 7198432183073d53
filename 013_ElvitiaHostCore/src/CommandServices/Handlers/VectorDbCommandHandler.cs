using System.Threading.Channels;
using Elvitia.Host.Core.CommandServices.Interfaces;
using Elvitia.Host.Core.Services;
using Elvitia.Protos.V1;

namespace Elvitia.Host.Core.CommandServices.Handlers;

/// <summary>Assigns ("VectorDbAssignRequest") and releases ("VectorDbReleaseRequest") accounts' vector databases.</summary>
public class VectorDbCommandHandler : IHostCommandHandler
{
    private readonly VectorDbService _vectorDb;

    public VectorDbCommandHandler(VectorDbService vectorDb)
    {
        _vectorDb = vectorDb;
    }

    /// <summary>
    /// Both commands run synchronously and neither gets a reply; the returned task is already
    /// complete.
    /// </summary>
    public Task HandleAsync(Command command, ChannelWriter<Command> responseQueue, CancellationToken cancellationToken = default)
    {
        switch (command.Name)
        {
            case "VectorDbAssignRequest":
                var assign = command.Payload.Unpack<VectorDbAssignRequest>();
                _vectorDb.Assign(assign.AccountId, assign.FileIds);
                break;

            case "VectorDbReleaseRequest":
                _vectorDb.Release(command.Payload.Unpack<VectorDbReleaseRequest>().AccountId);
                break;
        }
        return Task.CompletedTask;
    }
}
