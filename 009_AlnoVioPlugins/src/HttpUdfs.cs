/*
 * Exposes outbound HTTP calls and MCP JSON-RPC calls as table-valued and scalar UDFs, and all of
 * them share the PluginHttp instance handed to their module. The verb TVFs and HttpRequest turn
 * NULL arguments into C# nulls through HttpUdfArgs, call Send synchronously and emit one row
 * through HttpResultColumns. The scalar variants keep only the response body. The MCP functions
 * POST JSON-RPC bodies whose headers pass through MergeJsonHeaders, so JSON Content-Type and
 * Accept are added unless the caller sets them, and then read result or error out of the reply.
 * Each Execute or Invoke reads arguments by position, so its indices must follow its declared
 * parameter order.
 */
using System.Text;
using System.Text.Json;
using AlnoVio.Udf;
using AlnoVio.Values;

namespace AlnoVio.Plugins;

/// <summary>HTTP verb UDFs — GET/POST/PUT/PATCH/DELETE/HEAD/OPTIONS TVFs + Json scalars.</summary>
public sealed class HttpUdfModule : IElvitiaUdfModule
{
    /// <summary>
    /// Shared with every function this module creates, so one client and one timeout serve all HTTP
    /// UDFs.
    /// </summary>
    private readonly PluginHttp _http;

    public HttpUdfModule(PluginHttp http) => _http = http;

    public string Name => "AlnoVio.Plugins.Http";

    /// <summary>
    /// Builds new instances on each call: seven per-verb TVFs, one generic HttpRequest TVF and five
    /// Json scalars, with no scalar for HEAD or OPTIONS.
    /// </summary>
    public IEnumerable<IElvitiaUdf> CreateFunctions()
    {
        // hasBody decides whether an @body parameter is declared, which moves @headers from index
        // 1 to index 2.
        yield return new HttpVerbTvf(_http, "HttpGet",     "GET",     hasBody: false);
        yield return new HttpVerbTvf(_http, "HttpPost",    "POST",    hasBody: true);
        yield return new HttpVerbTvf(_http, "HttpPut",     "PUT",     hasBody: true);
        yield return new HttpVerbTvf(_http, "HttpPatch",   "PATCH",   hasBody: true);
        yield return new HttpVerbTvf(_http, "HttpDelete",  "DELETE",  hasBody: true);
        yield return new HttpVerbTvf(_http, "HttpHead",    "HEAD",    hasBody: false);
        yield return new HttpVerbTvf(_http, "HttpOptions", "OPTIONS", hasBody: false);

        yield return new HttpRequestTvf(_http);

        yield return new HttpJsonScalar(_http, "HttpGetJson",    "GET",    hasBody: false);
        yield return new HttpJsonScalar(_http, "HttpPostJson",   "POST",   hasBody: true);
        yield return new HttpJsonScalar(_http, "HttpPutJson",    "PUT",    hasBody: true);
        yield return new HttpJsonScalar(_http, "HttpPatchJson",  "PATCH",  hasBody: true);
        yield return new HttpJsonScalar(_http, "HttpDeleteJson", "DELETE", hasBody: true);
    }
}

/// <summary>
/// All three helpers map a NULL-like value to C# null and any other value to its string form.
/// </summary>
internal static class HttpUdfArgs
{
    /// <summary>NULL headers parameter → no extra headers.</summary>
    public static string? HeadersOf(ElvitiaValue value) => value.IsNullLike ? null : value.AsString;

    /// <summary>A NULL body on a body-verb means "no content"; empty string is treated as an empty body.</summary>
    public static string? BodyOf(ElvitiaValue value) => value.IsNullLike ? null : value.AsString;

    /// <summary>A NULL text argument reads as null; PluginHttp.Send rejects a null url or method.</summary>
    public static string? TextOf(ElvitiaValue value) => value.IsNullLike ? null : value.AsString;
}

