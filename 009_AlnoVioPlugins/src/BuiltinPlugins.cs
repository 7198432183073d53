using AlnoVio.Udf;

namespace AlnoVio.Plugins;

/// <summary>
/// The standard-library plugin set a database installs at open: the HTTP, MCP and validation
/// modules, all sharing one <see cref="PluginHttp"/> that this object owns.
/// </summary>
public sealed class BuiltinPlugins : IDisposable
{
    private readonly PluginHttp _http;

    private BuiltinPlugins(PluginHttp http, IReadOnlyList<IElvitiaUdf> functions)
    {
        _http = http;
        Functions = functions;
    }

    /// <summary>Every built-in function, in module order.</summary>
    public IReadOnlyList<IElvitiaUdf> Functions { get; }

    public static BuiltinPlugins Create(PluginIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(identity);
        var http = new PluginHttp();
        IElvitiaUdfModule[] modules =
        [
            new HttpUdfModule(http),
            new McpUdfModule(http),
            new ValidationUdfModule(),
        ];
        return new BuiltinPlugins(http, modules.SelectMany(module => module.CreateFunctions()).ToList());
    }

    public void Dispose() => _http.Dispose();
}
