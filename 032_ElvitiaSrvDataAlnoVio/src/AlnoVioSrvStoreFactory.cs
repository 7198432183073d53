/*
 * Each Create call returns a new, uninitialized store sharing these options and this logger; the
 * caller must run InitializeAsync and dispose it.
 */
using Microsoft.Extensions.Logging;

namespace Elvitia.Srv.Data.AlnoVio;

/// <summary><see cref="ISrvStoreFactory"/> for the <c>alnovio</c> provider.</summary>
public sealed class AlnoVioSrvStoreFactory : ISrvStoreFactory
{
    private readonly AlnoVioStoreOptions _options;
    private readonly ILogger<AlnoVioSrvStore>? _logger;

    /// <summary>Creates a factory.</summary>
    public AlnoVioSrvStoreFactory(AlnoVioStoreOptions options, ILogger<AlnoVioSrvStore>? logger = null)
    {
        // Null options are not rejected here; the store constructor throws on Create.
        _options = options;
        _logger = logger;
    }

    /// <inheritdoc />
    public string Provider => "alnovio";

    /// <inheritdoc />
    public ISrvStore Create() => new AlnoVioSrvStore(_options, _logger);
}
