using Elvitia.SDK.Clients.V1.Orc;
using Elvitia.SDK.Interfaces.Authentication;
using Elvitia.SDK.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Elvitia.SDK.Extensions;

public static class ElvitiaServiceCollectionExtensions
{
    /// <summary>
    /// Sets the app's secret key (when given) and registers the default client key provider and
    /// the Orc client factories.
    /// </summary>
    public static IServiceCollection AddElvitia(this IServiceCollection services, string? secretKey = null)
    {
        if (!string.IsNullOrWhiteSpace(secretKey))
            ElvitiaStaticSettings.SecretKey = secretKey.Trim();
        services.AddElvitiaDefaultClientKeyProvider();
        return services.AddElvitiaClients();
    }

    /// <summary>
    /// Registers the Orc client factories; they take the registered <see cref="IClientKeyProvider"/>.
    /// </summary>
    public static IServiceCollection AddElvitiaClients(this IServiceCollection services)
    {
        services.TryAddSingleton<AuthClientFactory>();
        services.TryAddSingleton<MarketplaceClientFactory>();
        services.TryAddSingleton<SessionClientFactory>();
        return services;
    }

    /// <summary>Uses the process-wide client key unless a provider is already registered.</summary>
    public static IServiceCollection AddElvitiaDefaultClientKeyProvider(this IServiceCollection services)
    {
        services.TryAddSingleton(ElvitiaStaticSettings.DefaultClientKeyProvider);
        return services;
    }
}
