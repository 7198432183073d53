using Elvitia.Srv.Cli;
using Srv.Tests.Domains;

namespace Srv.Tests.Cli;

/// <summary>Runs the CLI against a fake control plane on 127.0.0.1 (login from SRV_SERVER/SRV_TOKEN).</summary>
public class CliAppTests
{
    /// <summary>
    /// Points the CLI at the fake server through SRV_SERVER and SRV_TOKEN and captures Console.Out.
    /// These are process-wide, so they are restored even when the run throws.
    /// </summary>
    private static async Task<(T Result, string Output)> WithLoginAsync<T>(LoopbackApi api, Func<Task<T>> run)
    {
        Environment.SetEnvironmentVariable("SRV_SERVER", $"http://127.0.0.1:{api.Port}/");
        Environment.SetEnvironmentVariable("SRV_TOKEN", "srv_test");
        var output = new StringWriter();
        var original = Console.Out;
        Console.SetOut(output);
        try { return (await run(), output.ToString()); }
        finally
        {
            Console.SetOut(original);
            Environment.SetEnvironmentVariable("SRV_SERVER", null);
            Environment.SetEnvironmentVariable("SRV_TOKEN", null);
        }
    }

    [Fact]
    public async Task SiteList_PrintsTheSitesTheServerReturns()
    {
        using var api = new LoopbackApi((_, _) => (200,
            """[{"id":"s1","name":"Blog","slug":"blog","workload":{"kind":"static","bundleId":"b1","bundleHash":"h1"},"bindings":[{"host":"blog.test","pathPrefix":"/"}]}]"""));

        var (exit, output) = await WithLoginAsync(api, () => CliApp.RunAsync(["site", "list"]));

        Assert.Equal(0, exit);
        Assert.Contains("blog.test/", output);
        var request = Assert.Single(api.Requests);
        // The token from SRV_TOKEN travels as a bearer header.
        Assert.Equal(("GET", "/api/v1/sites", "Bearer srv_test"), (request.Method, request.PathAndQuery, request.Auth));
    }

    [Fact]
    public async Task DomainAdd_WithASiteSlug_SendsTheSiteId()
    {
        const string site = """{"id":"s1","name":"Blog","slug":"blog","workload":{"kind":"static","bundleId":"b1","bundleHash":"h1"},"bindings":[{"host":"blog.test","pathPrefix":"/"}]}""";
        // The slug is resolved through these site routes; any other path answers 404.
        using var api = new LoopbackApi((request, _) => request.Url!.AbsolutePath switch
        {
            "/api/v1/sites" => (200, "[" + site + "]"),
            "/api/v1/sites/s1" => (200, site),
            "/api/v1/domains" => (200, """{"id":"d1","name":"example.test"}"""),
            _ => (404, "{}"),
        });

        var (exit, _) = await WithLoginAsync(api, () => CliApp.RunAsync(["domain", "add", "example.test", "--site", "blog"]));

        Assert.Equal(0, exit);
        Assert.Contains("\"siteId\":\"s1\"", api.Requests.Single(r => r.Method == "POST").Body);
    }

    [Fact]
    public async Task UnknownVerb_IsAUsageError_ExitingTwoWithoutARequest()
    {
        using var api = new LoopbackApi((_, _) => (500, "{}"));

        // Goes through Program.Main, which must report the usage error as exit code 2 without
        // calling the server.
        var (exit, _) = await WithLoginAsync(api, () => Program.Main(["site", "frobnicate"]));

        Assert.Equal(2, exit);
        Assert.Empty(api.Requests);
    }
}
