using Brabevex.Engine.Substrate.Tools;

namespace Brabevex.Engine.Reason.Tools;

/// <summary>
/// Metadata for one tool advertised by an MCP server (from <c>tools/list</c>).
/// </summary>
/// <param name="Name">Server-local tool name (e.g. <c>"read_file"</c>).</param>
/// <param name="Description">Human-readable description for the substrate catalog.</param>
/// <param name="InputSchemaJson">
/// JSON Schema for the tool's arguments — opaque pass-through surfaced to the SLM
/// as <c>ArgsSchema</c> text.
/// </param>
/// <param name="ReadOnly">Whether the server declares the tool read-only.</param>
public sealed record McpToolDescriptor(
    string Name,
    string Description,
    string? InputSchemaJson = null,
    bool ReadOnly = true);

/// <summary>
/// Result of invoking one tool on an MCP server, cheaply decidable without HTTP framing.
/// </summary>
public sealed record McpCallResult(bool Ok, string? Content, string? Error = null);

/// <summary>
/// POC arg mapping from a single free-text string to the JSON object an MCP server expects.
/// </summary>
public static class McpArgMapper
{
    /// <summary>
    /// Wrap <paramref name="freeText"/> as a minimal JSON arguments object.
    /// When the text already looks like a JSON object, use it verbatim.
    /// </summary>
    public static string ToArgumentsJson(string? freeText)
    {
        if (string.IsNullOrWhiteSpace(freeText))
            return "{}";

        var t = freeText.Trim();
        // Only text that both starts with '{' and ends with '}' and parses as JSON passes through
        // unchanged; "{oops}" fails to parse and is wrapped as text instead.
        if (t.StartsWith('{') && t.EndsWith('}'))
        {
            try
            {
                // The parse only validates; the document is disposed at once and the trimmed
                // original string is returned.
                using var doc = System.Text.Json.JsonDocument.Parse(t);
                return t;
            }
            catch (System.Text.Json.JsonException) { /* fall through to wrap */ }
        }

        // Anything else becomes a single "text" property, e.g. say "hi" turns into {"text":"say
        // \"hi\""}.
        return "{\"text\":\"" + EscapeJson(t) + "\"}";
    }

    /// <summary>
    /// Checks top-level <c>required</c> properties in a tool's input schema against the
    /// supplied arguments JSON. Returns <c>null</c> when the schema has no required list,
    /// the schema is unparsable, or <paramref name="argumentsJson"/> contains every required key.
    /// </summary>
    public static string? ValidateRequired(string? inputSchemaJson, string? argumentsJson)
    {
        if (string.IsNullOrWhiteSpace(inputSchemaJson))
            return null;

        try
        {
            using var schema = System.Text.Json.JsonDocument.Parse(inputSchemaJson);
            if (!schema.RootElement.TryGetProperty("required", out var req)
                || req.ValueKind != System.Text.Json.JsonValueKind.Array)
                return null;

            using var args = System.Text.Json.JsonDocument.Parse(
                string.IsNullOrWhiteSpace(argumentsJson) ? "{}" : argumentsJson);

            foreach (var key in req.EnumerateArray())
            {
                // Non-string or empty entries in the required list are skipped rather than
                // rejected.
                if (key.ValueKind != System.Text.Json.JsonValueKind.String)
                    continue;
                var name = key.GetString();
                if (string.IsNullOrEmpty(name))
                    continue;
                // A key present with an empty or whitespace-only string counts as missing, as does
                // an explicit null; numbers, booleans, arrays and objects pass regardless of
                // content.
                if (!args.RootElement.TryGetProperty(name, out var value)
                    || value.ValueKind == System.Text.Json.JsonValueKind.Undefined
                    || value.ValueKind == System.Text.Json.JsonValueKind.Null
                    || (value.ValueKind == System.Text.Json.JsonValueKind.String
                        && string.IsNullOrWhiteSpace(value.GetString())))
                    return $"Missing required argument '{name}'.";
            }
        }
        catch (System.Text.Json.JsonException)
        {
            // Unparsable schema or arguments JSON is treated as "nothing to check", so malformed
            // input never blocks the call here; the server gets the final say.
            return null;
        }

        return null;
    }