/// <summary>Per-verb HTTP TVFs; body verbs take an optional @body argument.</summary>
public sealed class HttpVerbTvf : IElvitiaTableValuedUdf
{
    private readonly PluginHttp _http;
    private readonly string _method;
    private readonly bool _hasBody;

    public HttpVerbTvf(PluginHttp http, string name, string method, bool hasBody)
    {
        _http = http;
        _method = method;
        _hasBody = hasBody;
        Name = name;
        // Body verbs take url, body, headers in that order. HttpRequestTvf puts headers before
        // body, so the two orders must not be mixed up.
        Parameters = hasBody
            ? new[] { new UdfParameter("@url", UdfType.String), new UdfParameter("@body", UdfType.String, HasDefault: true, DefaultValue: ElvitiaValue.Null), new UdfParameter("@headers", UdfType.Json, HasDefault: true, DefaultValue: ElvitiaValue.Null) }
            : new[] { new UdfParameter("@url", UdfType.String), new UdfParameter("@headers", UdfType.Json, HasDefault: true, DefaultValue: ElvitiaValue.Null) };
        ReturnColumns = HttpResultColumns.All;
    }

    public string Name { get; }
    /// <summary>
    /// Marked non-deterministic because each call reaches a remote server whose answer can change.
    /// </summary>
    public bool IsDeterministic => false;
    public IReadOnlyList<UdfParameter> Parameters { get; }
    public IReadOnlyList<UdfColumn> ReturnColumns { get; }

    public void Execute(ReadOnlySpan<ElvitiaValue> arguments, UdfRowSink sink)
    {
        // The body index exists only for body verbs. HttpPost(url, body, headers) reads headers
        // from index 2, while HttpGet(url, headers) reads them from index 1.
        var body = _hasBody ? HttpUdfArgs.BodyOf(arguments[1]) : null;
        var headers = HttpUdfArgs.HeadersOf(arguments[_hasBody ? 2 : 1]);
        // The null-forgiving operator only silences nullability. A NULL url still reaches Send,
        // which throws. A null timeout leaves only the client's own timeout in force.
        var response = _http.Send(_method, HttpUdfArgs.TextOf(arguments[0])!, headers, body, timeout: null);
        // Always emits exactly one row. Error statuses such as 404 are not thrown but show up in
        // the status column.
        HttpResultColumns.Emit(response, sink);
    }
}

/// <summary>
/// Verb-generic HTTP TVF. The method is a runtime argument, so this single
/// function serves any verb.
/// </summary>
public sealed class HttpRequestTvf : IElvitiaTableValuedUdf
{
    private readonly PluginHttp _http;

    public HttpRequestTvf(PluginHttp http)
    {
        _http = http;
        // Execute reads these by position: 0 method, 1 url, 2 headers, 3 body.
        Parameters = new[]
        {
            new UdfParameter("@method", UdfType.String),
            new UdfParameter("@url", UdfType.String),
            new UdfParameter("@headers", UdfType.Json, HasDefault: true, DefaultValue: ElvitiaValue.Null),
            new UdfParameter("@body", UdfType.String, HasDefault: true, DefaultValue: ElvitiaValue.Null),
        };
        ReturnColumns = HttpResultColumns.All;
    }

    public string Name => "HttpRequest";
    public bool IsDeterministic => false;
    public IReadOnlyList<UdfParameter> Parameters { get; }
    public IReadOnlyList<UdfColumn> ReturnColumns { get; }

    public void Execute(ReadOnlySpan<ElvitiaValue> arguments, UdfRowSink sink)
    {
        // The method is trimmed and upper-cased inside Send, so "get" works. A NULL method or url
        // makes Send throw.
        var response = _http.Send(
            HttpUdfArgs.TextOf(arguments[0])!, HttpUdfArgs.TextOf(arguments[1])!,
            HttpUdfArgs.HeadersOf(arguments[2]), HttpUdfArgs.BodyOf(arguments[3]), timeout: null);
        HttpResultColumns.Emit(response, sink);
    }
}

