using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Elvitia.Srv.Abstractions.Admin;
using Elvitia.Srv.Abstractions.Api;
using Elvitia.Srv.Abstractions.Sites;
using Elvitia.Srv.Admin.Components.Services;
using Elvitia.Srv.Control;
using Elvitia.Srv.Control.Auth;
using Elvitia.Srv.Control.Ui;
using Elvitia.Srv.Data;
using Elvitia.Srv.Sdk;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using OrcStandIn;

namespace Srv.Tests.Control;

// srvd-control (022) started in-process through its own Main, on a loopback port with a temp state dir.
public class ControlPlaneTests
{
    private static readonly System.Reflection.MethodInfo Main = typeof(ControlOptions).Assembly.EntryPoint!;

    [Fact]
    public async Task Owner_token_drives_the_api_and_an_agent_token_the_mcp_tools()
    {
        var state = Directory.CreateTempSubdirectory("srvd-control-").FullName;
        // The setup form places the lead's token before the first start; the control plane adopts it.
        File.WriteAllText(Path.Combine(state, "data-plane.token"), "srv_from-setup");
        var port = HostCapture.FreePort();
        var (run, host) = await StartAsync(state, "--state", state, "--urls", $"http://127.0.0.1:{port}");
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
            Assert.Equal("""{"status":"ok"}""", await HealthAsync(http));
            using (var pull = new HttpRequestMessage(HttpMethod.Get, "api/v1/config?since=0"))
            {
                pull.Headers.Authorization = new AuthenticationHeaderValue("Bearer", "srv_from-setup");
                Assert.Equal(HttpStatusCode.OK, (await http.SendAsync(pull)).StatusCode);
            }

            // The bootstrap owner token acts for its owner's account once that owner exists.
            var owner = File.ReadAllText(Path.Combine(state, "owner.token")).Trim();
            var store = host.Services.GetRequiredService<ISrvStore>();
            var bootstrap = (await store.Access.ListTokensAsync()).Single(t => t.Name == "bootstrap owner");
            await store.Access.UpsertUserAsync(new AdminUser
            {
                Id = bootstrap.OwnerUserId!, FenvinorUserId = "orc-owner", Email = "owner@example.test",
                FenvinorAccountId = "acct-1", IsActive = true,
            });

            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", owner);
            using (var me = JsonDocument.Parse(await http.GetStringAsync("api/v1/me")))
                Assert.Equal("bootstrap owner", me.RootElement.GetProperty("displayName").GetString());

            var created = await http.PostAsync("api/v1/sites", Json("""
                {"name":"Hello","slug":"hello","bindings":[{"host":"hello.test"}],
                 "workload":{"kind":"static","bundleId":"","bundleHash":""}}
                """));
            Assert.True(created.IsSuccessStatusCode, await created.Content.ReadAsStringAsync());
            Assert.Contains("\"slug\":\"hello\"", await http.GetStringAsync("api/v1/sites"));

            // A zip bundle uploads and becomes the site's active bundle.
            var siteId = JsonDocument.Parse(await created.Content.ReadAsStringAsync()).RootElement.GetProperty("id").GetString();
            var zip = new MemoryStream();
            using (var archive = new System.IO.Compression.ZipArchive(zip, System.IO.Compression.ZipArchiveMode.Create, leaveOpen: true))
                using (var entry = new StreamWriter(archive.CreateEntry("index.html").Open())) entry.Write("<h1>hello</h1>");
            var uploaded = await http.PostAsync($"api/v1/sites/{siteId}/bundles", new ByteArrayContent(zip.ToArray()));
            Assert.Equal(HttpStatusCode.Created, uploaded.StatusCode);
            var bundleId = JsonDocument.Parse(await uploaded.Content.ReadAsStringAsync()).RootElement.GetProperty("id").GetString();
            Assert.Contains($"\"bundleId\":\"{bundleId}\"", await http.GetStringAsync($"api/v1/sites/{siteId}"));
            // The route takes the slug too.
            Assert.Equal(HttpStatusCode.Created, (await http.PostAsync("api/v1/sites/hello/bundles?activate=false", new ByteArrayContent(zip.ToArray()))).StatusCode);
            Assert.Equal(2, JsonDocument.Parse(await http.GetStringAsync("api/v1/sites/hello/bundles")).RootElement.GetArrayLength());

            // An internal-CA certificate revokes, and the issuing CRL then lists its serial.
            var issued = await http.PostAsync("api/v1/certificates/issue", Json("""{"dnsNames":["hello.test"]}"""));
            var certId = JsonDocument.Parse(await issued.Content.ReadAsStringAsync()).RootElement.GetProperty("id").GetString()!;
            Assert.Equal(HttpStatusCode.OK, (await http.PostAsync($"api/v1/certificates/{certId}/revoke", Json("{}"))).StatusCode);
            var material = (await store.Certificates.GetMaterialAsync(certId))!.Value;
            using (var leaf = X509CertificateLoader.LoadPkcs12(material.Pkcs12, material.Password))
                Assert.True(CertificateRevocationListBuilder.Load(await http.GetByteArrayAsync("api/v1/certificates/crl"), out _)
                    .RemoveEntry(Convert.FromHexString(leaf.SerialNumber)));

            // The SDK reads the join-token and provider answers, and a domain is forgotten by its name.
            using var sdk = new SrvClient(new SrvClientOptions { BaseAddress = http.BaseAddress!, Token = owner });
            var rotated = (await sdk.Nodes.RotateJoinTokenAsync()).JoinToken;
            Assert.NotNull(rotated);
            Assert.Equal(rotated, (await sdk.Nodes.GetJoinTokenAsync()).JoinToken);
            Assert.Contains(await sdk.Domains.ProvidersAsync(), p => p.Provider == "cloudflare" && !p.Configured);
            await sdk.Domains.AddAsync(new AttachDomainRequest { Name = "example.test" });
            await sdk.Domains.ForgetAsync("example.test");
            Assert.Empty(await sdk.Domains.ListAsync());

            // An agent token: MCP lists the tools and srv_site_list finds the site.
            var agent = (await sdk.Access.CreateTokenAsync(new CreateTokenRequest { Name = "agent", RoleId = "role-owner", Kind = TokenKind.Agent })).Token;
            var tools = await McpAsync(http, agent!, """{"jsonrpc":"2.0","id":1,"method":"tools/list"}""");
            Assert.Contains("srv_site_list", tools);
            var sites = await McpAsync(http, agent!, """{"jsonrpc":"2.0","id":2,"method":"tools/call","params":{"name":"srv_site_list","arguments":{}}}""");
            Assert.Contains("hello", sites);

            // Reading logs is not enough to clear them.
            var viewer = (await sdk.Access.CreateTokenAsync(new CreateTokenRequest { Name = "viewer", RoleId = "role-viewer" })).Token;
            using (var clear = new HttpRequestMessage(HttpMethod.Delete, "api/v1/logs"))
            {
                clear.Headers.Authorization = new AuthenticationHeaderValue("Bearer", viewer);
                Assert.Equal(HttpStatusCode.Forbidden, (await http.SendAsync(clear)).StatusCode);
            }
            Assert.Equal(HttpStatusCode.OK, (await http.DeleteAsync($"api/v1/logs?siteId={siteId}")).StatusCode);

            // A token the store does not know is refused; /mcp refuses a cookie-only caller.
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "srv_not-a-token");
            Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("api/v1/sites")).StatusCode);
            http.DefaultRequestHeaders.Authorization = null;
            Assert.Equal(HttpStatusCode.Unauthorized,
                (await http.PostAsync("mcp", Json("""{"jsonrpc":"2.0","id":1,"method":"tools/list"}"""))).StatusCode);
        }
        finally
        {
            await host.StopAsync();
            // The stopped host ends Main's RunAsync with a cancellation.
            try { await run; } catch (OperationCanceledException) { }
        }
    }

    [Fact]
    public async Task A_client_administrator_reaches_only_its_own_accounts_sites_domains_and_bundles()
    {
        var state = Directory.CreateTempSubdirectory("srvd-control-").FullName;
        var port = HostCapture.FreePort();
        var (run, host) = await StartAsync(state, "--state", state, "--urls", $"http://127.0.0.1:{port}");
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
            await HealthAsync(http);
            var store = host.Services.GetRequiredService<ISrvStore>();
            await store.Sites.CreateAsync(new Site { Id = "site-web", Name = "Web", Slug = "web", AccountId = "acct-1",
                Workload = new StaticWorkload { BundleId = "", BundleHash = "" } });
            await store.Sites.CreateAsync(new Site { Id = "site-db", Name = "Db", Slug = "db", AccountId = "acct-1",
                Workload = new AlnoVioWorkload() });
            using var scope = host.Services.CreateScope();
            var gateway = scope.ServiceProvider.GetRequiredService<IAdminGateway>();
            var context = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
            scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext = context;
            void ActAs(string account) => context.Items[PrincipalResolver.ItemKey] = new Principal
            {
                Id = "admin-" + account, Kind = PrincipalKind.User, DisplayName = account, AccountId = account,
                ClusterPermissions = Role.BuiltIn.Single(r => r.Id == "role-account").Permissions,
            };
            static MemoryStream Zip()
            {
                var zip = new MemoryStream();
                using (var archive = new System.IO.Compression.ZipArchive(zip, System.IO.Compression.ZipArchiveMode.Create, leaveOpen: true))
                    using (var entry = new StreamWriter(archive.CreateEntry("index.html").Open())) entry.Write("<h1>web</h1>");
                zip.Position = 0;
                return zip;
            }

            // Its own account's administrator deploys to the site and attaches a domain.
            ActAs("acct-1");
            var bundle = await gateway.UploadBundleZipAsync("site-web", Zip());
            var domain = await gateway.AttachDomainAsync(new AttachDomainRequest { Name = "web.test" });

            // Another account's administrator neither sees nor changes any of it.
            ActAs("acct-2");
            async Task NotFound(Func<Task> act) =>
                Assert.Equal(HttpStatusCode.NotFound, (await Assert.ThrowsAsync<SrvApiException>(act)).Status);
            Assert.DoesNotContain(await gateway.ListDomainsAsync(), d => d.Id == domain.Id);
            await NotFound(() => gateway.ForgetDomainAsync(domain.Id));
            await NotFound(() => gateway.ListDnsRecordsAsync(domain.Id));
            await NotFound(() => gateway.PublishMailDnsAsync("site-web", new MailDnsRequest { Address = "127.0.0.1" }));
            await NotFound(() => gateway.UploadBundleZipAsync("site-web", Zip()));
            await NotFound(() => gateway.ActivateBundleAsync(bundle.Id));
            await NotFound(() => gateway.UploadAlnoVioPackageAsync("site-db", new MemoryStream([1, 2, 3]), AlnoVioPackageRoles.Database));
            Assert.Empty(await gateway.ListBundlesAsync("site-web"));
            Assert.Empty(await ((LocalAdminGateway)gateway).ListBundlesAsync(null));
            await NotFound(() => gateway.ClearLogsAsync("site-web"));
            await NotFound(() => gateway.ClearLogsAsync("web"));
            Assert.Equal(HttpStatusCode.Forbidden, (await Assert.ThrowsAsync<SrvApiException>(() => gateway.ClearLogsAsync(null))).Status);

            // The HTTP API keeps the same fence for a token acting for the other account.
            var owner = File.ReadAllText(Path.Combine(state, "owner.token")).Trim();
            var bootstrap = (await store.Access.ListTokensAsync()).Single(t => t.Name == "bootstrap owner");
            await store.Access.UpsertUserAsync(new AdminUser
            {
                Id = bootstrap.OwnerUserId!, FenvinorUserId = "orc-owner", Email = "owner@example.test",
                FenvinorAccountId = "acct-2", IsActive = true,
            });
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", owner);
            Assert.DoesNotContain("web.test", await http.GetStringAsync("api/v1/domains"));
            Assert.Equal(HttpStatusCode.NotFound, (await http.DeleteAsync("api/v1/domains/web.test")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("api/v1/domains/web.test/dns")).StatusCode);

            ActAs("acct-1");
            Assert.Contains(await gateway.ListDomainsAsync(), d => d.Id == domain.Id);
            Assert.Equal([bundle.Id], (await gateway.ListBundlesAsync("site-web")).Select(b => b.Id));
            Assert.Equal(0, await gateway.ClearLogsAsync("site-web"));
        }
        finally
        {
            await host.StopAsync();
            try { await run; } catch (OperationCanceledException) { }
        }
    }

    [Fact]
    public async Task Code_from_the_orc_log_signs_a_browser_in_and_a_wrong_code_is_refused()
    {
        var log = new CodeLog();
        var state = Directory.CreateTempSubdirectory("srvd-control-").FullName;
        await using var orc = OrcStandInServer.Build(Path.Combine(state, "orc"), 0, l => l.AddProvider(log));
        await orc.StartAsync();
        var orcPort = new Uri(orc.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First()).Port;
        var port = HostCapture.FreePort();
        var (run, host) = await StartAsync(state, "--state", state, "--urls", $"http://127.0.0.1:{port}",
            "--Elvitia:OrcIpAddressOrDomain=127.0.0.1", $"--Elvitia:OrcPort={orcPort}", "--Elvitia:OrcUseSSL=false");
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
            await HealthAsync(http);
            FormUrlEncodedContent Form(string code) => new([new("email", "ada@example.test"), new("code", code)]);
            Assert.True((await http.PostAsync("auth/send-code", Form(""))).IsSuccessStatusCode);
            var code = log.LastCode!;

            var wrong = await http.PostAsync("auth/verify", Form(code == "000000" ? "000001" : "000000"));
            Assert.Contains("error=", wrong.RequestMessage!.RequestUri!.Query);
            Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("api/v1/me")).StatusCode);

            await http.PostAsync("auth/verify", Form(code));
            using (var me = JsonDocument.Parse(await http.GetStringAsync("api/v1/me")))
            {
                Assert.Equal("ada@example.test", me.RootElement.GetProperty("displayName").GetString());
                // The account name comes from Orc's accounts service.
                Assert.Equal("ada@example.test", me.RootElement.GetProperty("accountName").GetString());
            }

            // A key the Orc doesn't know is refused, not a server error.
            using var stale = new HttpClient(new HttpClientHandler { UseCookies = false }) { BaseAddress = http.BaseAddress };
            stale.DefaultRequestHeaders.Add("Cookie", "clientKey=revoked-or-unknown-key");
            Assert.Equal(HttpStatusCode.Unauthorized, (await stale.GetAsync("api/v1/me")).StatusCode);
        }
        finally
        {
            await host.StopAsync();
            try { await run; } catch (OperationCanceledException) { }
        }
    }

    [Theory]
    [InlineData("10.0.0.7", "10.0.0.7/32")]
    [InlineData(" 10.1.0.0/16 ", "10.1.0.0/16")]
    [InlineData("::1", "::1/128")]
    public void A_trusted_proxy_entry_is_stored_as_a_network(string entry, string stored)
    {
        Assert.True(TrustedProxySetting.TryNormalizeOne(entry, out var normalized, out _));
        Assert.Equal(stored, normalized);
    }

    [Fact]
    public void One_malformed_trusted_proxy_refuses_the_whole_list()
    {
        Assert.False(TrustedProxySetting.TryNormalize(["10.0.0.1", "proxy.example"], out var normalized, out var refusal));
        Assert.Empty(normalized);
        Assert.Contains("proxy.example", refusal);
    }

    [Fact]
    public void Issuing_app_policy_refuses_another_apps_key_only_when_enforced()
    {
        var identity = new OrcIdentity { UserId = "u1", Email = "u@x.test", DisplayName = "u", IssuingAppReported = true, IssuingAppId = "other" };
        var enforced = new IssuingAppPolicy("mine", enforceAllowList: true, ledger: null, TimeProvider.System, logOnly: false);
        var logged = new IssuingAppPolicy("mine", enforceAllowList: false, ledger: null, TimeProvider.System, logOnly: true);
        Assert.Equal(IssuingAppDecision.RejectedOtherApp, enforced.Evaluate(identity, reportsIssuer: true));
        Assert.Equal(IssuingAppDecision.AllowedLogOnly, logged.Evaluate(identity, reportsIssuer: true));
        Assert.Equal(IssuingAppDecision.Allowed, enforced.Evaluate(identity with { IssuingAppId = "mine" }, reportsIssuer: true));
    }

    private static StringContent Json(string json) => new(json, Encoding.UTF8, "application/json");

    private static async Task<string> McpAsync(HttpClient http, string token, string body)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "mcp") { Content = Json(body) };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Headers.Accept.ParseAdd("application/json");
        request.Headers.Accept.ParseAdd("text/event-stream");
        using var response = await http.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, text);
        return text;
    }

    private static async Task<string?> HealthAsync(HttpClient http)
    {
        for (var i = 0; i < 80; i++)
        {
            try { return await http.GetStringAsync("health"); }
            catch (HttpRequestException) { await Task.Delay(250); }
        }
        return null;
    }

    private static async Task<(Task Run, IHost Host)> StartAsync(string state, params string[] args)
    {
        var built = new TaskCompletionSource<IHost>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Other tests build hosts too: take the one holding this state directory.
        using var subscription = HostCapture.OnHostBuilt(
            h => (h.Services.GetService(typeof(ControlOptions)) as ControlOptions)?.StateDirectory == state, built);
        var run = Task.Run(() => (Task)Main.Invoke(null, [args])!);
        var first = await Task.WhenAny(built.Task, run, Task.Delay(TimeSpan.FromSeconds(60)));
        if (first == run) await run;
        return (run, await built.Task.WaitAsync(TimeSpan.FromSeconds(1)));
    }
}
