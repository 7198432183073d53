using System.Text;
using System.Text.Json;
using AlnoVio.Execution;
using AlnoVio.Execution.Ado;

namespace AlnoVio.Server;

/// <summary>
/// Model Context Protocol, method by method.
/// </summary>
/// <remarks>
/// <para>
/// MCP is JSON-RPC 2.0. A request is an object with a <c>method</c> and an optional <c>id</c>,
/// a reply has the same <c>id</c>, and a request without one is a notification, which gets no
/// reply at all. Tools are offered through <c>initialize</c>, <c>tools/list</c> and
/// <c>tools/call</c>, alongside resources and prompts.
/// </para>
/// <para>
/// The input is one request and the output is the bytes of its reply, so the same
/// <see cref="Answer"/> can serve any transport; only the framing differs.
/// </para>
/// </remarks>
public static partial class Mcp
{
    /// <summary>The newest revision this server speaks, and the one it answers in when a client does not name one it speaks.</summary>
    public static string ProtocolVersion => ProtocolVersions[0];

    /// <summary>Every revision this server can speak, newest first.</summary>
    public static readonly string[] ProtocolVersions = ["2025-06-18", AssumedVersion, "2024-11-05"];

    /// <summary>The revision listed second in <see cref="ProtocolVersions"/>.</summary>
    public const string AssumedVersion = "2025-03-26";

    /// <summary>Whether <paramref name="version"/> is one of <see cref="ProtocolVersions"/>.</summary>
    public static bool Speaks(string version) => Array.IndexOf(ProtocolVersions, version) >= 0;

    /// <summary>JSON-RPC's own error codes, which are not MCP's: these come from the wire protocol under it.</summary>
    public const int ParseError = -32700;

    /// <inheritdoc cref="ParseError" />
    public const int InvalidRequest = -32600;

    /// <summary>Also goes to a <em>client</em> that calls a method this server does not name, e.g. a future revision's.</summary>
    public const int MethodNotFound = -32601;

    /// <inheritdoc cref="ParseError" />
    public const int InvalidParams = -32602;

    private const string ResourceSchema = "alnovio://schema";
    private const string ResourceInfo = "alnovio://info";

    /// <summary>
    /// How much of one value is sent back, in characters.
    /// </summary>
    public const int MaxValueChars = 2000;

    /// <summary>
    /// Answers one request, and returns its reply — or <see langword="null"/> when there is none to give.
    /// </summary>
    /// <remarks>
    /// A request with no <c>id</c> is a <b>notification</b>, such as
    /// <c>notifications/initialized</c>, and gets no reply. <see langword="null"/> is the signal
    /// to write nothing at all, which is why the transport can tell the two cases apart.
    /// </remarks>
    /// <param name="request">One JSON-RPC request, already parsed.</param>
    public static byte[]? Answer(
        JsonElement request,
        ElvitiaDatabase database,
        string principal,
        in CallLimits limits,
        bool agentSchema)
    {
        // The presence of "id" decides request versus notification, not its value: an "id" of null
        // still counts as a request, gets a reply, and has null echoed back by Id.
        var isRequest = request.TryGetProperty("id", out var id);

        // A missing or non-string method gets InvalidRequest only when there is an id to answer
        // to. A malformed notification is dropped, because a reply to it would have nothing to be
        // matched against.
        if (!request.TryGetProperty("method", out var methodElement)
            || methodElement.ValueKind != JsonValueKind.String)
        {
            return isRequest ? Error(id, InvalidRequest, "a request must carry a 'method' string") : null;
        }

        // This test comes after the method check and before dispatch, so no handler ever runs for
        // a notification. An unknown method sent as a notification also gets nothing back rather
        // than MethodNotFound.
        if (!isRequest)
        {
            return null;
        }

        // The non-null assertion rests on the String kind checked above.
        var method = methodElement.GetString()!;

        return method switch
        {
            "initialize" => Initialize(id, request),
            "tools/list" => Tools(id, agentSchema),
            "tools/call" => Call(id, request, database, principal, limits, agentSchema),
            "resources/list" => ResourcesList(id, database),
            "resources/read" => ResourcesRead(id, request, database, principal),
            "prompts/list" => PromptsList(id),
            "prompts/get" => PromptsGet(id, request),
            _ => Error(id, MethodNotFound, $"there is no method called '{method}'"),
        };
    }

