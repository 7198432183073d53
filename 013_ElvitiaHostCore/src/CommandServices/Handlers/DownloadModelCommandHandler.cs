using System.Threading.Channels;
using Elvitia.Host.Core.CommandServices.Interfaces;
using Elvitia.Host.Core.Services;
using Elvitia.Protos.V1;
using Google.Protobuf.WellKnownTypes;

namespace Elvitia.Host.Core.CommandServices.Handlers;

/// <summary>
/// "DownloadModelRequest": adds the model to the settings and loads the slots again. Succeeds
/// when the model's file is in the model folder (the request carries no download address).
/// </summary>
public class DownloadModelCommandHandler : IHostCommandHandler
{
    private readonly ModelService _models;

    public DownloadModelCommandHandler(ModelService models)
    {
        _models = models;
    }

    public async Task HandleAsync(Command command, ChannelWriter<Command> responseQueue, CancellationToken cancellationToken = default)
    {
        if (command.Name != "DownloadModelRequest") return;

        // Unpack runs outside the try: a payload of another type throws to the dispatcher, which
        // logs it, and no response is sent.
        var model = command.Payload.Unpack<DownloadModelRequest>().Model;
        var response = new DownloadModelResponse();
        try
        {
            await _models.AddModelAsync(model);
            await _models.DownloadRequiredModelsAsync(false);
            // Only a named file that is absent counts as missing; a model with a blank FileName
            // passes without a file check.
            var missing = !string.IsNullOrWhiteSpace(model.FileName) && !File.Exists(_models.ResolveModelFilePath(model.FileName));
            if (missing)
                response.ErrorMessage = $"Model file '{model.FileName}' is not on this host and no download source is known.";
            else
                _models.LoadModels();
            response.Success = !missing;
        }
        catch (Exception ex)
        {
            // Success stays false, its default, when anything above throws.
            response.ErrorMessage = ex.GetBaseException().Message;
        }

        // A response is sent on both success and failure, carrying the request's RequestId.
        responseQueue.TryWrite(new Command { Name = "DownloadModelResponse", RequestId = command.RequestId, Payload = Any.Pack(response) });
    }
}