/// <summary>Scalar sibling of the verb TVFs, returning a single string value.</summary>
public sealed class HttpJsonScalar : IElvitiaScalarUdf
{
    private readonly PluginHttp _http;
    private readonly string _method;
    private readonly bool _hasBody;

    public HttpJsonScalar(PluginHttp http, string name, string method, bool hasBody)
    {
        _http = http;
        _method = method;
        _hasBody = hasBody;
        Name = name;
        Parameters = hasBody
            ? new[] { new UdfParameter("@url", UdfType.String), new UdfParameter("@body", UdfType.String, HasDefault: true, DefaultValue: ElvitiaValue.Null), new UdfParameter("@headers", UdfType.Json, HasDefault: true, DefaultValue: ElvitiaValue.Null) }
            : new[] { new UdfParameter("@url", UdfType.String), new UdfParameter("@headers", UdfType.Json, HasDefault: true, DefaultValue: ElvitiaValue.Null) };
    }

    public string Name { get; }
    public bool IsDeterministic => false;
    public UdfType ReturnType => UdfType.String;
    public IReadOnlyList<UdfParameter> Parameters { get; }

    public ElvitiaValue Invoke(ReadOnlySpan<ElvitiaValue> arguments)
    {
        var body = _hasBody ? HttpUdfArgs.BodyOf(arguments[1]) : null;
        var headers = HttpUdfArgs.HeadersOf(arguments[_hasBody ? 2 : 1]);
        var response = _http.Send(_method, HttpUdfArgs.TextOf(arguments[0])!, headers, body, timeout: null);
        // Status and headers are dropped, so an error response returns its body text just as a
        // success does. The text is returned unparsed, as a String.
        return response.Body is null ? ElvitiaValue.Null : ElvitiaValue.FromString(response.Body);
    }
}

/// <summary>
/// Public pass-through to the internal header mapping, with the same NULL-to-null rule.
/// </summary>
public static class HttpGetTvf
{
    public static string? HeadersOf(ElvitiaValue value) => HttpUdfArgs.HeadersOf(value);
}

internal static class HttpResultColumns
{
    /// <summary>
    /// Column order must match the value order Emit writes.
    /// </summary>
    public static IReadOnlyList<UdfColumn> All { get; } = new[]
    {
        new UdfColumn("status", UdfType.Integer),
        new UdfColumn("body", UdfType.String),
        new UdfColumn("content_type", UdfType.String),
        new UdfColumn("headers", UdfType.Json),
    };

    public static void Emit(HttpPluginResponse response, UdfRowSink sink)
    {
        // Values in the same order as All. The int status is widened to Int64 for the Integer
        // column.
        Span<ElvitiaValue> values =
        [
            ElvitiaValue.FromInt64(response.StatusCode),
            ElvitiaValue.FromString(response.Body),
            ElvitiaValue.FromString(response.ContentType),
            ElvitiaValue.FromString(response.HeadersJson),
        ];

        // The sink's return value is ignored because only one row is ever produced.
        sink(values);
    }
}

/// <summary>
/// MCP (Model Context Protocol) client UDFs.
/// </summary>
public sealed class McpUdfModule : IElvitiaUdfModule
{
    private readonly PluginHttp _http;

    /// <summary>
    /// Takes the same kind of shared client as the HTTP module. Every MCP call is a POST through
    /// it.
    /// </summary>
    public McpUdfModule(PluginHttp http) => _http = http;

    public string Name => "AlnoVio.Plugins.Mcp";

    public IEnumerable<IElvitiaUdf> CreateFunctions()
    {
        yield return new McpListToolsTvf(_http);
        yield return new McpCallToolTvf(_http);
        yield return new McpCallScalar(_http);
    }
}

/// <summary>Discover tools available on an MCP server (<c>tools/list</c>).</summary>
public sealed class McpListToolsTvf : IElvitiaTableValuedUdf
{
    private readonly PluginHttp _http;

