using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Zaltaria.Mcp;

public static class McpServiceCollectionExtensions
{
    /// <summary>
    /// Registers what <see cref="ZaltariaMcpTools" /> needs beside the core: the agent accessor and,
    /// unless the host registers its own, gateways that reach only this host.
    /// </summary>
    public static IServiceCollection AddZaltariaMcpTools(this IServiceCollection services)
    {
        services.TryAddSingleton<IAgentContextAccessor, AgentContextAccessor>();
        services.TryAddSingleton<IRemoteFileGateway, LocalOnlyFileGateway>();
        services.TryAddSingleton<IRemoteDesktopGateway, LocalOnlyDesktopGateway>();
        services.TryAddTransient<ZaltariaMcpTools>();
        return services;
    }
}