    private static byte[] Initialize(JsonElement id, JsonElement request)
        => Result(id, writer =>
        {
            // A client names the version it wants; the server answers with one it speaks.
            var requested = request.TryGetProperty("params", out var parameters)
                && parameters.TryGetProperty("protocolVersion", out var v)
                && v.ValueKind == JsonValueKind.String
                    ? v.GetString()
                    : null;

            // A revision this server speaks is answered in that revision; any other, or none,
            // gets the newest one it speaks.
            writer.WriteString("protocolVersion",
                requested is not null && Speaks(requested)
                    ? requested
                    : ProtocolVersion);

            // Each capability is an empty object. Its presence is what declares support, and no
            // sub-options are offered.
            writer.WriteStartObject("capabilities");
            writer.WriteStartObject("tools");
            writer.WriteEndObject();

            // Resources and prompts are declared because this server answers them.
            writer.WriteStartObject("resources");
            writer.WriteEndObject();
            writer.WriteStartObject("prompts");
            writer.WriteEndObject();
            // This closes "capabilities", so "serverInfo" sits beside it directly under "result".
            writer.WriteEndObject();

            writer.WriteStartObject("serverInfo");
            writer.WriteString("name", "alnovio");
            writer.WriteString("version", ElvitiaVersion.Current);
            writer.WriteEndObject();
        });

    /// <summary>
    /// The listing is fixed and names the same two URIs that ResourcesRead answers; it does not
    /// vary with the database's contents.
    /// </summary>
    private static byte[] ResourcesList(JsonElement id, ElvitiaDatabase database)
        => Result(id, writer =>
        {
            writer.WriteStartArray("resources");

            writer.WriteStartObject();
            writer.WriteString("uri", ResourceSchema);
            writer.WriteString("name", "schema");
            writer.WriteString("description", "Tables and collections in this database (names only).");
            writer.WriteString("mimeType", "application/json");
            writer.WriteEndObject();

            writer.WriteStartObject();
            writer.WriteString("uri", ResourceInfo);
            writer.WriteString("name", "info");
            writer.WriteString("description", "Server build stamp and object count.");
            writer.WriteString("mimeType", "application/json");
            writer.WriteEndObject();

            writer.WriteEndArray();
            _ = database;
        });

    private static byte[] ResourcesRead(JsonElement id, JsonElement request, ElvitiaDatabase database, string principal)
    {
        string? uri = null;
        if (request.TryGetProperty("params", out var parameters)
            && parameters.TryGetProperty("uri", out var u)
            && u.ValueKind == JsonValueKind.String)
        {
            uri = u.GetString();
        }

        if (uri is null)
        {
            return Error(id, InvalidParams, "resources/read needs params.uri");
        }

        string body;
        try
        {
            // Unknown URIs throw so they share the catch below. That catch also turns an
            // InvalidOperationException raised while building either resource into an
            // InvalidParams error.
            body = uri switch
            {
                ResourceSchema => SchemaResource(database),
                ResourceInfo => InfoResource(database, principal),
                _ => throw new InvalidOperationException($"there is no resource at '{uri}'"),
            };
        }
        catch (InvalidOperationException ex)
        {
            return Error(id, InvalidParams, ex.Message);
        }

        // The resource is JSON carried as a string in "text", so it is escaped once more here. A
        // client must parse "text" to get the object back.
        return Result(id, writer =>
        {
            writer.WriteStartArray("contents");
            writer.WriteStartObject();
            writer.WriteString("uri", uri);
            writer.WriteString("mimeType", "application/json");
            writer.WriteString("text", body);
            writer.WriteEndObject();
            writer.WriteEndArray();
        });
    }

