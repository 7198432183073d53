using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Brabevex.Engine.External.Pelbero;

/// <summary>
/// External-side wrapper around the four elvitia-pelbero-skim tools
/// (<c>skim</c>, <c>search</c>, <c>crawl</c>, <c>research</c>).
/// Each method returns the verbatim JSON string the plugin emits
/// so callers can pass that string through without re-parsing.
/// </summary>
public interface IPelberoClient
{
    /// <summary>Calls <c>skim(url)</c> with the plugin's default options.</summary>
    Task<string> SkimAsync(string url, CancellationToken ct = default);

    /// <summary>
    /// Calls <c>search(query, sources, perProviderLimit, ...)</c>.
    /// </summary>
    Task<string> SearchAsync(string query, string sources = "Scholarly,Web", int perProviderLimit = 5,
                             CancellationToken ct = default);

    /// <summary>
    /// Calls <c>crawl(seeds, maxDepth, maxPages, …)</c>.
    /// </summary>
    Task<string> CrawlAsync(IReadOnlyList<string> seeds, int maxDepth = 1, int maxPages = 5,
                            CancellationToken ct = default);

    /// <summary>Calls <c>research(query, sources, perProviderLimit, maxCrawled, …)</c>.</summary>
    Task<string> ResearchAsync(string query, string sources = "Scholarly,Web", int perProviderLimit = 5,
                               int maxCrawled = 5, CancellationToken ct = default);
}
