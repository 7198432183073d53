using System.Collections.Concurrent;
using System.Text;
using Elvitia.Pelbero.Gofer;
using Elvitia.Pelbero.Skimmer;

namespace Brabevex.Engine.External.Pelbero;

/// <summary>
/// In-process pelbero client. Drives Elvitia.Pelbero.Skimmer for single pages
/// and Elvitia.Pelbero.Gofer for crawls. Search and research go through an
/// optional <see cref="ISearchPlugin"/> supplied at construction.
/// </summary>
public sealed class PelberoLocal : IPelberoClient
{
    /// <summary>
    /// When true, the Skimmer runs page scripts while skimming. Default false.
    /// </summary>
    public bool ExecuteScripts { get; set; }

    private readonly ISearchPlugin? _search;

    public PelberoLocal(ISearchPlugin? search = null) => _search = search;

    public void EnsureScriptSupported()
    {
    }

    public async Task<string> SkimAsync(string url, CancellationToken ct = default)
    {
        // Null or empty URLs are rejected before any parsing, so the URI check only ever sees
        // non-empty text.
        ArgumentException.ThrowIfNullOrEmpty(url);
        // Relative URLs are refused here rather than handed to the Skimmer, since there is no base
        // to resolve them against.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            throw new ArgumentException($"'{url}' is not an absolute URI.", nameof(url));

        // Scripting follows the per-instance flag at call time, so changing ExecuteScripts between
        // calls affects later skims only.
        var opts = new SkimmerOptions { ScriptingEnabled = ExecuteScripts };
        var result = await Skimmer.SkimAsync(uri, opts, ct).ConfigureAwait(false);
        return MarkdownFormatter.Format(result);
    }

    public Task<string> SearchAsync(
        string query,
        string sources = "Scholarly,Web",
        int perProviderLimit = 5,
        CancellationToken ct = default)
    {
        // Without a plugin there is no search backend in process, so the call fails instead of
        // returning empty text.
        if (_search is null)
            throw new InvalidOperationException(
                "PelberoLocal.SearchAsync requires an ISearchPlugin. Register one with the Gofer search providers you want (Wikipedia, arXiv, DuckDuckGo, etc.) via the PelberoLocal constructor, or fall back to PelberoRemote.");

        return _search.SearchAsync(query, sources, perProviderLimit, ct);
    }

    public async Task<string> CrawlAsync(
        IReadOnlyList<string> seeds,
        int maxDepth = 1,
        int maxPages = 5,
        CancellationToken ct = default)
    {
        // A null list throws, while a list whose entries are all unusable returns an empty string
        // below.
        ArgumentNullException.ThrowIfNull(seeds);

        // Convert seed strings to Uris up front; seeds that aren't absolute URIs are skipped.
        var seedUris = new List<Uri>(seeds.Count);
        foreach (var s in seeds)
            if (Uri.TryCreate(s, UriKind.Absolute, out var u))
                seedUris.Add(u);

        // An empty string here means no seed was an absolute URI; no crawler is started.
        if (seedUris.Count == 0)
            return string.Empty;

        // In-memory sink — accumulate per-page GoferResults so the
        // caller gets ONE concatenated markdown string per the
        // IPelberoClient.CrawlAsync contract.
        var sink = new InMemoryGoferOutput();

        try
        {
            var options = new GoferOptions
            {
                MaxDepth = maxDepth,
                MaxPages = maxPages,
                Output = sink,
            };

            // The crawler is disposed before the finally block runs, so the sink is released only
            // after the crawler is done with it.
            await using var crawler = new GoferCrawler(options);
            await crawler.RunAsync(seedUris, ct).ConfigureAwait(false);

            // Results are read after RunAsync completes, so every page the crawler wrote is
            // included.
            return sink.Concatenate();
        }
        finally
        {
            await sink.DisposeAsync();
        }
    }

    /// <summary>
    /// Search-then-crawl composition. Discovers seeds via the injected
    /// ISearchPlugin, then crawls up to <paramref name="maxCrawled"/> of
    /// them via CrawlAsync.
    /// </summary>
    public async Task<string> ResearchAsync(
        string query,
        string sources = "Scholarly,Web",
        int perProviderLimit = 5,
        int maxCrawled = 5,
        CancellationToken ct = default)
    {
        if (_search is null)
            throw new InvalidOperationException(
                "PelberoLocal.ResearchAsync requires an ISearchPlugin to discover URLs. " +
                "Register the Gofer search providers or route through PelberoRemote.");

        // Seeds come from the plugin's URI search, not from the text that SearchAsync returns.
        var urls = await _search.SearchUrisAsync(query, sources, perProviderLimit, ct)
                                .ConfigureAwait(false);
        if (urls.Count == 0)
            return string.Empty;

        // The list is copied only when it must be trimmed; with 7 URLs and maxCrawled 5, the first
        // 5 are crawled.
        var seeds = urls.Count <= maxCrawled
            ? urls
            : urls.Take(maxCrawled).ToList();

        // Depth 1 and a page cap equal to maxCrawled keep the crawl no larger than the trimmed
        // seed list.
        return await CrawlAsync(
            seeds.Select(u => u.ToString()).ToList(),
            maxDepth: 1,
            maxPages: maxCrawled,
            ct: ct).ConfigureAwait(false);
    }

    /// <summary>
    /// In-memory IGoferOutput that accumulates per-page GoferResults
    /// into a ConcurrentQueue (thread-safe for concurrent writers).
    /// Concatenate() builds one markdown blob for the
    /// IPelberoClient.CrawlAsync string return; each page becomes a
    /// section separated by a markdown rule.
    /// </summary>
    private sealed class InMemoryGoferOutput : IGoferOutput
    {
        /// <summary>
        /// A concurrent queue keeps pages in arrival order even if several writers enqueue at once.
        /// </summary>
        private readonly ConcurrentQueue<GoferResult> _results = new();

        public Task WriteAsync(GoferResult result, CancellationToken ct)
        {
            _results.Enqueue(result);
            return Task.CompletedTask;
        }

        public Task FlushAsync(CancellationToken ct) => Task.CompletedTask;

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;

        public string Concatenate()
        {
            var sb = new StringBuilder();
            foreach (var r in _results)
            {
                // Pages with no markdown are left out entirely, and they also add no separator.
                if (string.IsNullOrEmpty(r.Markdown)) continue;
                // A separator goes in only after something has been written, so the output never
                // starts with a rule.
                if (sb.Length > 0) sb.Append("\n\n---\n\n");
                // When a page has no title, its URL is used as the heading.
                sb.Append("# ").Append(r.Title ?? r.Url.ToString()).Append('\n');
                sb.Append('<').Append(r.Url).Append(">\n\n");
                sb.Append(r.Markdown);
            }
            return sb.ToString();
        }
    }
}
