/*
 * Sends skim, search, crawl and research requests to a remote pelbero service over HTTP and
 * returns each response body as text. Skim and crawl POST JSON bodies built by hand, with strings
 * escaped through JsonString. Search and research GET with query strings built by BuildUrl. Every
 * request carries the bearer token fixed at construction and passes through SendAsync. SendAsync
 * turns 401 and 403 into PelberoAuthException and other failures into HttpRequestException.
 */
using System.Net.Http.Headers;
using System.Text;

namespace Brabevex.Engine.External.Pelbero;

/// <summary>
/// HTTP client for the remote pelbero service.
///
/// Auth model:
/// - Personal access token passed in the Authorization header as Bearer.
/// - Token resolution order: PelberoRemoteOptions.Token, then BRABEVEX_PELBERO_TOKEN
///   env var. Missing token throws PelberoAuthException — no silent downgrade.
/// </summary>
public sealed class PelberoRemote : IPelberoClient, IDisposable
{
    private readonly HttpClient _http;
    /// <summary>
    /// True only when the constructor created the HttpClient, so Dispose leaves a caller-supplied
    /// client open.
    /// </summary>
    private readonly bool _ownsHttp;
    private readonly PelberoRemoteOptions _options;
    private readonly string _token;

    /// <summary>
    /// Throws PelberoAuthException when no token is available — we never
    /// silently fall through to an unauthenticated request.
    /// </summary>
    public PelberoRemote(PelberoRemoteOptions options, HttpClient? http = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options;
        // The ?? chain skips only null, so an empty Token in the options is used as is rather than
        // falling back to the environment variable; the throw happens before any HttpClient is
        // created.
        _token = options.Token ?? Environment.GetEnvironmentVariable("BRABEVEX_PELBERO_TOKEN")
            ?? throw new PelberoAuthException(
                "PelberoRemote requires a personal access token. Set PelberoRemoteOptions.Token or the BRABEVEX_PELBERO_TOKEN environment variable.");

        _ownsHttp = http == null;
        // options.Timeout applies only to a client created here; a caller-supplied client keeps
        // its own timeout.
        _http = http ?? new HttpClient { Timeout = options.Timeout };
    }

    public Task<string> SkimAsync(string url, CancellationToken ct = default)
    {
        // For url a"b with ExecuteScripts true the body is {"url":"a\"b","execute_scripts":true};
        // a null url becomes "" because JsonString returns empty for null.
        var body = $"{{\"url\":\"{JsonString(url)}\",\"execute_scripts\":{(_options.ExecuteScripts ? "true" : "false")}}}";
        return PostJsonAsync("/api/v1/skim", body, ct);
    }

    public Task<string> SearchAsync(
        string query,
        string sources = "Scholarly,Web",
        int perProviderLimit = 5,
        CancellationToken ct = default)
    {
        return GetAsync("/api/v1/gofer/search", new[]
        {
            ("q", query),
            ("sources", sources),
            ("per_provider_limit", perProviderLimit.ToString())
        }, ct);
    }

    public Task<string> CrawlAsync(
        IReadOnlyList<string> seeds,
        int maxDepth = 1,
        int maxPages = 5,
        CancellationToken ct = default)
    {
        // For seeds ["a","b"], maxDepth 1 and maxPages 5 this builds
        // {"seeds":["a","b"],"max_depth":1,"max_pages":5}.
        var sb = new StringBuilder("{\"seeds\":[");
        for (int i = 0; i < seeds.Count; i++)
        {
            if (i > 0) sb.Append(',');
            sb.Append('"');
            sb.Append(JsonString(seeds[i]));
            sb.Append('"');
        }
        sb.Append("],\"max_depth\":").Append(maxDepth);
        sb.Append(",\"max_pages\":").Append(maxPages);
        sb.Append('}');

        return PostJsonAsync("/api/v1/gofer/crawl", sb.ToString(), ct);
    }

