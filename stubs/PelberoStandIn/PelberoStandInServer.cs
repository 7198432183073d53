// Stand-in for the Pelbero service (an outside server that cannot be had here): the HTTP API that
// 021's PelberoRemote and PelberoResearchFetcher call, on 127.0.0.1.
//   POST /api/v1/skim {url, execute_scripts}          -> {url, title, markdown}
//   GET  /api/v1/gofer/search?q&sources&per_provider_limit -> {query, results:[{url, title}]}
//   POST /api/v1/gofer/crawl {seeds, max_depth, max_pages} -> {results:[{url, title, markdown}]}
//   GET  /api/v1/gofer/research?q&sources&per_provider_limit&max_crawled -> search, then skim the hits
// Its one search provider is MediaWiki's opensearch API (--wiki, default https://en.wikipedia.org)
// whatever the sources; pages are fetched as they are (no script execution) and turned into
// markdown. The access token is made on first start, printed to the log and kept in
// <data>/pelbero-token.txt; every /api/v1 call needs it as a Bearer token.
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PelberoStandIn;

public static partial class PelberoStandInServer
{
    public sealed record SkimRequest(string? url, bool execute_scripts);
    public sealed record CrawlRequest(string[]? seeds, int max_depth = 1, int max_pages = 5);
    public sealed record Page(string url, string? title, string markdown);

