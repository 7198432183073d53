using System.Text;
using System.Text.Json;
using AlnoVio.Execution;

namespace AlnoVio.Server;

/// <summary>
/// Runs <see cref="Mcp"/> over stdin/stdout, the transport an agent framework reaches a local
/// MCP server by: it launches the process and pipes messages to its standard input.
/// </summary>
/// <remarks>
/// One JSON-RPC message per line, answers flushed as they are produced. Over stdout the same channel
/// is the protocol, so a single byte someone else wrote there would make the client discard the
/// message in front of it.
///
/// The principal is fixed for the life of the process: a pipe has no identity at all, so the trust
/// here is that the program on the other end of standard input is the one the user wired in.
/// </remarks>
public static class McpStdio
{
    /// <summary>Serves until <paramref name="input"/> reaches end of file, returning the number of messages answered.</summary>
    public static async Task<long> RunAsync(
        ElvitiaDatabase database, string principal, CallLimits limits, bool agentSchema,
        TextReader input, TextWriter output, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(database);
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(output);

        long answered = 0;
        while (!cancellationToken.IsCancellationRequested)
        {
            var line = await input.ReadLineAsync(cancellationToken).ConfigureAwait(false);
            if (line is null)
            {
                break;                                    // the client closed its end: nothing left to answer
            }
            // Blank lines are skipped without an answer and are not counted.
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            // `with` gives this call its own copy of the limits carrying the run's token, and
            // leaves the caller's limits unchanged.
            var answer = Answer(line, database, principal, limits with { Stopping = cancellationToken }, agentSchema);
            // A null reply is neither written nor counted in the returned total.
            if (answer is null)
            {
                continue;
            }

            await output.WriteLineAsync(answer).ConfigureAwait(false);
            // Flushed per answer because the client waits on each line; a reply left in a buffer
            // would stall the exchange.
            await output.FlushAsync(cancellationToken).ConfigureAwait(false);
            answered++;
        }
        return answered;
    }

    /// <summary>Maps one line to its answer, without letting malformed JSON take the process down.</summary>
    private static string? Answer(string line, ElvitiaDatabase database, string principal, in CallLimits limits, bool agentSchema)
    {
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(line);
        }
        catch (JsonException failure)
        {
            // A parse failure is answered rather than thrown, with the JSON-RPC parse-error code
            // -32700 and a null id, since no id could be read from the line.
            return Encoding.UTF8.GetString(ParseError(failure.Message));
        }

        // The reply is built and encoded inside the using, because RootElement is not usable once
        // the document is disposed.
        using (document)
        {
            var reply = Mcp.Answer(document.RootElement, database, principal, limits, agentSchema);
            return reply is null ? null : Encoding.UTF8.GetString(reply);
        }
    }

    private static byte[] ParseError(string message)
    {
        var buffer = new System.IO.MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteString("jsonrpc", "2.0");
            writer.WriteNull("id");
            writer.WriteStartObject("error");
            writer.WriteNumber("code", -32700);
            writer.WriteString("message", $"that line is not JSON: {message}");
            writer.WriteEndObject();
            writer.WriteEndObject();
        }
        return buffer.ToArray();
    }
}
