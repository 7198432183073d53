using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Brabevex.Engine.External.Pelbero;

/// <summary>
/// The web tool's search dependency. Two shapes of the same search:
/// the verbatim JSON payload, and the result URIs extracted from it.
/// </summary>
public interface ISearchPlugin
{
    /// <summary>
    /// Direct search text at the given sources, verbatim JSON,
    /// never extracted.
    /// </summary>
    Task<string> SearchAsync(string query, string sources, int perProviderLimit, CancellationToken ct);

    /// <summary>
    /// Direct search, extracted to URI objects.
    /// </summary>
    Task<IReadOnlyList<Uri>> SearchUrisAsync(string query, string sources, int perProviderLimit, CancellationToken ct);
}
