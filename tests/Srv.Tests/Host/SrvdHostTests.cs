extern alias srvd;
using System.Net;
using Elvitia.Srv.Abstractions.Config;
using Elvitia.Srv.Abstractions.Sites;
using Elvitia.Srv.Bundles;
using srvd::Elvitia.Srv.Host;
using srvd::Elvitia.Srv.Host.Node;
using srvd::Elvitia.Srv.Host.Tls;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;

namespace Srv.Tests.Host;

// srvd (029) started in-process through its own Main, on loopback ports with a temp state dir.
public class SrvdHostTests
{
    private static readonly System.Reflection.MethodInfo Main = typeof(SrvOptions).Assembly.EntryPoint!;

    [Fact]
    public async Task Solo_serves_a_static_bundle_from_state_and_creates_the_join_token()
    {
        var state = Directory.CreateTempSubdirectory("srvd-").FullName;
        Directory.CreateDirectory(Path.Combine(state, "bundles", "b1"));
        File.WriteAllText(Path.Combine(state, "bundles", "b1", "index.html"), "<h1>hello a.test</h1>");
        File.WriteAllText(Path.Combine(state, "sites.json"), """
            {"version":1,"issuedUtc":"2026-01-01T00:00:00Z","sites":[
              {"id":"s1","name":"A","slug":"a","desiredState":"Running","bindings":[{"host":"a.test"}],
               "workload":{"kind":"static","bundleId":"b1","bundleHash":"unverified"}}]}
            """);
        int http = HostCapture.FreePort(), control = HostCapture.FreePort(), node = HostCapture.FreePort();

        var (run, host) = await StartAsync(state, "--role", "solo", "--state", state, "--bind", "127.0.0.1",
            "--http-port", $"{http}", "--https-port", "0", "--control-port", $"{control}", "--node-port", $"{node}");
        try
        {
            using var client = new HttpClient();
            string? body = null;
            for (var i = 0; i < 60 && body is null; i++)
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{http}/");
                request.Headers.Host = "a.test";
                try
                {
                    using var response = await client.SendAsync(request);
                    if (response.StatusCode == HttpStatusCode.OK) body = await response.Content.ReadAsStringAsync();
                }
                catch (HttpRequestException) { }
                if (body is null) await Task.Delay(250);
            }
            Assert.Equal("<h1>hello a.test</h1>", body);

            using var unknown = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{http}/");
            unknown.Headers.Host = "nobody.test";
            Assert.Equal(HttpStatusCode.NotFound, (await client.SendAsync(unknown)).StatusCode);

            // A solo host is its own lead: the join token is generated in the file the setup form uses.
            Assert.False(string.IsNullOrWhiteSpace(File.ReadAllText(Path.Combine(state, "join-token"))));
        }
        finally
        {
            await host.StopAsync();
            Assert.Equal(0, await run);
        }
    }

    [Fact]
    public void Names_no_site_is_bound_to_share_one_fallback_certificate()
    {
        var folder = Directory.CreateTempSubdirectory("tls-fallback-").FullName;
        var selector = new CertificateSelector(NullLogger<CertificateSelector>.Instance, folder);
        selector.Apply(Snapshot(new Site { Id = "s1", Name = "A", Slug = "a", Bindings = [new() { Host = "a.test" }, new() { Host = "*.w.test" }],
            Workload = new StaticWorkload { BundleId = "b1", BundleHash = "unverified" } }));

        Assert.Same(selector.Select("x1.test"), selector.Select("x2.test"));
        Assert.Same(selector.Select("p.w.test"), selector.Select("q.w.test"));
        Assert.NotSame(selector.Select("a.test"), selector.Select("x1.test"));
        Assert.Equal(3, Directory.GetFiles(folder, "*.pfx").Length);
    }

    [Fact]
    public async Task A_bundle_left_on_disk_that_fails_its_hash_is_fetched_again()
    {
        var state = Directory.CreateTempSubdirectory("srvd-").FullName;
        var source = Directory.CreateDirectory(Path.Combine(state, "src")).FullName;
        File.WriteAllText(Path.Combine(source, "index.html"), "<h1>whole</h1>");
        var packed = await BundleArchive.PackAsync(source, Path.Combine(state, "b1.bundle"), default);
        Directory.CreateDirectory(Path.Combine(state, "bundles", "b1"));
        File.WriteAllText(Path.Combine(state, "bundles", "b1", "index.html"), "<h1>torn");

        var options = new SrvOptions { StateDirectory = state, Name = "n1" };
        var runtime = new SrvRuntime(options);
        runtime.Apply(Snapshot(new Site { Id = "s1", Name = "A", Slug = "a", Bindings = [new() { Host = "a.test" }],
            Workload = new StaticWorkload { BundleId = "b1", BundleHash = packed.Hash } }));
        using var sync = new BundleSyncService(options, runtime, new PackedSource(packed), new BundleInventory(options),
            new NodeWorkloadCoordinator(runtime, new SiteHandlerRegistry([]), NullLogger<NodeWorkloadCoordinator>.Instance),
            NullLogger<BundleSyncService>.Instance);
        await sync.StartAsync(default);
        // The directory is swapped while it is replaced, so a read may miss it for a moment.
        string Index() { try { return File.ReadAllText(Path.Combine(state, "bundles", "b1", "index.html")); } catch (IOException) { return ""; } }
        for (var i = 0; i < 40 && Index() != "<h1>whole</h1>"; i++) await Task.Delay(250);
        await sync.StopAsync(default);
        Assert.Equal("<h1>whole</h1>", Index());
    }

    private sealed class PackedSource(PackedBundle packed) : IBundleSource
    {
        public Task<Stream?> OpenAsync(string bundleId, CancellationToken cancellationToken) => Task.FromResult<Stream?>(packed.OpenRead());
    }

    private static ConfigSnapshot Snapshot(Site site) => new() { Version = 1, IssuedUtc = DateTimeOffset.UnixEpoch, Sites = [site] };

    [Fact]
    public void An_unknown_option_exits_2_before_anything_starts()
    {
        Assert.Equal(2, (int)Main.Invoke(null, [new[] { "--bogus", "x" }])!);
    }

    private static async Task<(Task<int> Run, IHost Host)> StartAsync(string state, params string[] args)
    {
        var built = new TaskCompletionSource<IHost>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Other tests build hosts too: take the one holding this state directory.
        using var subscription = HostCapture.OnHostBuilt(
            h => (h.Services.GetService(typeof(SrvOptions)) as SrvOptions)?.StateDirectory == state, built);
        var run = Task.Run(() => (int)Main.Invoke(null, [args])!);
        var host = await built.Task.WaitAsync(TimeSpan.FromSeconds(30));
        return (run, host);
    }
}
