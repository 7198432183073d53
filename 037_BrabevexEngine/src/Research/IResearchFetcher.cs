/*
 * Network surface a research flow needs: one call fetches a ResearchFetch into a FetchOutcome,
 * another skims a URL to text or null.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Brabevex.Engine.Substrate;

namespace Brabevex.Engine.Research;

/// <summary>The network-side surface a <see cref="ResearchFlow"/> needs.</summary>
public interface IResearchFetcher
{
    /// <summary>
    /// The key, timeout and cancellation token are all optional.
    /// </summary>
    Task<FetchOutcome> FetchAsync(
        ResearchFetch rf,
        string? apiKey = null,
        TimeSpan? timeout = null,
        CancellationToken ct = default);

    Task<string?> SkimUrlAsync(string url, CancellationToken ct = default);
}
