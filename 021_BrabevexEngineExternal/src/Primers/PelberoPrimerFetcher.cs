using Brabevex.Engine.External.Pelbero;
using Brabevex.Engine.Primers;

namespace Brabevex.Engine.External.Primers;

/// <summary>
/// Production <see cref="IPrimerFetcher"/> backed by <see cref="IPelberoClient"/> (Pelbero <c>skim</c>).
/// </summary>
public sealed class PelberoPrimerFetcher : IPrimerFetcher
{
    private readonly IPelberoClient _pelbero;

    /// <summary>Creates a fetcher.</summary>
    public PelberoPrimerFetcher(IPelberoClient pelbero)
    {
        // A null client is rejected here, at construction, rather than at the first fetch.
        ArgumentNullException.ThrowIfNull(pelbero);
        _pelbero = pelbero;
    }

    /// <inheritdoc />
    public Task<string> FetchTextAsync(string url, CancellationToken ct = default) =>
        _pelbero.SkimAsync(url, ct);
}
