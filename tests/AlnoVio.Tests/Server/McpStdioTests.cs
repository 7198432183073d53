using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using AlnoVio.Execution;
using AlnoVio.Server;

namespace AlnoVio.Tests.Server;

public sealed class McpStdioTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "alnovio-mcp-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, recursive: true);
    }

    /// <summary>
    /// Lines are joined with newlines as stdin. Each output line is parsed as one reply, and Clone
    /// keeps it valid apart from its document.
    /// </summary>
    private async Task<JsonElement[]> Pipe(bool agentSchema, params string[] lines)
    {
        await using var database = await ElvitiaDatabase.OpenOrCreateAsync(_dir);
        if (agentSchema) Mcp.EnsureAgentSchema(database);
        var output = new StringWriter();
        await McpStdio.RunAsync(database, "dbo", new CallLimits(30, 200), agentSchema,
            new StringReader(string.Join("\n", lines)), output);
        return output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => JsonDocument.Parse(l).RootElement.Clone()).ToArray();
    }

    private static string Call(int id, string tool, object arguments) => JsonSerializer.Serialize(new
    {
        jsonrpc = "2.0", id, method = "tools/call", @params = new { name = tool, arguments },
    });

    private static string Text(JsonElement reply) => reply.GetProperty("result").GetProperty("content")[0].GetProperty("text").GetString()!;
    private static bool IsError(JsonElement reply) => reply.GetProperty("result").GetProperty("isError").GetBoolean();

    [Fact]
    public async Task Initialize_then_execute_and_query_return_rows()
    {
        // The notification gets no reply, so five lines give four replies. The server answers the
        // unknown protocol version with its own.
        var replies = await Pipe(false,
            """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2099-01-01"}}""",
            """{"jsonrpc":"2.0","method":"notifications/initialized"}""",
            Call(2, "sql_execute", new { sql = "CREATE TABLE dbo.t (id bigint NOT NULL PRIMARY KEY, name nvarchar(40))" }),
            Call(3, "sql_execute", new { sql = "INSERT INTO dbo.t (id, name) VALUES (1, 'alpha'), (2, 'beta')" }),
            Call(4, "sql_query", new { sql = "SELECT id, name FROM dbo.t ORDER BY id" }));

        Assert.Equal(4, replies.Length);
        var init = replies[0].GetProperty("result");
        Assert.Equal("alnovio", init.GetProperty("serverInfo").GetProperty("name").GetString());
        Assert.Equal(Mcp.ProtocolVersion, init.GetProperty("protocolVersion").GetString());
        Assert.Contains("2 row(s) affected.", Text(replies[2]));
        Assert.False(IsError(replies[3]));
        // Layout: header, one line per row, a blank line, then the row count.
        Assert.Equal(["id | name", "1 | alpha", "2 | beta", "", "2 row(s)."], Text(replies[3]).Split(Environment.NewLine));
    }

    [Fact]
    public async Task Sql_query_refuses_a_write_and_the_row_is_not_there()
    {
        var replies = await Pipe(false,
            Call(1, "sql_execute", new { sql = "CREATE TABLE dbo.t (id bigint NOT NULL PRIMARY KEY)" }),
            Call(2, "sql_query", new { sql = "INSERT INTO dbo.t (id) VALUES (1)" }),
            Call(3, "sql_query", new { sql = "SELECT COUNT(*) AS n FROM dbo.t" }));

        Assert.True(IsError(replies[1]));
        // A count of 0 shows the refused INSERT left nothing behind.
        Assert.Contains("0" + Environment.NewLine, Text(replies[2]));
    }

    [Fact]
    public async Task Agent_schema_remember_then_recall_returns_the_note()
    {
        var replies = await Pipe(true,
            Call(1, "remember", new { topic = "deploys", body = "fridays are frozen" }),
            Call(2, "recall", new { topic = "deploy" }));

        Assert.False(IsError(replies[0]));
        Assert.Contains("dbo | deploys | fridays are frozen", Text(replies[1]));
    }

    [Fact]
    public async Task Memory_tools_are_not_offered_without_the_agent_schema()
    {
        var replies = await Pipe(false, Call(1, "remember", new { topic = "x", body = "y" }));

        // Without the agent schema, remember is an unknown tool, and that comes back as a JSON-RPC
        // error rather than an isError result.
        Assert.Equal(Mcp.InvalidParams, replies[0].GetProperty("error").GetProperty("code").GetInt32());
    }

    [Fact]
    public async Task Serve_answers_the_bridge_as_each_tokens_principal_and_refuses_a_wrong_token()
    {
        // Binding port 0 finds a free port, which is then released for the server process.
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // Each token maps to a principal as token=principal.
        using var serve = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Path.Combine(AppContext.BaseDirectory, "ddb.dll"), "serve", "--data", _dir, "--port", $"{port}",
                "--token", "owner-token-0123456789=dbo", "--token", "reader-token-0123456789=reader" },
        })!;
        try
        {
            using var health = new HttpClient();
            var status = HttpStatusCode.ServiceUnavailable;
            // Waits through up to 100 refused connections, 100 ms apart, for the server to come
            // up.
            for (var i = 0; i < 100 && status != HttpStatusCode.OK; i++)
            {
                try { status = (await health.GetAsync($"http://127.0.0.1:{port}/health")).StatusCode; }
                catch (HttpRequestException) { await Task.Delay(100); }
            }
            Assert.Equal(HttpStatusCode.OK, status);

            async Task<JsonElement[]> Bridge(string token, params string[] lines)
            {
                using var http = new HttpClient();
                http.DefaultRequestHeaders.Authorization = new("Bearer", token);
                var output = new StringWriter();
                await McpBridge.RunAsync(http, $"http://127.0.0.1:{port}/mcp", new StringReader(string.Join("\n", lines)), output, TextWriter.Null);
                return output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries)
                    .Select(l => JsonDocument.Parse(l).RootElement.Clone()).ToArray();
            }

            var owner = await Bridge("owner-token-0123456789",
                """{"jsonrpc":"2.0","method":"notifications/initialized"}""",
                Call(1, "sql_execute", new { sql = "CREATE TABLE dbo.t (id bigint NOT NULL PRIMARY KEY, name nvarchar(40))" }),
                Call(2, "sql_execute", new { sql = "INSERT INTO dbo.t (id, name) VALUES (1, 'alpha'), (2, 'beta')" }),
                Call(3, "sql_query", new { sql = "SELECT id, name FROM dbo.t ORDER BY id" }),
                Call(4, "sql_execute", new { sql = "DENY SELECT ON dbo.t TO reader" }));
            // The owner's DENY makes the reader's select fail.
            var reader = await Bridge("reader-token-0123456789", Call(5, "sql_query", new { sql = "SELECT id FROM dbo.t" }));
            // A token not on the list gets a 401, which the bridge reports as an error carrying
            // the request's id.
            var wrong = await Bridge("wrong-token-0123456789", Call(6, "sql_query", new { sql = "SELECT 1" }));

            // Five lines minus the notification give four replies.
            Assert.Equal(4, owner.Length);
            Assert.Equal(["id | name", "1 | alpha", "2 | beta", "", "2 row(s)."], Text(owner[2]).Split(Environment.NewLine));
            Assert.True(IsError(reader[0]));
            Assert.Equal(6, wrong[0].GetProperty("id").GetInt32());
            Assert.Contains("401", wrong[0].GetProperty("error").GetProperty("message").GetString());
        }
        finally
        {
            // Kill in finally so that the server process never outlives a failed assertion.
            serve.Kill();
            await serve.WaitForExitAsync();
        }
    }
}