    /// <summary>The server on 127.0.0.1:<paramref name="port"/> (0 picks a free port), not yet started.</summary>
    public static WebApplication Build(string dataDirectory, int port, string wikiBase)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));
        var app = builder.Build();
        var token = LoadOrCreateToken(dataDirectory, app.Logger);
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("PelberoStandIn/1.0");

        app.Use(async (ctx, next) =>
        {
            if (ctx.Request.Path.StartsWithSegments("/api/v1")
                && ctx.Request.Headers.Authorization.ToString() != "Bearer " + token)
            {
                ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            await next();
        });

        app.MapPost("/api/v1/skim", async (SkimRequest req, CancellationToken ct) =>
            Uri.TryCreate(req.url, UriKind.Absolute, out var u) && await SkimAsync(http, u, ct) is { } page
                ? Results.Json(page)
                : Results.Json(new { url = req.url, title = "Page Not Found", markdown = "" }));

        app.MapGet("/api/v1/gofer/search", async (string q, int? per_provider_limit, CancellationToken ct) =>
            Results.Json(new { query = q, results = (await SearchAsync(http, wikiBase, q, per_provider_limit ?? 5, ct)).Select(h => new { h.url, h.title }) }));

        app.MapPost("/api/v1/gofer/crawl", async (CrawlRequest req, CancellationToken ct) =>
            Results.Json(new { results = await CrawlAsync(http, req.seeds ?? [], req.max_depth, req.max_pages, ct) }));

        app.MapGet("/api/v1/gofer/research", async (string q, int? per_provider_limit, int? max_crawled, CancellationToken ct) =>
        {
            var pages = new List<Page>();
            foreach (var hit in (await SearchAsync(http, wikiBase, q, per_provider_limit ?? 5, ct)).Take(max_crawled ?? 5))
                if (await SkimAsync(http, new Uri(hit.url), ct) is { } page) pages.Add(page);
            // An empty answer carries the service's "Search results" title, which clients read as not found.
            return pages.Count == 0
                ? Results.Json(new { title = $"Search results for {q}", results = pages })
                : Results.Json(new { query = q, results = pages });
        });
        return app;
    }

    private static string LoadOrCreateToken(string dataDirectory, ILogger log)
    {
        Directory.CreateDirectory(dataDirectory);
        var path = Path.Combine(dataDirectory, "pelbero-token.txt");
        if (!File.Exists(path))
            File.WriteAllText(path, Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24)));
        var token = File.ReadAllText(path).Trim();
        log.LogInformation("Pelbero stand-in token (BRABEVEX_PELBERO_TOKEN): {Token}", token);
        return token;
    }

    private static async Task<List<(string url, string title)>> SearchAsync(HttpClient http, string wikiBase, string q, int limit, CancellationToken ct)
    {
        var hits = new List<(string, string)>();
        try
        {
            var url = $"{wikiBase.TrimEnd('/')}/w/api.php?action=opensearch&format=json&limit={limit}&search={Uri.EscapeDataString(q)}";
            using var doc = JsonDocument.Parse(await http.GetStringAsync(url, ct));
            // opensearch answers [query, [titles], [descriptions], [urls]].
            var titles = doc.RootElement[1].EnumerateArray().Select(e => e.GetString() ?? "").ToList();
            var urls = doc.RootElement[3].EnumerateArray().Select(e => e.GetString() ?? "").ToList();
            for (int i = 0; i < Math.Min(titles.Count, urls.Count); i++) hits.Add((urls[i], titles[i]));
        }
        catch (Exception e) when (e is HttpRequestException or JsonException or TaskCanceledException or InvalidOperationException or IndexOutOfRangeException)
        {
            // Offline or an unexpected answer: nothing found.
        }
        return hits;
    }

    private static async Task<Page?> SkimAsync(HttpClient http, Uri url, CancellationToken ct) =>
        (await FetchAsync(http, url, ct))?.Page;

    private static async Task<(Page Page, string Html)?> FetchAsync(HttpClient http, Uri url, CancellationToken ct)
    {
        string html;
        try { html = await http.GetStringAsync(url, ct); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { return null; }
        var title = TitleRegex().Match(html) is { Success: true } m ? WebUtility.HtmlDecode(m.Groups[1].Value.Trim()) : null;
        var body = ScriptRegex().Replace(html, "");
        var markdown = new ReverseMarkdown.Converter(new ReverseMarkdown.Config
        {
            UnknownTags = ReverseMarkdown.Config.UnknownTagsOption.Bypass,
            RemoveComments = true,
        }).Convert(body);
        return (new Page(url.AbsoluteUri, title, markdown.Trim()), html);
    }

    private static async Task<List<Page>> CrawlAsync(HttpClient http, string[] seeds, int maxDepth, int maxPages, CancellationToken ct)
    {
        var pages = new List<Page>();
        var seen = new HashSet<string>();
        var queue = new Queue<(Uri Url, int Depth)>();
        foreach (var s in seeds)
            if (Uri.TryCreate(s, UriKind.Absolute, out var u)) queue.Enqueue((u, 0));
        while (queue.Count > 0 && pages.Count < maxPages)
        {
            var (url, depth) = queue.Dequeue();
            if (!seen.Add(url.AbsoluteUri) || await FetchAsync(http, url, ct) is not { } got) continue;
            pages.Add(got.Page);
            if (depth >= maxDepth) continue;
            // Links are followed on the same host only.
            foreach (Match link in HrefRegex().Matches(got.Html))
                if (Uri.TryCreate(url, WebUtility.HtmlDecode(link.Groups[1].Value), out var next)
                    && next.Host == url.Host && next.Scheme.StartsWith("http"))
                    queue.Enqueue((new Uri(next.GetLeftPart(UriPartial.Query)), depth + 1));
        }
        return pages;
    }

    [GeneratedRegex(@"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex TitleRegex();
    [GeneratedRegex(@"<(script|style|noscript)[^>]*>.*?</\1>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex ScriptRegex();
    [GeneratedRegex(@"href=""([^""#]+)""", RegexOptions.IgnoreCase)]
    private static partial Regex HrefRegex();

    /// <summary><c>PelberoStandIn [--port N] [--data DIR] [--wiki BASEURL]</c>.</summary>
    public static async Task<int> Main(string[] args)
    {
        var data = Option(args, "--data") ?? Path.Combine(Environment.CurrentDirectory, "pelbero-standin-data");
        var port = int.TryParse(Option(args, "--port"), out var p) ? p : 5311;
        await using var app = Build(data, port, Option(args, "--wiki") ?? "https://en.wikipedia.org");
        await app.RunAsync();
        return 0;
    }

    private static string? Option(string[] args, string name)
    {
        var i = Array.IndexOf(args, name);
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }
}