    public McpListToolsTvf(PluginHttp http)
    {
        _http = http;
        Parameters = new[]
        {
            new UdfParameter("@endpoint", UdfType.String),
            new UdfParameter("@headers", UdfType.Json, HasDefault: true, DefaultValue: ElvitiaValue.Null),
        };
        ReturnColumns = new[]
        {
            new UdfColumn("name", UdfType.String),
            new UdfColumn("description", UdfType.String),
            new UdfColumn("input_schema", UdfType.Json),
        };
    }

    public string Name => "McpListTools";
    public bool IsDeterministic => false;
    public IReadOnlyList<UdfParameter> Parameters { get; }
    public IReadOnlyList<UdfColumn> ReturnColumns { get; }

    public void Execute(ReadOnlySpan<ElvitiaValue> arguments, UdfRowSink sink)
    {
        // Fixed JSON-RPC request with id 1. Each call is its own POST, and the reply's id is never
        // checked.
        const string request = "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"tools/list\",\"params\":{}}";
        // Adds JSON Content-Type and Accept unless the caller's headers already set them.
        var headers = MergeJsonHeaders(HttpUdfArgs.HeadersOf(arguments[1]), contentTypeJson: true);
        var response = _http.Send("POST", HttpUdfArgs.TextOf(arguments[0])!, headers, request, timeout: null);

        // A missing body becomes an empty string, which JsonDocument.Parse rejects, as it rejects
        // any non-JSON reply. The HTTP status itself is never checked.
        using var document = JsonDocument.Parse(response.Body ?? string.Empty);
        var root = document.RootElement;
        // TryGetProperty throws if the root is not a JSON object. A JSON-RPC error fails the whole
        // query here, whereas McpCallTool returns such an error as a row.
        if (root.TryGetProperty("error", out var error))
        {
            // Uses the error's message string when there is one, otherwise the raw error JSON.
            var message = error.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String
                ? m.GetString() ?? error.GetRawText()
                : error.GetRawText();
            throw new InvalidOperationException($"MCP tools/list failed: {message}");
        }

        // A reply without result.tools as an array yields zero rows and no error.
        if (!root.TryGetProperty("result", out var result)
            || !result.TryGetProperty("tools", out var tools)
            || tools.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        foreach (var tool in tools.EnumerateArray())
        {
            // A name or description that is not a string becomes NULL. inputSchema of any JSON
            // kind is kept as raw JSON text. A tool entry that is not an object makes
            // TryGetProperty throw.
            var name = tool.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() : null;
            var description = tool.TryGetProperty("description", out var d) && d.ValueKind == JsonValueKind.String ? d.GetString() : null;
            var schema = tool.TryGetProperty("inputSchema", out var i) ? i.GetRawText() : null;
            // If the sink returns false, enumeration stops and no further tools are emitted.
            if (!sink(
            [
                name is null ? ElvitiaValue.Null : ElvitiaValue.FromString(name),
                description is null ? ElvitiaValue.Null : ElvitiaValue.FromString(description),
                schema is null ? ElvitiaValue.Null : ElvitiaValue.FromString(schema),
            ]))
            {
                return;
            }
        }
    }

    /// <summary>
    /// Copies the caller's JSON header object and adds JSON Content-Type and Accept when asked.
    /// Every caller in this file passes true.
    /// </summary>
    internal static string MergeJsonHeaders(string? headersJson, bool contentTypeJson)
    {
        // With no headers the defaults are returned as a literal, or "{}" when JSON headers are
        // not requested.
        if (string.IsNullOrWhiteSpace(headersJson))
        {
            return contentTypeJson
                ? "{\"Content-Type\":\"application/json\",\"Accept\":\"application/json\"}"
                : "{}";
        }

        using var document = JsonDocument.Parse(headersJson);
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            // Arrays, strings and other non-object JSON are rejected here, before any request is
            // built.
            throw new InvalidOperationException("MCP headers must be a JSON object of string name/value pairs");
        }

        using var stream = new MemoryStream();
        using var writer = new Utf8JsonWriter(stream);
        writer.WriteStartObject();
        var hasContentType = false;
        var hasAccept = false;
        // Each property is copied verbatim, including non-string values, and names are compared
        // case-insensitively. For example, {"accept":"text/plain","Authorization":"x"} comes out
        // with both kept plus "Content-Type":"application/json", and no second Accept.
        foreach (var property in document.RootElement.EnumerateObject())
        {
            if (string.Equals(property.Name, "Content-Type", StringComparison.OrdinalIgnoreCase)) hasContentType = true;
            if (string.Equals(property.Name, "Accept", StringComparison.OrdinalIgnoreCase)) hasAccept = true;
            writer.WritePropertyName(property.Name);
            property.Value.WriteTo(writer);
        }

        if (contentTypeJson && !hasContentType) writer.WriteString("Content-Type", "application/json");
        if (contentTypeJson && !hasAccept) writer.WriteString("Accept", "application/json");
        writer.WriteEndObject();
        // The writer buffers its output and is disposed only after the return expression runs, so
        // it must be flushed before the stream is read.
        writer.Flush();
        return Encoding.UTF8.GetString(stream.ToArray());
    }
}

