using System.Net;
using System.Text;
using AlnoVio.Plugins;
using AlnoVio.Udf;
using AlnoVio.Values;

namespace AlnoVio.Tests.Plugins;

/// <summary>
/// The built-in UDFs as 036's BinaryUdfHost installs them: through <see cref="BuiltinPlugins"/>
/// and the IElvitiaUdf interfaces, with HTTP answered by <see cref="PluginHttp.TestHandler"/>.
/// </summary>
public sealed class BuiltinPluginTests
{
    /// <summary>
    /// Single throws when the name is missing or listed twice. The cast fails when the UDF is of
    /// the other kind.
    /// </summary>
    private static T Find<T>(BuiltinPlugins plugins, string name) where T : IElvitiaUdf =>
        (T)plugins.Functions.Single(f => f.Name == name);

    private static ElvitiaValue Call(string name, params string[] args)
    {
        using var plugins = BuiltinPlugins.Create(PluginIdentity.From());
        return Find<IElvitiaScalarUdf>(plugins, name).Invoke(args.Select(ElvitiaValue.FromString).ToArray());
    }

    private static List<ElvitiaValue[]> Rows(string name, HttpMessageHandler handler, params ElvitiaValue[] args)
    {
        // The handler is static, so it is cleared in finally to keep it from leaking into later
        // tests.
        PluginHttp.TestHandler = handler;
        try
        {
            using var plugins = BuiltinPlugins.Create(PluginIdentity.From());
            var rows = new List<ElvitiaValue[]>();
            // Returning true asks for the next row.
            Find<IElvitiaTableValuedUdf>(plugins, name).Execute(args, values => { rows.Add(values.ToArray()); return true; });
            return rows;
        }
        finally
        {
            PluginHttp.TestHandler = null;
        }
    }

    [Fact]
    public void Sha256_and_HmacSha256_match_known_vectors()
    {
        // Digests come back as lowercase hex.
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", Call("Sha256", "abc").AsString);
        // RFC 4231 test case 2.
        Assert.Equal("5bdcc146bf60754e6a042426089575c75a003f089d2739839dec58b964ec3843",
            Call("HmacSha256", "Jefe", "what do ya want for nothing?").AsString);
    }

    [Fact]
    public void PhoneNormalize_prefixes_the_default_country_code()
    {
        // Punctuation and spaces are dropped, and the default code 1 is prefixed with +.
        Assert.Equal("+15551234567", Call("PhoneNormalize", "(555) 123-4567", "1").AsString);
    }

    [Fact]
    public void HttpGet_returns_status_body_and_content_type()
    {
        HttpRequestMessage? seen = null;
        // The handler answers in place of the network, so port 9 is never contacted. The second
        // argument is a JSON object of headers.
        var rows = Rows("HttpGet", new Handler(request =>
        {
            seen = request;
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("hello", Encoding.UTF8, "text/plain") };
        }), ElvitiaValue.FromString("http://127.0.0.1:9/x"), ElvitiaValue.FromString("{\"X-Test\":\"1\"}"));

        var row = Assert.Single(rows);
        Assert.Equal(200, row[0].AsInt64);
        Assert.Equal("hello", row[1].AsString);
        // StartsWith because StringContent appends a charset parameter to the media type.
        Assert.StartsWith("text/plain", row[2].AsString);
        Assert.Equal(HttpMethod.Get, seen!.Method);
        Assert.Equal("1", seen.Headers.GetValues("X-Test").Single());
    }

    [Fact]
    public void HttpPost_without_a_content_type_header_sends_json()
    {
        string? contentType = null;
        // The trailing Null argument means no headers are given, so no content type is given
        // either.
        var rows = Rows("HttpPost", new Handler(request =>
        {
            contentType = request.Content!.Headers.ContentType!.MediaType;
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("ok") };
        }), ElvitiaValue.FromString("http://127.0.0.1:9/x"), ElvitiaValue.FromString("{\"a\":1}"), ElvitiaValue.Null);

        Assert.Equal(200, Assert.Single(rows)[0].AsInt64);
        Assert.Equal("application/json", contentType);
    }

    [Fact]
    public void McpCallTool_sends_tools_call_and_reports_a_json_rpc_error()
    {
        string? sent = null;
        var rows = Rows("McpCallTool", new Handler(request =>
        {
            sent = request.Content!.ReadAsStringAsync().Result;
            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent("{\"jsonrpc\":\"2.0\",\"id\":1,\"error\":{\"code\":-32602,\"message\":\"no such tool\"}}"),
            };
        }), ElvitiaValue.FromString("http://127.0.0.1:9/mcp"), ElvitiaValue.FromString("echo"), ElvitiaValue.Null, ElvitiaValue.Null);

        // The null arguments still serialize as an empty object, and the request id starts at 1.
        Assert.Equal("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"tools/call\",\"params\":{\"name\":\"echo\",\"arguments\":{}}}", sent);
        var row = Assert.Single(rows);
        // The first column flags an error and the second carries its message.
        Assert.True(row[0].AsBoolean);
        Assert.Equal("no such tool", row[1].AsString);
    }

    private sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(answer(request));
    }
}
