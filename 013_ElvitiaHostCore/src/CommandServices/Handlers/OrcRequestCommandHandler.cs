using System.Threading.Channels;
using Elvitia.Host.Core.CommandServices.Containers;
using Elvitia.Host.Core.CommandServices.Interfaces;
using Elvitia.Host.Core.Services.Interfaces;
using Elvitia.Protos.V1;
using Elvitia.SDK.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Elvitia.Host.Core.CommandServices.Handlers;

/// <summary>
/// On "MoveOrcRequest" stores the new Orc address in the settings and reconnects there.
/// </summary>
public class OrcRequestCommandHandler : IHostCommandHandler
{
    private readonly ISettingsService _settings;
    private readonly IServiceProvider _services;
    private readonly ILogger<OrcRequestCommandHandler> _logger;

    public OrcRequestCommandHandler(ISettingsService settings, IServiceProvider services, ILogger<OrcRequestCommandHandler> logger)
    {
        _settings = settings;
        _services = services;
        _logger = logger;
    }

    public async Task HandleAsync(Command command, ChannelWriter<Command> responseQueue, CancellationToken cancellationToken = default)
    {
        if (command.Name != "MoveOrcRequest") return;

        var request = command.Payload.Unpack<MoveOrcRequest>();
        // The loaded settings object is changed in place and then saved.
        var host = _settings.Settings.Host;
        host.OrcIpAddressOrDomain = request.Domain;
        host.OrcPort = request.Port;
        host.OrcUseSSL = request.UseSSL;
        await _settings.SaveAsync();

        // The process-wide values are set only after the save returns. A failing save throws
        // before they change or a reconnect starts.
        ElvitiaStaticSettings.OrcIpAddressOrDomain = request.Domain;
        ElvitiaStaticSettings.OrcPort = request.Port;
        ElvitiaStaticSettings.OrcUseSSL = request.UseSSL;
        _logger.LogInformation("Orc moved to {Domain}:{Port}.", request.Domain, request.Port);

        // When no OrcContainer is registered, the new address is only stored and no reconnect
        // happens.
        _services.GetService<OrcContainer>()?.Reconnect();
    }
}