/// <summary>Invoke an MCP tool (<c>tools/call</c>) and return its text content.</summary>
public sealed class McpCallToolTvf : IElvitiaTableValuedUdf
{
    private readonly PluginHttp _http;

    public McpCallToolTvf(PluginHttp http)
    {
        _http = http;
        Parameters = new[]
        {
            new UdfParameter("@endpoint", UdfType.String),
            new UdfParameter("@tool", UdfType.String),
            new UdfParameter("@arguments", UdfType.Json, HasDefault: true, DefaultValue: ElvitiaValue.FromString("{}")),
            new UdfParameter("@headers", UdfType.Json, HasDefault: true, DefaultValue: ElvitiaValue.Null),
        };
        ReturnColumns = new[]
        {
            new UdfColumn("is_error", UdfType.Boolean),
            new UdfColumn("text", UdfType.String),
            new UdfColumn("raw", UdfType.Json),
        };
    }

    public string Name => "McpCallTool";
    public bool IsDeterministic => false;
    public IReadOnlyList<UdfParameter> Parameters { get; }
    public IReadOnlyList<UdfColumn> ReturnColumns { get; }

    public void Execute(ReadOnlySpan<ElvitiaValue> arguments, UdfRowSink sink)
    {
        // NULL @arguments falls back to "{}", the same as the declared default.
        var request = BuildToolsCall(HttpUdfArgs.TextOf(arguments[1])!, HttpUdfArgs.TextOf(arguments[2]) ?? "{}");
        var headers = McpListToolsTvf.MergeJsonHeaders(HttpUdfArgs.HeadersOf(arguments[3]), contentTypeJson: true);
        var response = _http.Send("POST", HttpUdfArgs.TextOf(arguments[0])!, headers, request, timeout: null);
        // An empty or non-JSON reply makes the parse in EmitToolResult throw.
        EmitToolResult(response.Body ?? string.Empty, sink);
    }

