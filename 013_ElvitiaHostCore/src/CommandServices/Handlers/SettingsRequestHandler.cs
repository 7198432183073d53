using System.Threading.Channels;
using Elvitia.Host.Core.CommandServices.Interfaces;
using Elvitia.Host.Core.Services.Interfaces;
using Elvitia.Protos.V1;
using Google.Protobuf.WellKnownTypes;

namespace Elvitia.Host.Core.CommandServices.Handlers;

/// <summary>Reads ("GetAllSettingsRequest") and replaces ("SetAllSettingsRequest") the host's settings for the Orc.</summary>
public class SettingsRequestHandler : IHostCommandHandler
{
    private readonly ISettingsService _settings;

    public SettingsRequestHandler(ISettingsService settings)
    {
        _settings = settings;
    }

    public async Task HandleAsync(Command command, ChannelWriter<Command> responseQueue, CancellationToken cancellationToken = default)
    {
        switch (command.Name)
        {
            case "GetAllSettingsRequest":
                responseQueue.TryWrite(new Command
                {
                    Name = "GetAllSettingsResponse",
                    RequestId = command.RequestId,
                    Payload = Any.Pack(new GetAllSettingsResponse { Settings = _settings.Settings }),
                });
                break;

            case "SetAllSettingsRequest":
                var request = command.Payload.Unpack<SetAllSettingsRequest>();
                // The whole object is replaced, not merged. Fields the request leaves unset come
                // back at their protobuf defaults.
                _settings.Settings = request.Settings;
                await _settings.SaveAsync();
                // The reply is written only after the save completes. A failing save throws and no
                // reply is written.
                responseQueue.TryWrite(new Command
                {
                    Name = "SetAllSettingsResponse",
                    RequestId = command.RequestId,
                    Payload = Any.Pack(new SetAllSettingsResponse()),
                });
                break;
        }
    }
}
