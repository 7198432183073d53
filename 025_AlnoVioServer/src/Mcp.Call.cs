using System.Text.Json;
using AlnoVio.Execution;

namespace AlnoVio.Server;

public static partial class Mcp
{
    /// <summary>
    /// <c>tools/call</c>: runs the named tool with <c>params.arguments</c>. A tool that fails answers
    /// with its message and <c>isError</c>; a tool this server does not offer is an invalid request.
    /// </summary>
    private static byte[] Call(
        JsonElement id, JsonElement request, ElvitiaDatabase database, string principal,
        in CallLimits limits, bool agentSchema)
    {
        string? name = null;
        JsonElement arguments = default;
        if (request.TryGetProperty("params", out var parameters) && parameters.ValueKind == JsonValueKind.Object)
        {
            name = Text(parameters, "name");
            parameters.TryGetProperty("arguments", out arguments);
        }

        if (name is null)
        {
            return Error(id, InvalidParams, "tools/call needs params.name");
        }

        var offered = name is "sql_query" or "sql_execute" || (agentSchema && name is "remember" or "recall");
        if (!offered)
        {
            return Error(id, InvalidParams, $"there is no tool called '{name}'");
        }

        string text;
        var isError = false;
        try
        {
            text = name switch
            {
                "sql_query" => Run(database, principal, Sql(arguments, name), readOnly: true, limits),
                "sql_execute" => Run(database, principal, Sql(arguments, name), readOnly: false, limits),
                "remember" => Remember(database, principal, arguments, limits),
                _ => Recall(database, principal, arguments, limits),
            };
        }
        catch (Exception ex)
        {
            text = ex.Message;
            isError = true;
        }

        return Result(id, writer =>
        {
            writer.WriteStartArray("content");
            writer.WriteStartObject();
            writer.WriteString("type", "text");
            writer.WriteString("text", text);
            writer.WriteEndObject();
            writer.WriteEndArray();
            writer.WriteBoolean("isError", isError);
        });
    }

    private static string Sql(JsonElement arguments, string tool)
        => Text(arguments, "sql") ?? throw new ElvitiaQueryException($"'{tool}' needs 'sql'");
}