    private static string EscapeJson(string s)
    {
        var sb = new System.Text.StringBuilder(s.Length + 8);
        foreach (var c in s)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < 0x20)
                        sb.Append("\\u").Append(((int)c).ToString("x4"));
                    else
                        sb.Append(c);
                    break;
            }
        }
        return sb.ToString();
    }
}

/// <summary>
/// Merges external (MCP) tool descriptors into a <see cref="ToolRegistry"/> under
/// <c>mcp.&lt;server&gt;.&lt;tool&gt;</c> ids alongside the shipped core catalog.
/// </summary>
public static class McpToolCatalog
{
    /// <summary>Stable prefix for every MCP-sourced entry in the merged registry.</summary>
    public const string IdPrefix = "mcp.";

    /// <summary>
    /// Register every tool advertised by <paramref name="client"/> into
    /// <paramref name="registry"/>, tagged external with server + tool
    /// provenance and an opaque <c>InputSchemaJson</c> pass-through.
    /// </summary>
    /// <returns>Count of entries the registry accepted.</returns>
    public static int Merge(ToolRegistry registry, IMcpClient client)
    {
        ArgumentNullException.ThrowIfNull(registry);
        ArgumentNullException.ThrowIfNull(client);
        ArgumentException.ThrowIfNullOrEmpty(client.ServerId);

        var merged = 0;
        foreach (var descriptor in client.ListTools())
        {
            if (string.IsNullOrWhiteSpace(descriptor.Name))
                continue;

            // Two tool names that differ only in case or spaces versus dashes map to the same id;
            // whichever the registry keeps decides the outcome, and the rejected one is not
            // counted.
            var id = FormatToolId(client.ServerId, descriptor.Name);
            var entry = new ToolEntry
            {
                ToolId = id,
                DisplayName = string.IsNullOrWhiteSpace(descriptor.Description)
                    ? descriptor.Name
                    : descriptor.Description,
                HandlerKind = ToolHandlerKind.Mcp,
                Contract = new ToolContract
                {
                    ArgsSchema = descriptor.InputSchemaJson is { Length: > 0 } schema
                        ? schema
                        : "<json args>",
                    ReadOnly = descriptor.ReadOnly,
                    RequiresAccount = client.RequiresAccount,
                },
                SourceKind = ToolSourceKind.Mcp,
                McpServerId = client.ServerId,
                McpToolName = descriptor.Name,
                InputSchemaJson = descriptor.InputSchemaJson,
            };

            // A null result from Register means the entry was not accepted; only accepted entries
            // count toward the returned total.
            if (registry.Register(entry) is not null)
                merged++;
        }

        return merged;
    }

    /// <summary>Merge several clients in order (registration order = discovery order).</summary>
    public static int MergeAll(ToolRegistry registry, IEnumerable<IMcpClient> clients)
    {
        ArgumentNullException.ThrowIfNull(registry);
        ArgumentNullException.ThrowIfNull(clients);
        var total = 0;
        foreach (var client in clients)
            total += Merge(registry, client);
        return total;
    }

    /// <summary>
    /// Canonical merged-registry id for an MCP tool: <c>mcp.&lt;server&gt;.&lt;tool&gt;</c>
    /// (server and tool name trimmed, lowercased, spaces→dashes).
    /// </summary>
    public static string FormatToolId(string serverId, string toolName)
    {
        ArgumentException.ThrowIfNullOrEmpty(serverId);
        ArgumentException.ThrowIfNullOrEmpty(toolName);
        // Normalizing both parts keeps ids stable across casing and spacing, e.g. server " Files "
        // and tool "Read File" give "mcp.files.read-file". Dots inside either part are left alone.
        var server = serverId.Trim().ToLowerInvariant().Replace(' ', '-');
        var name = toolName.Trim().ToLowerInvariant().Replace(' ', '-');
        return $"{IdPrefix}{server}.{name}";
    }

    /// <summary>
    /// Whether an MCP entry is usable under the given account context.
    /// Entries with <c>RequiresAccount=false</c> are always available; entries
    /// with <c>RequiresAccount=true</c> require a non-empty <paramref name="accountId"/>.
    /// </summary>
    public static bool IsAvailable(ToolEntry entry, string? accountId)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // A whitespace-only account id counts as no account.
        return !entry.Contract.RequiresAccount || !string.IsNullOrWhiteSpace(accountId);
    }
}
