using System.Threading.Channels;
using Elvitia.Host.Core.CommandServices.Interfaces;
using Elvitia.Host.Core.Services.Interfaces;
using Elvitia.Protos.V1;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Elvitia.Host.Core.CommandServices.Handlers;

/// <summary>On "UpdateRequiredRequest" runs the host's update service on the requested channel.</summary>
public class RequiredUpdateCommandHandler : IHostCommandHandler
{
    private readonly IServiceProvider _services;
    private readonly ILogger<RequiredUpdateCommandHandler> _logger;

    public RequiredUpdateCommandHandler(IServiceProvider services, ILogger<RequiredUpdateCommandHandler> logger)
    {
        _services = services;
        _logger = logger;
    }

    public async Task HandleAsync(Command command, ChannelWriter<Command> responseQueue, CancellationToken cancellationToken = default)
    {
        if (command.Name != "UpdateRequiredRequest") return;

        var request = command.Payload.Unpack<UpdateRequiredRequest>();
        // Resolved per command because the host may register no update service. Without one the
        // command is only logged.
        var updates = _services.GetService<IUpdateService>();
        if (updates is null)
        {
            _logger.LogWarning("The Orc requires an update, but this host has no update service.");
            return;
        }

        // isService is true when Environment.UserInteractive is false.
        var applied = await updates.CheckAndApplyUpdateAsync(request.Channel ?? "stable", !Environment.UserInteractive);
        // The result is only logged; no reply is written for this command.
        _logger.LogInformation("Required update on {Channel}: {Result}.", request.Channel ?? "stable", applied ? "applied" : "not applied");
    }
}