    /// <summary>
    /// Builds the tools/call request. The arguments JSON is parsed and re-emitted, so invalid JSON
    /// throws before any HTTP call is made. Any JSON value is accepted, not only an object.
    /// </summary>
    internal static string BuildToolsCall(string tool, string argumentsJson)
    {
        using var stream = new MemoryStream();
        // The writer sits in its own using block, so it is disposed and flushed before
        // stream.ToArray runs.
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteString("jsonrpc", "2.0");
            writer.WriteNumber("id", 1);
            writer.WriteString("method", "tools/call");
            writer.WritePropertyName("params");
            writer.WriteStartObject();
            writer.WriteString("name", tool);
            writer.WritePropertyName("arguments");
            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(argumentsJson) ? "{}" : argumentsJson);
            document.RootElement.WriteTo(writer);
            writer.WriteEndObject();
            writer.WriteEndObject();
        }

        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// Turns a tools/call reply into exactly one row: is_error, text and the whole raw body. Parse
    /// failures throw instead.
    /// </summary>
    internal static void EmitToolResult(string responseBody, UdfRowSink sink)
    {
        using var document = JsonDocument.Parse(responseBody);
        var root = document.RootElement;
        // A JSON-RPC error becomes a row with is_error true and the error message as text, rather
        // than an exception.
        if (root.TryGetProperty("error", out var error))
        {
            var message = error.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String
                ? m.GetString() ?? error.GetRawText()
                : error.GetRawText();
            sink(
            [
                ElvitiaValue.True,
                ElvitiaValue.FromString(message),
                ElvitiaValue.FromString(responseBody),
            ]);
            return;
        }

        var isError = false;
        var text = new StringBuilder();
        if (root.TryGetProperty("result", out var result))
        {
            // isError counts only when it is a JSON boolean. Any other kind leaves it false.
            if (result.TryGetProperty("isError", out var flag) &&
                flag.ValueKind is JsonValueKind.True or JsonValueKind.False)
            {
                isError = flag.GetBoolean();
            }

            // Text blocks are joined with line breaks and other blocks are skipped. For example,
            // [{"text":"a"},{"type":"image"},{"text":"b"}] gives "a", a line break, then "b".
            if (result.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.Array)
            {
                foreach (var block in content.EnumerateArray())
                {
                    if (block.TryGetProperty("text", out var blockText) && blockText.ValueKind == JsonValueKind.String)
                    {
                        if (text.Length > 0) text.AppendLine();
                        text.Append(blockText.GetString());
                    }
                }
            }
            else
            {
                // A result without a content array is returned as its raw JSON.
                text.Append(result.GetRawText());
            }
        }
        else
        {
            // With neither error nor result, the whole body becomes the text and is_error stays
            // false.
            text.Append(responseBody);
        }

        sink(
        [
            isError ? ElvitiaValue.True : ElvitiaValue.False,
            ElvitiaValue.FromString(text.ToString()),
            ElvitiaValue.FromString(responseBody),
        ]);
    }
}

/// <summary>Scalar escape hatch: full JSON-RPC exchange — caller builds the request body.</summary>
public sealed class McpCallScalar : IElvitiaScalarUdf
{
    private readonly PluginHttp _http;

    public McpCallScalar(PluginHttp http)
    {
        _http = http;
        Parameters = new[]
        {
            new UdfParameter("@endpoint", UdfType.String),
            new UdfParameter("@request", UdfType.Json),
            new UdfParameter("@headers", UdfType.Json, HasDefault: true, DefaultValue: ElvitiaValue.Null),
        };
    }

    public string Name => "McpCall";
    public bool IsDeterministic => false;
    public UdfType ReturnType => UdfType.Json;
    public IReadOnlyList<UdfParameter> Parameters { get; }

    /// <summary>
    /// The caller's request JSON is sent as-is. With a NULL request no content is created, so the
    /// JSON Content-Type from the merged headers is dropped and the POST goes out without a body.
    /// </summary>
    public ElvitiaValue Invoke(ReadOnlySpan<ElvitiaValue> arguments)
    {
        var headers = McpListToolsTvf.MergeJsonHeaders(HttpUdfArgs.HeadersOf(arguments[2]), contentTypeJson: true);
        var response = _http.Send("POST", HttpUdfArgs.TextOf(arguments[0])!, headers, HttpUdfArgs.TextOf(arguments[1]), timeout: null);
        // The reply is returned unparsed as a Json value, whatever its HTTP status.
        return response.Body is null ? ElvitiaValue.Null : ElvitiaValue.FromString(response.Body);
    }
}
