using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace Elvitia.Srv.Mcp;

/// <summary>
/// Tool calls whose arguments cannot be bound (a missing required argument, a value of the wrong
/// type) answer with what was wrong, rather than the SDK's bare "An error occurred invoking".
/// </summary>
public static class ToolArgumentErrors
{
    public static IServiceCollection MakeToolArgumentErrorsLegible(this IServiceCollection services)
    {
        services.Configure<McpServerOptions>(options => options.Filters.Request.CallToolFilters.Add(next => async (context, cancellationToken) =>
        {
            try
            {
                return await next(context, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is ArgumentException or JsonException or FormatException)
            {
                return new CallToolResult
                {
                    IsError = true,
                    Content = [new TextContentBlock { Text = $"Invalid arguments for '{context.Params?.Name}': {ex.Message}" }],
                };
            }
        }));
        return services;
    }
}