    private static string SchemaResource(ElvitiaDatabase database)
    {
        using var buffer = new MemoryStream();
        // The inner block disposes the writer, which flushes what it still holds, before ToArray
        // reads the buffer. Reading inside the block could return a partial document.
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteStartArray("objects");
            // Ordinal ordering keeps the listing identical from call to call and independent of
            // the server's culture.
            foreach (var obj in database.Catalog.Objects.OrderBy(o => o.QualifiedName, StringComparer.Ordinal))
            {
                writer.WriteStartObject();
                writer.WriteString("name", obj.QualifiedName);
                writer.WriteString("kind", obj.Kind.ToString());
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        // Decoded to a string because ResourcesRead sends the body as a JSON string value.
        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    private static string InfoResource(ElvitiaDatabase database, string principal)
    {
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteString("version", ElvitiaVersion.Current);
            writer.WriteString("principal", principal);
            // The count is a cheap orientation signal, not a substitute for ResourceSchema.
            writer.WriteNumber("objectCount", database.Catalog.Objects.Count());
            writer.WriteEndObject();
        }
        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    private static byte[] PromptsList(JsonElement id)
        => Result(id, writer =>
        {
            writer.WriteStartArray("prompts");

            writer.WriteStartObject();
            writer.WriteString("name", "explore-schema");
            writer.WriteString("description", "List database objects and suggest a safe first SELECT for one of them.");
            writer.WriteEndObject();

            writer.WriteStartObject();
            writer.WriteString("name", "safe-select");
            writer.WriteString("description", "Draft a bounded SELECT with a TOP clause for a table the caller names.");
            writer.WriteStartArray("arguments");
            writer.WriteStartObject();
            writer.WriteString("name", "table");
            writer.WriteString("description", "Schema-qualified table or collection name.");
            writer.WriteBoolean("required", true);
            writer.WriteEndObject();
            writer.WriteEndArray();
            writer.WriteEndObject();

            writer.WriteEndArray();
        });

    private static byte[] PromptsGet(JsonElement id, JsonElement request)
    {
        string? name = null;
        if (request.TryGetProperty("params", out var parameters)
            && parameters.TryGetProperty("name", out var n)
            && n.ValueKind == JsonValueKind.String)
        {
            name = n.GetString();
        }

        if (name is null)
        {
            return Error(id, InvalidParams, "prompts/get needs params.name");
        }

        // These are suggestions aimed at models, not enforcement.
        var text = name switch
        {
            "explore-schema" =>
                "Use the alnovio://schema resource (or sql_query against the catalog) to list objects. " +
                "Then pick one table and run SELECT TOP (20) * FROM <qualified_name>. Prefer sql_query so the tool cannot write.",
            "safe-select" => SafeSelectPrompt(parameters),
            _ => null,
        };

        // An unknown prompt name is a bad parameter, not a missing method, since "prompts/get"
        // itself exists.
        if (text is null)
        {
            return Error(id, InvalidParams, $"there is no prompt called '{name}'");
        }

        return Result(id, writer =>
        {
            // The description echoes the prompt's name as the caller gave it.
            writer.WriteString("description", name);
            writer.WriteStartArray("messages");
            writer.WriteStartObject();
            writer.WriteString("role", "user");
            writer.WriteStartObject("content");
            writer.WriteString("type", "text");
            writer.WriteString("text", text);
            writer.WriteEndObject();
            writer.WriteEndObject();
            writer.WriteEndArray();
        });
    }

    /// <summary>
    /// Falls back to the placeholder when "arguments" is absent or not an object, when "table" is
    /// not a string, or when it is empty. The name goes into prompt text as given and is never run
    /// here. By this point "parameters" held a string "name", so it is an object.
    /// </summary>
    private static string SafeSelectPrompt(JsonElement parameters)
    {
        var table = "dbo.YourTable";
        if (parameters.TryGetProperty("arguments", out var args)
            && args.ValueKind == JsonValueKind.Object
            && args.TryGetProperty("table", out var t)
            && t.ValueKind == JsonValueKind.String)
        {
            var v = t.GetString();
            if (!string.IsNullOrEmpty(v))
            {
                table = v;
            }
        }

        return "Run with sql_query only: SELECT TOP (50) * FROM " + table + "; " +
               "If that fails on permissions or name, stop and report the engine message.";
    }

    /// <summary>
    /// Both sql tools are always listed. The memory tools come first, and only when agentSchema is
    /// set.
    /// </summary>
    private static byte[] Tools(JsonElement id, bool agentSchema)
        => Result(id, writer =>
        {
            writer.WriteStartArray("tools");

            // The memory tools are offered only where the agent schema is in use.
            if (agentSchema)
            {
                Remember(writer);
                Recall(writer);
            }

            // Both sql tools share one input schema: a single required "sql" string.
            Tool(writer,
                "sql_query",
                "Run a read-only SQL statement and return its rows. Cannot write: it runs in a " +
                "read-only transaction, so a statement that changes anything is refused by the engine.",
                "The SELECT to run.");

            Tool(writer,
                "sql_execute",
                "Run a SQL statement that may change data, and return what it affected. Subject " +
                "to the permissions granted to this token's principal.",
                "The statement to run.");

            writer.WriteEndArray();
        });

    /// <summary>
    /// This overload writes the tool's descriptor. The overload taking a database is the one that
    /// performs it; the two are told apart by their parameters.
    /// </summary>
    private static void Remember(Utf8JsonWriter writer)
    {
        writer.WriteStartObject();
        writer.WriteString("name", "remember");
        writer.WriteString("description",
            "Record something worth keeping across sessions. Other agents can read it back with " +
            "'recall', so write the body for somebody who was not here.");
        writer.WriteStartObject("inputSchema");
        writer.WriteString("type", "object");
        writer.WriteStartObject("properties");
        Property(writer, "topic", "string", "What this is about. 'recall' matches on it.");
        Property(writer, "body", "string", "The memory itself, in plain words.");
        Property(writer, "agent", "string",
            "Which agent is recording it. Defaults to the caller.");
        writer.WriteEndObject();
        // "agent" is left out of "required" because Remember falls back to the caller's principal.
        writer.WriteStartArray("required");
        writer.WriteStringValue("topic");
        writer.WriteStringValue("body");
        writer.WriteEndArray();
        writer.WriteEndObject();
        writer.WriteEndObject();
    }

    private static void Recall(Utf8JsonWriter writer)
    {
        writer.WriteStartObject();
        writer.WriteString("name", "recall");
        writer.WriteString("description",
            "Read back what has been remembered about a topic, newest first, across every agent. " +
            "Pass 'asOf' to ask what was known at an instant instead of now.");
        // Recall declares no "required" list. Every filter is optional, so a call with no
        // arguments returns all memories, newest first, up to the row cap.
        writer.WriteStartObject("inputSchema");
        writer.WriteString("type", "object");
        writer.WriteStartObject("properties");
        Property(writer, "topic", "string", "What to look for. Matched as a substring, case-insensitively.");
        Property(writer, "agent", "string", "Only this agent's memories. Omit for everyone's.");
        Property(writer, "asOf", "string",
            "An ISO-8601 instant. Answers as of then rather than now, which is what makes " +
            "'what did I believe last Tuesday' a question this database can take.");
        writer.WriteEndObject();
        writer.WriteEndObject();
        writer.WriteEndObject();
    }

    private static void Property(Utf8JsonWriter writer, string name, string type, string description)
    {
        writer.WriteStartObject(name);
        writer.WriteString("type", type);
        writer.WriteString("description", description);
        writer.WriteEndObject();
    }

    private static void Tool(Utf8JsonWriter writer, string name, string description, string sqlDescription)
    {
        writer.WriteStartObject();
        writer.WriteString("name", name);
        writer.WriteString("description", description);
        writer.WriteStartObject("inputSchema");
        writer.WriteString("type", "object");
        writer.WriteStartObject("properties");
        writer.WriteStartObject("sql");
        writer.WriteString("type", "string");
        writer.WriteString("description", sqlDescription);
        writer.WriteEndObject();
        writer.WriteEndObject();
        writer.WriteStartArray("required");
        writer.WriteStringValue("sql");
        writer.WriteEndArray();
        writer.WriteEndObject();
        writer.WriteEndObject();
    }

    /// <summary>
    /// Records a memory. Reading memories back is <see cref="Recall"/>'s job.
    /// </summary>
    private static string Remember(
        ElvitiaDatabase database, string principal, JsonElement arguments, in CallLimits limits)
    {
        // Text yields null for a missing or non-string value, so a topic sent as a number is
        // reported as missing. An empty string passes.
        var topic = Text(arguments, "topic")
            ?? throw new ElvitiaQueryException("'remember' needs a 'topic'");
        var body = Text(arguments, "body")
            ?? throw new ElvitiaQueryException("'remember' needs a 'body'");

        // Attributed to the caller unless the arguments name an agent.
        var agent = Text(arguments, "agent") ?? principal;

        using var connection = new ElvitiaConnection(database);
        connection.Principal = principal;
        connection.DefaultCommandTimeout = limits.Seconds;
        connection.Open();

        using var command = connection.CreateCommand();
        // The using declarations unwind in reverse: watch, then command, then connection.
        using var watch = limits.Watch(command);

        // Only the constant table name is spliced into the text. Every caller value travels as a
        // parameter, and the write is not wrapped in a read-only transaction.
        command.CommandText =
            $"INSERT INTO {MemoryTable} (id, agent, topic, body, recordedAt)\n" +
            $"VALUES (NEWID(), @agent, @topic, @body, CURRENT_TIMESTAMP)";
        Parameter(command, "@agent", agent);
        Parameter(command, "@topic", topic);
        Parameter(command, "@body", body);

        // The affected-row count is not reported. The reply only echoes the topic.
        command.ExecuteNonQuery();
        return $"Remembered under '{topic}'.";
    }

    private static string Recall(
        ElvitiaDatabase database, string principal, JsonElement arguments, in CallLimits limits)
    {
        using var connection = new ElvitiaConnection(database);
        connection.Principal = principal;
        connection.DefaultCommandTimeout = limits.Seconds;
        connection.Open();

        using var read = connection.BeginReadOnlyTransaction();

        using var command = connection.CreateCommand();
        using var watch = limits.Watch(command);

        var asOf = Text(arguments, "asOf");
        var topic = Text(arguments, "topic");
        var agent = Text(arguments, "agent");

        command.CommandText =
            $"SELECT agent, topic, body, recordedAt\n" +
            $"FROM {MemoryTable}\n" +
            $"{(asOf is null ? "" : $"FOR SYSTEM_TIME AS OF '{Instant(asOf)}'")}\n" +
            $"WHERE (@topic IS NULL OR topic LIKE @like)\n" +
            $"  AND (@agent IS NULL OR agent = @agent)\n" +
            $"ORDER BY recordedAt DESC";
        Parameter(command, "@topic", topic);
        Parameter(command, "@like", topic is null ? null : $"%{topic}%");
        Parameter(command, "@agent", agent);

        using var reader = command.ExecuteReader();
        var output = Render(reader, limits.MaxRows);
        // Commit follows Render, so every row returned was read inside the read-only transaction.
        read.Commit();
        return output;
    }

    /// <summary>
    /// Normalises an instant to the UTC round-trip form used in <c>FOR SYSTEM_TIME</c>.
    /// </summary>
    private static string Instant(string asOf)
    {
        // Without an offset in the text, DateTimeOffset.TryParse takes the server's local time
        // zone; AdjustToUniversal then converts the result to UTC.
        if (!DateTimeOffset.TryParse(asOf,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal, out var instant))
        {
            throw new ElvitiaQueryException($"'{asOf}' is not an instant; give an ISO-8601 time such as {ExampleInstant}");
        }

        // "O" on a UTC DateTime always gives seven fractional digits and a trailing Z.
        return instant.UtcDateTime.ToString("O",
            System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The table memories are recorded in.
    /// </summary>
    /// <remarks>
    /// One constant because <c>remember</c> and <c>recall</c> must name the same table.
    /// </remarks>
    private const string MemoryTable = "agent.Memory";

    private const string ExampleInstant = "2026-08-04T12:00:00Z";

    /// <summary>
    /// The result is null for non-object arguments, a missing name or a non-string value. An empty
    /// string is returned as it is.
    /// </summary>
    private static string? Text(JsonElement arguments, string name)
        => arguments.ValueKind == JsonValueKind.Object
           && arguments.TryGetProperty(name, out var value)
           && value.ValueKind == JsonValueKind.String
               ? value.GetString()
               : null;

    private static void Parameter(System.Data.Common.DbCommand command, string name, string? value)
    {
        var parameter = command.CreateParameter();
        parameter.ParameterName = name;
        // ADO.NET treats a parameter whose Value is null as not supplied, so SQL NULL has to be
        // sent as DBNull.Value.
        parameter.Value = value is null ? DBNull.Value : value;
        command.Parameters.Add(parameter);
    }

    /// <summary>
    /// Runs a statement and returns what happened as text an agent can read.
    /// </summary>
    /// <remarks>
    /// Text, not JSON, because a query's result is rows and rows are for people as much as for
    /// tools — and an agent reads both.
    /// </remarks>
    private static string Run(ElvitiaDatabase database, string principal, string sql, bool readOnly, in CallLimits limits)
    {
        using var connection = new ElvitiaConnection(database);
        connection.Principal = principal;
        connection.DefaultCommandTimeout = limits.Seconds;
        connection.Open();

        // Writable statements get no explicit transaction. A using declaration over null is legal
        // and disposes nothing.
        using var transaction = readOnly ? connection.BeginReadOnlyTransaction() : null;

        using var command = connection.CreateCommand();
        using var watch = limits.Watch(command);
        command.CommandText = sql;

        // ExecuteReader serves every statement. One with no result set is reported by Render
        // through RecordsAffected.
        using var reader = command.ExecuteReader();
        var output = Render(reader, limits.MaxRows);
        transaction?.Commit();
        return output;
    }

    private static string Render(System.Data.IDataReader reader, int maxRows)
    {
        // Column names are read before the first Read. A FieldCount of zero means the statement
        // returned no result set.
        var names = new string[reader.FieldCount];
        for (var i = 0; i < reader.FieldCount; i++)
        {
            names[i] = reader.GetName(i);
        }

        var rows = new List<string>();
        var truncated = false;
        while (reader.Read())
        {
            // A zero or negative cap means no limit. With a cap of 100, the 101st row is read only
            // to learn that more exist and is not kept, so "there are more" appears only when a
            // further row was actually seen.
            if (maxRows > 0 && rows.Count == maxRows)
            {
                truncated = true;
                break;
            }

            var fields = new string[reader.FieldCount];
            for (var i = 0; i < reader.FieldCount; i++)
            {
                // IsDBNull is checked first, so a database NULL prints as NULL without calling
                // GetValue's ToString.
                fields[i] = reader.IsDBNull(i) ? "NULL" : Clip(reader.GetValue(i)?.ToString());
            }

            rows.Add(string.Join(" | ", fields));
        }

        // A statement can return no resultset at all — an INSERT, typically — and that is not
        // an empty result, it is a count of what changed, which is the thing the caller asked for.
        if (names.Length == 0)
        {
            // RecordsAffected is read here while the reader is still open, since it is disposed
            // only when the caller returns.
            return $"{reader.RecordsAffected} row(s) affected.";
        }

        var body = rows.Count == 0 ? "(no rows)" : string.Join(Environment.NewLine, rows);
        var tail = truncated
            ? $"First {rows.Count} row(s); there are more. Narrow the query to see the rest."
            : $"{rows.Count} row(s).";

        // The layout is a header line, the rows, a blank line and the tail. For example, columns a
        // and b with three rows give "a | b", three row lines, "" and "3 row(s).".
        return string.Join(Environment.NewLine, [string.Join(" | ", names), body, string.Empty, tail]);
    }

    private static string Clip(string? value)
    {
        if (value is null)
        {
            return "NULL";
        }

        // The cut is at 2000 UTF-16 characters: a 2000-character value is unchanged, while a
        // 2500-character one keeps its first 2000 and gains "… (cut)".
        return value.Length <= MaxValueChars ? value : value[..MaxValueChars] + "… (cut)";
    }

    /// <summary>
    /// A successful reply, whose <c>result</c> object is written by <paramref name="result"/>.
    /// </summary>
    private static byte[] Result(JsonElement id, Action<Utf8JsonWriter> result)
    {
        using var buffer = new MemoryStream();
        // The writer is disposed, and so flushed, before ToArray, for the same reason as in
        // SchemaResource.
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteString("jsonrpc", "2.0");
            Id(writer, id);
            writer.WriteStartObject("result");
            result(writer);
            writer.WriteEndObject();
            writer.WriteEndObject();
        }

        return buffer.ToArray();
    }

    /// <summary>
    /// Error writes the same envelope as Result, with an "error" object of code and message in
    /// place of "result".
    /// </summary>
    private static byte[] Error(JsonElement id, int code, string message)
    {
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteString("jsonrpc", "2.0");
            Id(writer, id);
            writer.WriteStartObject("error");
            writer.WriteNumber("code", code);
            writer.WriteString("message", message);
            writer.WriteEndObject();
            writer.WriteEndObject();
        }

        return buffer.ToArray();
    }

    /// <summary>
    /// The reply's <c>id</c>, which must echo the request's in its own type: a client that sent
    /// a string gets a string back, and one that sent a number gets a number, because the id is
    /// how it matches a reply to the request it is waiting on.
    /// </summary>
    private static void Id(Utf8JsonWriter writer, JsonElement id)
    {
        // Any id that is neither a string nor a number, including an explicit JSON null, is
        // answered with null.
        switch (id.ValueKind)
        {
            case JsonValueKind.String:
                writer.WriteString("id", id.GetString());
                break;
            case JsonValueKind.Number:
                writer.WriteNumber("id", id.GetInt64());
                break;
            default:
                writer.WriteNull("id");
                break;
        }
    }
}
