/*
 * Registers the core services in a dependency injection container as singletons, so each is built
 * once and shared. The paths object comes from the environment unless one is passed in, and it is
 * registered first because the policy store factory resolves it from the container.
 */
using Zaltaria.Core.Auth;
using Zaltaria.Core.Bootstrap;
using Zaltaria.Core.Config;
using Zaltaria.Core.Files;
using Zaltaria.Core.History;
using Zaltaria.Core.Input;
using Zaltaria.Core.Policy;
using Zaltaria.Core.Windows;
using Microsoft.Extensions.DependencyInjection;

namespace Zaltaria.Core.Hosting;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddZaltariaCore(this IServiceCollection services, ZaltariaPaths? paths = null)
    {
        paths ??= ZaltariaPaths.FromEnvironment();

        services.AddSingleton(paths);
        // A factory is used so the store gets the registered paths. Its optional file watcher
        // stays at the constructor default, which is on.
        services.AddSingleton<IPolicyStore>(sp => new PolicyStore(sp.GetRequiredService<ZaltariaPaths>()));
        services.AddSingleton<IPolicyEngine, PolicyEngine>();
        services.AddSingleton<IAgentTokenVault, AgentTokenVault>();
        services.AddSingleton<AuthFailureLimiter>();
        services.AddSingleton<ISingleInstanceLock, SingleInstanceLock>();
        services.AddSingleton<IHostBootstrap, HostBootstrap>();
        services.AddSingleton<IHistoryStore, HistoryStore>();
        services.AddSingleton<WindowTable>();
        services.AddSingleton<IInputSerializer, InputSerializer>();
        services.AddSingleton<FileShareStats>();
        services.AddSingleton<FileTransferService>();
        return services;
    }
}
