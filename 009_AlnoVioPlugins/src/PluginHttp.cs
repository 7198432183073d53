/*
 * Wraps one HttpClient so UDFs can make blocking requests. Send checks the method and URL, builds
 * the request from a JSON header object and an optional string body, waits for the reply and packs
 * status, body, content type and all headers into HttpPluginResponse. Headers are applied in two
 * passes: ApplyHeaders sets request headers and skips Content-* names, and ApplyContentHeaders
 * puts those on the content, which exists only when there is a body. Timeouts and transport
 * failures become InvalidOperationException, while HTTP error statuses are returned normally.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace AlnoVio.Plugins;

/// <summary>
/// Outbound HTTP client for plugin UDFs: an <see cref="HttpClient"/> with an
/// <see cref="AsyncLocal{T}"/> test-handler override.
/// </summary>
public sealed class PluginHttp : IDisposable
{
    private readonly HttpClient _client;
    /// <summary>
    /// AsyncLocal keeps the handler within its async flow, so concurrent tests each see their own.
    /// </summary>
    private static readonly AsyncLocal<HttpMessageHandler?> TestHandlerLocal = new();

    /// <summary>Test seam: an async-local message handler for mocking HTTP responses.</summary>
    public static HttpMessageHandler? TestHandler
    {
        get => TestHandlerLocal.Value;
        set => TestHandlerLocal.Value = value;
    }

    public PluginHttp(TimeSpan? timeout = null)
    {
        // Read only here, so the handler must be set before construction. disposeHandler false
        // keeps it usable after this client is disposed.
        var handler = TestHandler;
        _client = handler is not null
            ? new HttpClient(handler, disposeHandler: false) { Timeout = timeout ?? TimeSpan.FromSeconds(30) }
            : new HttpClient { Timeout = timeout ?? TimeSpan.FromSeconds(30) };
    }

    public HttpPluginResponse Send(string method, string url, string? headersJson, string? body, TimeSpan? timeout)
    {
        // Every Send after Dispose throws ObjectDisposedException.
        ObjectDisposedException.ThrowIf(_disposed, this);
        ArgumentException.ThrowIfNullOrWhiteSpace(method);
        ArgumentException.ThrowIfNullOrWhiteSpace(url);

        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            throw new InvalidOperationException($"'{url}' is not an absolute http or https URL");
        }

        // " post " becomes "POST". The request is disposed when Send returns.
        using var request = new HttpRequestMessage(new HttpMethod(method.Trim().ToUpperInvariant()), uri);
        ApplyHeaders(request, headersJson);

        if (body is not null)
        {
            // StringContent sets its own text/plain type, which is cleared so only the caller's
            // type or the JSON default below remains.
            request.Content = new StringContent(body, Encoding.UTF8);
            request.Content.Headers.ContentType = null;
            // A Content-Type given in the headers JSON is applied here; otherwise the default below.
            ApplyContentHeaders(request, headersJson);
            // The default is application/json with charset utf-8.
            if (request.Content.Headers.ContentType is null)
            {
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
            }
        }

        // A per-call token exists only for a positive timeout. The UDF callers pass null, so the
        // client's Timeout governs.
        using var cts = timeout.HasValue && timeout.Value > TimeSpan.Zero
            ? new CancellationTokenSource(timeout.Value)
            : null;

        try
        {
            // Blocks the calling thread until the response arrives. The response is disposed when
            // Send returns.
            using var response = _client
                .SendAsync(request, cts?.Token ?? CancellationToken.None)
                .ConfigureAwait(false)
                .GetAwaiter()
                .GetResult();

            // SendAsync's default completion option has already buffered the body, so reading it
            // needs no token.
            var responseBody = response.Content
                .ReadAsStringAsync(CancellationToken.None)
                .ConfigureAwait(false)
                .GetAwaiter()
                .GetResult();

            var contentType = response.Content.Headers.ContentType?.ToString() ?? string.Empty;

            var headerJson = SerializeHeaders(response);
            return new HttpPluginResponse((int)response.StatusCode, responseBody, contentType, headerJson);
        }
        catch (TaskCanceledException ex)
        {
            // An elapsed HttpClient.Timeout also arrives as TaskCanceledException.
            throw new InvalidOperationException($"HTTP {method.ToUpperInvariant()} {uri} timed out or was cancelled", ex);
        }
        catch (HttpRequestException ex)
        {
            throw new InvalidOperationException($"HTTP {method.ToUpperInvariant()} {uri} failed: {ex.Message}", ex);
        }
    }

    private static void ApplyHeaders(HttpRequestMessage request, string? headersJson)
    {
        if (string.IsNullOrWhiteSpace(headersJson)) return;

        using var document = JsonDocument.Parse(headersJson);
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidOperationException("HTTP headers must be a JSON object of string name/value pairs, e.g. {\"Authorization\":\"Bearer …\",\"Accept\":\"application/json\"}");
        }

        foreach (var property in document.RootElement.EnumerateObject())
        {
            var name = property.Name;
            // Non-string values are sent as their raw JSON, so {"X-Retry":3} gives "3".
            var value = property.Value.ValueKind == JsonValueKind.String
                ? property.Value.GetString() ?? string.Empty
                : property.Value.GetRawText();

            // Content-* names would fail TryAddWithoutValidation on request headers, so they are
            // left for the content.
            if (name.StartsWith("Content-", StringComparison.OrdinalIgnoreCase))
            {
                continue; // applied later to request.Content when present
            }

            if (string.Equals(name, "Accept", StringComparison.OrdinalIgnoreCase))
            {
                request.Headers.Accept.Clear();
                // The constructor accepts one bare media type. A list or parameters such as q are
                // rejected with an exception.
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(value));
            }
            else if (!request.Headers.TryAddWithoutValidation(name, value))
            {
                // Raised for names that are not valid request headers.
                throw new InvalidOperationException($"cannot set HTTP header '{name}' on the request");
            }
        }
    }

    private static void ApplyContentHeaders(HttpRequestMessage request, string? headersJson)
    {
        // With no body, any Content-* headers are dropped without error.
        if (string.IsNullOrWhiteSpace(headersJson) || request.Content is null) return;

        using var document = JsonDocument.Parse(headersJson);
        // Returns quietly because ApplyHeaders has already thrown for a non-object.
        if (document.RootElement.ValueKind != JsonValueKind.Object) return;

        foreach (var property in document.RootElement.EnumerateObject())
        {
            if (!property.Name.StartsWith("Content-", StringComparison.OrdinalIgnoreCase)) continue;

            var value = property.Value.ValueKind == JsonValueKind.String
                ? property.Value.GetString() ?? string.Empty
                : property.Value.GetRawText();

            if (string.Equals(property.Name, "Content-Type", StringComparison.OrdinalIgnoreCase))
            {
                // Parse accepts parameters such as "text/csv; charset=utf-8" but throws on
                // malformed values.
                request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(value);
            }
            else
            {
                // A failed add here is ignored without error.
                request.Content.Headers.TryAddWithoutValidation(property.Name, value);
            }
        }
    }

    /// <summary>
    /// Merges response and content headers into one object, joining multiple values with ", ".
    /// </summary>
    private static string SerializeHeaders(HttpResponseMessage response)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            foreach (var header in response.Headers)
            {
                writer.WriteString(header.Key, string.Join(", ", header.Value));
            }

            foreach (var header in response.Content.Headers)
            {
                writer.WriteString(header.Key, string.Join(", ", header.Value));
            }

            writer.WriteEndObject();
        }

        return Encoding.UTF8.GetString(stream.ToArray());
    }

    private bool _disposed;

    /// <summary>
    /// Safe to call more than once. Only the first call disposes the client.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _client.Dispose();
    }
}
