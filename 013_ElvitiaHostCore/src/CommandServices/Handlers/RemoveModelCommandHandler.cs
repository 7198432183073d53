using System.Threading.Channels;
using Elvitia.Host.Core.CommandServices.Interfaces;
using Elvitia.Host.Core.Services;
using Elvitia.Protos.V1;
using Google.Protobuf.WellKnownTypes;

namespace Elvitia.Host.Core.CommandServices.Handlers;

/// <summary>"RemoveModelRequest": unloads the model, drops it from the settings and deletes its file.</summary>
public class RemoveModelCommandHandler : IHostCommandHandler
{
    private readonly ModelService _models;

    public RemoveModelCommandHandler(ModelService models)
    {
        _models = models;
    }

    public async Task HandleAsync(Command command, ChannelWriter<Command> responseQueue, CancellationToken cancellationToken = default)
    {
        if (command.Name != "RemoveModelRequest") return;

        var request = command.Payload.Unpack<RemoveModelRequest>();
        var response = new RemoveModelResponse();
        // Any exception from the removal becomes ErrorMessage with Success left false, so a reply
        // is always written once the payload unpacked.
        try
        {
            response.Success = await _models.RemoveModelAsync(request.ModelId, request.ModelName, request.FileName);
            // False means no model matched the id, name or file name.
            if (!response.Success) response.ErrorMessage = "No such model on this host.";
        }
        catch (Exception ex)
        {
            response.ErrorMessage = ex.GetBaseException().Message;
        }

        // This reply carries only the RequestId, not the SessionId.
        responseQueue.TryWrite(new Command { Name = "RemoveModelResponse", RequestId = command.RequestId, Payload = Any.Pack(response) });
    }
}
