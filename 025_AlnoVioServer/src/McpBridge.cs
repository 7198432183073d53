using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace AlnoVio.Server;

/// <summary>
/// The <c>ddb stdio</c> loop: one JSON-RPC request per line in, one reply per line out.
/// </summary>
/// <remarks>
/// <para>
/// Each request is forwarded to the server over HTTP, so this is framing and nothing else.
/// </para>
/// <para>
/// Stdout carries replies only. Anything else written there is a line a client would parse as
/// a JSON-RPC response with no <c>id</c> to match it to, so diagnostics go to their own stream.
/// </para>
/// </remarks>
public static class McpBridge
{
    /// <summary>
    /// Runs the loop until the caller goes away — meaning until stdin reaches its end, which
    /// for an MCP client is when the agent that spawned it exits.
    /// </summary>
    /// <returns>How many replies were written</returns>
    public static async Task<long> RunAsync(
        HttpClient client,
        string endpoint,
        TextReader input,
        TextWriter output,
        TextWriter diagnostics,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(endpoint);
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(diagnostics);

        var forwarded = 0L;

        while (!cancellationToken.IsCancellationRequested)
        {
            // ReadLineAsync returns null only at the end of stdin, which ends the loop.
            var line = await input.ReadLineAsync(cancellationToken).ConfigureAwait(false);
            if (line is null)
            {
                break;
            }

            // Blank lines are not requests: they get no reply and are not counted.
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            string? reply;
            try
            {
                // Only HTTP failures and timeouts or cancellations are caught; anything else ends
                // the loop. A cancelled token still answers this line, and the while test then
                // stops.
                reply = await ForwardAsync(client, endpoint, line, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // The server being unreachable is reported on the diagnostic stream, and the
                // request is still answered, because a request with no reply leaves the client
                // waiting forever.
                await diagnostics.WriteLineAsync("ddb: " + ex.Message).ConfigureAwait(false);
                reply = Failure(line, ex.Message);
            }

            // A null reply means a notification, so nothing is written and nothing is counted.
            if (reply is not null)
            {
                await output.WriteLineAsync(reply).ConfigureAwait(false);
                // An agent reads these lines as they arrive; a line sitting in a buffer is an
                // agent waiting on nothing.
                await output.FlushAsync(cancellationToken).ConfigureAwait(false);
                forwarded++;
            }
        }

        return forwarded;
    }

    private static async Task<string?> ForwardAsync(
        HttpClient client, string endpoint, string line, CancellationToken cancellationToken)
    {
        using var content = new StringContent(line, Encoding.UTF8);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

        using var response = await client.PostAsync(endpoint, content, cancellationToken).ConfigureAwait(false);

        // 202 Accepted is how the server answers a notification: there is no body and no line to
        // write.
        if (response.StatusCode == System.Net.HttpStatusCode.Accepted)
        {
            return null;
        }

        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        // Removing line endings keeps the reply on one line. This leaves the JSON valid, because
        // line breaks inside JSON strings are already escaped. A success status with an empty body
        // is still answered as a failure.
        return response.IsSuccessStatusCode && body.Length > 0
            ? body.ReplaceLineEndings(string.Empty)
            : Failure(line, $"the server answered {(int)response.StatusCode}: {body.Trim()}");
    }

    private static string Failure(string request, string message)
    {
        // The reply must carry the request's id back, or a client waiting on it waits forever —
        // so it is echoed rather than substituted, and `null` is used only when there is none
        // to echo, which is what JSON-RPC itself prescribes for errors with no id.
        string? id = null;
        try
        {
            using var document = JsonDocument.Parse(request);
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("id", out var element))
            {
                // GetRawText keeps the id's type exactly: 7 stays a number and "7" stays a string.
                id = element.GetRawText();
            }
        }
        catch (JsonException)
        {
            // Unparseable JSON has no recoverable id; the null above is the right answer.
        }

        using var builder = new MemoryStream();
        using (var writer = new Utf8JsonWriter(builder))
        {
            // Writing the message through Utf8JsonWriter produces a quoted, escaped JSON string
            // that can be spliced in directly.
            writer.WriteStringValue(message);
        }

        var encoded = Encoding.UTF8.GetString(builder.ToArray());
        // Every failure the bridge makes up, including an unreachable server, carries
        // InvalidRequest as its code.
        return $"{{\"jsonrpc\":\"2.0\",\"id\":{id ?? "null"},\"error\":{{\"code\":{Mcp.InvalidRequest},\"message\":{encoded}}}}}";
    }
}
