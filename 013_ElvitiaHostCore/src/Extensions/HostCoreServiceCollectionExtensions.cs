using Elvitia.Host.Core.CommandServices.Containers;
using Elvitia.Host.Core.Services;
using Elvitia.Host.Core.Tools;
using Elvitia.SDK.Interfaces.Authentication;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Elvitia.Host.Core.Extensions;

public static class HostCoreServiceCollectionExtensions
{
    /// <summary>
    /// The host's own client key (<see cref="HostClientKeyProvider"/>), also as the
    /// <see cref="IClientKeyProvider"/> the SDK clients send.
    /// </summary>
    public static IServiceCollection AddHostClientKeyProvider(this IServiceCollection services)
    {
        services.TryAddSingleton<HostClientKeyProvider>();
        services.TryAddSingleton<IClientKeyProvider>(sp => sp.GetRequiredService<HostClientKeyProvider>());
        return services;
    }

    /// <summary>
    /// The host services: models, inference sessions, tools, skill sync and the Orc connection.
    /// The host registers its own ISettingsService (and IUpdateService) and text backends.
    /// </summary>
    public static IServiceCollection AddElvitiaServices(this IServiceCollection services)
    {
        services.AddHostClientKeyProvider();
        services.TryAddSingleton<ModelService>();
        services.TryAddSingleton<InferenceService>();
        services.TryAddSingleton<ToolService>();
        services.TryAddSingleton<SkillSyncService>();
        services.TryAddSingleton<OrcContainer>();
        return services;
    }
}