    /// <summary>Search-then-crawl composition (Gofer-specific).</summary>
    public Task<string> ResearchAsync(
        string query,
        string sources = "Scholarly,Web",
        int perProviderLimit = 5,
        int maxCrawled = 5,
        CancellationToken ct = default)
    {
        // The service does the search-then-crawl in a single GET, while PelberoLocal composes the
        // two steps in process.
        return GetAsync("/api/v1/gofer/research", new[]
        {
            ("q", query),
            ("sources", sources),
            ("per_provider_limit", perProviderLimit.ToString()),
            ("max_crawled", maxCrawled.ToString())
        }, ct);
    }

    // ----- internals -----

    private async Task<string> GetAsync(
        string path,
        (string key, string value)[] query,
        CancellationToken ct)
    {
        // Yields an absolute URL made of Endpoint, path and the escaped query pairs.
        var url = BuildUrl(path, query);

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);

        return await SendAsync(request, ct);
    }

    private async Task<string> PostJsonAsync(string path, string json, CancellationToken ct)
    {
        // Built from Endpoint plus path, the same base BuildUrl uses for GETs.
        using var request = new HttpRequestMessage(HttpMethod.Post, _options.Endpoint + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        request.Content = new StringContent(json, Encoding.UTF8, "application/json");

        return await SendAsync(request, ct);
    }

    private static string JsonString(string s)
    {
        // Null and empty both give an empty result, so a null field is serialized as "" and never
        // as JSON null.
        if (string.IsNullOrEmpty(s)) return string.Empty;
        var sb = new StringBuilder(s.Length + 8);
        foreach (var c in s)
        {
            switch (c)
            {
                case '"':  sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < ' ')
                    {
                        sb.Append("\\u");
                        sb.Append(((int)c).ToString("X4"));
                    }
                    else sb.Append(c);
                    break;
            }
        }
        return sb.ToString();
    }

    private async Task<string> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The response is disposed when the method returns, after its body has been read.
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);

        // 401 and 403 are turned into PelberoAuthException before the generic check, so callers can
        // tell auth failures from other HTTP errors.
        if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
            throw new PelberoAuthException(
                $"Pelbero returned {(int)response.StatusCode} {response.StatusCode}. The PAT may be invalid or expired.");

        // Any other non-success status throws HttpRequestException here.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
    }

    private string BuildUrl(string path, (string key, string value)[] query)
    {
        var sb = new StringBuilder(_options.Endpoint).Append(path);
        var first = true;
        foreach (var (key, value) in query)
        {
            // Pairs with a null value are dropped. Because first only flips once a pair is
            // written, the first emitted pair still gets '?'. For q null and sources Web the
            // result is path?sources=Web&per_provider_limit=5.
            if (value is null) continue;
            sb.Append(first ? '?' : '&');
            first = false;
            // Both key and value are percent-encoded, e.g. a space becomes %20 and & becomes %26,
            // so values cannot break the query structure.
            sb.Append(Uri.EscapeDataString(key));
            sb.Append('=');
            sb.Append(Uri.EscapeDataString(value));
        }
        return sb.ToString();
    }

    public void Dispose()
    {
        // Only a client this instance created is disposed.
        if (_ownsHttp) _http.Dispose();
    }
}

/// <summary>
/// Configuration for PelberoRemote.
/// </summary>
public sealed class PelberoRemoteOptions
{
    public const string DefaultEndpoint = "https://scraper-service.example";

    /// <summary>Service URL. Defaults to <see cref="DefaultEndpoint"/>.</summary>
    public string Endpoint { get; set; } = DefaultEndpoint;

    /// <summary>
    /// Personal access token. Required for /api/v1/* endpoints.
    /// Falls back to BRABEVEX_PELBERO_TOKEN environment variable.
    /// </summary>
    public string? Token { get; set; }

    /// <summary>HTTP request timeout. Default 30s.</summary>
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>Forwarded to pelbero's "execute_scripts" field. Default true.</summary>
    public bool ExecuteScripts { get; set; } = true;
}

/// <summary>
/// Thrown when a PelberoRemote call cannot be authorized — no token, or the
/// service returned 401/403.
/// </summary>
public sealed class PelberoAuthException : Exception
{
    public PelberoAuthException(string message) : base(message) { }
}
