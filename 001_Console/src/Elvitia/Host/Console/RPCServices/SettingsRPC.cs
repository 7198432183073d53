using Elvitia.Host.Core.Services.Interfaces;
using Elvitia.Protos.V1;
using Grpc.Core;
using Microsoft.AspNetCore.Authorization;

namespace Elvitia.Host.Console.RPCServices
{
    /// <summary>SettingsProto on the host: reads and replaces the host's settings (the SDK's SettingsClient).</summary>
    [Authorize]
    public class SettingsRPC : SettingsProto.SettingsProtoBase
    {
        private readonly ISettingsService _settings;

        public SettingsRPC(ISettingsService settings)
        {
            _settings = settings;
        }

        public override Task<GetAllSettingsResponse> GetAll(GetAllSettingsRequest request, ServerCallContext context)
        {
            return Task.FromResult(new GetAllSettingsResponse { Settings = _settings.Settings });
        }

        public override async Task<SetAllSettingsResponse> SetAll(SetAllSettingsRequest request, ServerCallContext context)
        {
            // The whole settings object is replaced, not merged. With DesktopSettingsService a
            // request without Settings becomes the defaults, and SaveAsync then writes them to
            // disk.
            _settings.Settings = request.Settings;
            await _settings.SaveAsync();
            return new SetAllSettingsResponse();
        }
    }
}
