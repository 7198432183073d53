using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Brabevex.Engine.Delta;

namespace Brabevex.Engine.External.Delta;

/// <summary>
/// HTTP client for the hosted <c>POST /api/deltas</c> endpoint.
/// Implements <see cref="IDeltaUploader"/> so the local drain loop can
/// ship batches to the aggregator.
///
/// Token semantics:
/// - <c>Token = null</c> — anonymous uploads; no Authorization header is sent.
/// - <c>Token = "psk_..."</c> — authenticated uploads, sent as a bearer token.
/// </summary>
public sealed class HttpDeltaUploader : IDeltaUploader, IDisposable
{
    private readonly HttpClient _http;
    private readonly bool       _ownsHttp;
    private readonly HttpDeltaUploaderOptions _options;

    public HttpDeltaUploader(HttpDeltaUploaderOptions options, HttpClient? http = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        // BaseUrl is checked once here; an empty value would only fail later when the request URL
        // is built.
        if (string.IsNullOrEmpty(options.BaseUrl))
            throw new ArgumentException("BaseUrl is required.", nameof(options));

        _options = options;
        // A client created here gets the options timeout and is disposed with this uploader; a
        // passed-in client keeps its own timeout and is never disposed here.
        if (http is null)
        {
            _http = new HttpClient { Timeout = options.Timeout };
            _ownsHttp = true;
        }
        else
        {
            _http = http;
            _ownsHttp = false;
        }
    }

    public async Task UploadAsync(DeltaBatch batch, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(batch);
        // A batch with no deltas and no aliases never reaches the network, so empty drains cost
        // nothing; a null Aliases list counts as empty.
        if (batch.Deltas.Count == 0 && (batch.Aliases?.Count ?? 0) == 0)
            return;

        // Serialize via the envelope shape the API expects: array of
        // delta rows for candidates and array of alias rows for aliases,
        // wrapped in an object so future envelope additions don't break
        // old uploaders.
        string json = SerializeBatch(batch);

        // Trailing slashes are trimmed so a BaseUrl ending in "/" doesn't produce "//api/deltas".
        string url = _options.BaseUrl.TrimEnd('/') + "/api/deltas";
        using var request = new HttpRequestMessage(HttpMethod.Post, url);
        if (!string.IsNullOrEmpty(_options.Token))
            request.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _options.Token);
        request.Content = new StringContent(json, Encoding.UTF8, "application/json");

        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        // 429 is checked before EnsureSuccessStatusCode so it surfaces as DeltaUploadException
        // instead of a generic HttpRequestException.
        if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
        {
            // Server-side rate limit. Surfaced as a dedicated upload
            // failure so the caller can back off and retry.
            throw new DeltaUploadException("Aggregator returned 429 Too Many Requests. Back off and retry.");
        }

        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Hand-rolled envelope serializer. Produces the exact shape
    /// <c>POST /api/deltas</c> expects. Visible for unit-testability —
    /// internal so tests in the same assembly can drive it directly
    /// without standing up an HTTP fake.
    /// </summary>
    internal static string SerializeBatch(DeltaBatch batch)
    {
        var sb = new StringBuilder(512);
        sb.Append("{\"deltas\":[");
        for (int i = 0; i < batch.Deltas.Count; i++)
        {
            if (i > 0) sb.Append(',');
            var d = batch.Deltas[i];
            sb.Append("{\"subject\":\"");  sb.Append(EscapeJson(d.SubjectSurface));
            // Relation goes out as its integer value, so reordering or renumbering the enum
            // changes what the server receives.
            sb.Append("\",\"relation\":"); sb.Append((int)d.Relation);
            sb.Append(",\"verb\":\"");     sb.Append(EscapeJson(d.VerbLemma));
            sb.Append('"');
            // A null object omits the key entirely rather than writing "object":null.
            if (d.ObjectSurface is not null)
            {
                sb.Append(",\"object\":\""); sb.Append(EscapeJson(d.ObjectSurface));
                sb.Append('"');
            }
            sb.Append(",\"host_hash\":");  sb.Append(d.SourceHostHash);
            // The round-trip "O" format keeps the offset, e.g. 2024-05-01T13:00:00.0000000+00:00.
            sb.Append(",\"observed_at\":\""); sb.Append(d.ObservedAtHour.ToString("O"));
            sb.Append("\"}");
        }
        sb.Append(']');

        // The aliases key is written only when there is at least one alias, so a deltas-only batch
        // produces just {"deltas":[...]}.
        if (batch.Aliases is { Count: > 0 } aliases)
        {
            sb.Append(",\"aliases\":[");
            for (int i = 0; i < aliases.Count; i++)
            {
                if (i > 0) sb.Append(',');
                var a = aliases[i];
                sb.Append("{\"canonical\":\""); sb.Append(EscapeJson(a.CanonicalSurface));
                sb.Append("\",\"alias\":\"");   sb.Append(EscapeJson(a.AliasSurface));
                sb.Append("\",\"source_reliability\":");
                sb.Append(a.SourceReliability);
                sb.Append(",\"observed_at\":\""); sb.Append(a.ObservedAtHour.ToString("O"));
                sb.Append("\"}");
            }
            sb.Append(']');
        }
        sb.Append('}');
        return sb.ToString();
    }

    private static string EscapeJson(string s)
    {
        // Null and empty both serialize as an empty string, so a null surface is sent as "" and
        // never as JSON null.
        if (string.IsNullOrEmpty(s)) return string.Empty;
        var sb = new StringBuilder(s.Length + 8);
        foreach (var c in s)
        {
            switch (c)
            {
                case '\\':  sb.Append("\\\\"); break;
                case '"':   sb.Append("\\\""); break;
                case '\n':  sb.Append("\\n");  break;
                case '\r':  sb.Append("\\r");  break;
                case '\t':  sb.Append("\\t");  break;
                default:
                    if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("X4"));
                    else         sb.Append(c);
                    break;
            }
        }
        return sb.ToString();
    }

    public void Dispose()
    {
        if (_ownsHttp) _http.Dispose();
    }
}

public sealed class HttpDeltaUploaderOptions
{
    /// <summary>
    /// Base URL of the REST API including scheme and host but no
    /// trailing path.
    /// </summary>
    public string BaseUrl { get; set; } = string.Empty;

    /// <summary>
    /// Optional <c>psk_*</c> API key for authenticated uploads. Null =
    /// anonymous upload without an Authorization header.
    /// </summary>
    public string? Token { get; set; }

    /// <summary>
    /// HTTP request timeout per batch. Default 15s.
    /// </summary>
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(15);
}

public sealed class DeltaUploadException : Exception
{
    public DeltaUploadException(string message) : base(message) { }
}
