using System.IO.Pipelines;
using Elvitia.Srv.Abstractions.Admin;
using Elvitia.Srv.Abstractions.Config;
using Elvitia.Srv.Abstractions.Nodes;
using Elvitia.Srv.Abstractions.Sites;
using Elvitia.Srv.Data;
using Elvitia.Srv.Mcp;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace Srv.Tests.Mcp;

public sealed class SrvMcpToolsTests
{
    private readonly MemorySrvStore _store = new();
    private Principal _agent = new()
    {
        Id = "agt_1", Kind = PrincipalKind.Agent, DisplayName = "bot", AccountId = "acct", ClusterPermissions = Permission.All,
    };

    private sealed class Agent(Func<Principal?> who) : IAgentContext
    {
        public Task<Principal?> ResolveAsync(CancellationToken cancellationToken) => Task.FromResult(who());
    }

    private sealed class Publisher(MemorySrvStore store) : IConfigPublisher
    {
        public Task<long> PublishAsync(CancellationToken cancellationToken) => store.BumpConfigVersionAsync(cancellationToken);
    }

    private sealed class Unused : IBundleDeployer, ICertificateRevoker, IAlnoVioTokenRefresh
    {
        public Task<DeploymentBundle> DeployAsync(Site s, string p, bool a, string? n, string? u, CancellationToken c) => throw new NotSupportedException();
        public Task ActivateAsync(Site s, DeploymentBundle b, CancellationToken c) => throw new NotSupportedException();
        public Task<CertificateRevocationResult> RevokeAsync(string id, RevocationReason r, CancellationToken c) => throw new NotSupportedException();
        public Task<Site> RefreshBootstrapTokenAsync(Site s, string u, string? t = null, CancellationToken c = default) => throw new NotSupportedException();
    }

    private SrvMcpTools Tools() => new(new AgentGuard(new Agent(() => _agent), _store), _store, new Publisher(_store),
        new Unused(), new Unused(), [], new Unused());

    private void AddNode(string id, string name, NodeHealth health = NodeHealth.Ready) =>
        _store.NodeRows.Add(new NodeDescriptor { Id = id, Name = name, Endpoint = new Uri("http://127.0.0.1:7480"), Health = health });

    [Fact]
    public async Task OverMcp_CreatesAndListsSite_AndExplainsBadArguments()
    {
        Pipe toServer = new(), toClient = new();
        var services = new ServiceCollection();
        services.AddSingleton<ISrvStore>(_store);
        services.AddSingleton<IAgentContext>(new Agent(() => _agent));
        services.AddSingleton<IConfigPublisher>(new Publisher(_store));
        services.AddSingleton<IBundleDeployer, Unused>();
        services.AddSingleton<ICertificateRevoker, Unused>();
        services.AddSingleton<IAlnoVioTokenRefresh, Unused>();
        services.AddScoped<AgentGuard>();
        services.AddMcpServer()
            .WithStreamServerTransport(toServer.Reader.AsStream(), toClient.Writer.AsStream())
            .WithTools<SrvMcpTools>();
        services.MakeToolArgumentErrorsLegible();
        await using var sp = services.BuildServiceProvider();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        _ = sp.GetRequiredService<McpServer>().RunAsync(cts.Token);
        await using var client = await McpClient.CreateAsync(
            new StreamClientTransport(toServer.Writer.AsStream(), toClient.Reader.AsStream()), cancellationToken: cts.Token);

        var created = await client.CallToolAsync("srv_site_create",
            new Dictionary<string, object?> { ["slug"] = "blog", ["hosts"] = new[] { "blog.test" } }, cancellationToken: cts.Token);
        Assert.NotEqual(true, created.IsError);
        Assert.Equal(SiteState.Running, Assert.Single(_store.SiteRows.Values).DesiredState);
        Assert.Equal("site.create", Assert.Single(_store.AuditRows).Action);

        var list = await client.CallToolAsync("srv_site_list", new Dictionary<string, object?>(), cancellationToken: cts.Token);
        Assert.Contains("blog.test/", Assert.IsType<TextContentBlock>(list.Content.Single()).Text);

        var bad = await client.CallToolAsync("srv_site_create",
            new Dictionary<string, object?> { ["slug"] = "x", ["hosts"] = 42 }, cancellationToken: cts.Token);
        Assert.True(bad.IsError);
        Assert.Contains("Invalid arguments for 'srv_site_create'", Assert.IsType<TextContentBlock>(bad.Content.Single()).Text);
    }

    [Fact]
    public async Task OtherAccountsSite_AnswersAsMissing_AndMissingRightIsRefused()
    {
        _store.SiteRows["s9"] = new Site { Id = "s9", Name = "x", Slug = "theirs", AccountId = "other", Workload = new ProxyWorkload { Upstreams = ["http://127.0.0.1:9"] } };
        _agent = _agent with { ClusterPermissions = Permission.ViewSites };

        var missing = await Assert.ThrowsAsync<McpException>(() => Tools().GetSiteAsync("theirs"));
        Assert.StartsWith("No site 'theirs'", missing.Message);
        await Assert.ThrowsAsync<McpException>(() => Tools().CreateSiteAsync("mine", ["mine.test"]));
        Assert.Single(_store.SiteRows);
    }

    [Fact]
    public async Task ClearingLogs_NeedsAManageRight_NotTheReadRight()
    {
        _store.SiteRows["s1"] = new Site { Id = "s1", Name = "b", Slug = "blog", AccountId = "acct", Workload = new StaticWorkload { BundleId = "", BundleHash = "h" } };
        _agent = _agent with { ClusterPermissions = Permission.ViewSites | Permission.ViewLogs };

        var all = await Assert.ThrowsAsync<McpException>(() => Tools().ClearLogsAsync(confirm: "clear"));
        Assert.Contains(nameof(Permission.ManageCluster), all.Message);
        var one = await Assert.ThrowsAsync<McpException>(() => Tools().ClearLogsAsync("blog", "clear"));
        Assert.Contains(nameof(Permission.ManageSites), one.Message);
    }

    [Fact]
    public async Task MailSite_IsCreatedStoppedAndPinned_OnlyOnce_AndWontStartUnverified()
    {
        AddNode("n0", "gone", NodeHealth.Departed);
        AddNode("n1", "edge");

        var mail = await Tools().CreateSiteAsync("mail", [], kind: "elvitiaMail");
        Assert.Equal(nameof(SiteState.Stopped), mail.State);
        Assert.Equal("n1", mail.PinnedNodeId);

        var twice = await Assert.ThrowsAsync<McpException>(() => Tools().CreateSiteAsync("mail2", [], kind: "elvitiaMail"));
        Assert.Contains("already exists", twice.Message);
        var start = await Assert.ThrowsAsync<McpException>(() => Tools().StartSiteAsync("mail"));
        Assert.Contains("PTR", start.Message);
    }

    [Fact]
    public async Task Pin_ResolvesNodeByName_AndRefusesUnknownNode()
    {
        AddNode("n1", "EDGE-HOST-6");
        _store.SiteRows["s1"] = new Site { Id = "s1", Name = "b", Slug = "blog", AccountId = "acct", Workload = new StaticWorkload { BundleId = "", BundleHash = "h" } };

        Assert.Equal("n1", (await Tools().PinSiteAsync("blog", "edge-host-6")).PinnedNodeId);
        var unknown = await Assert.ThrowsAsync<McpException>(() => Tools().PinSiteAsync("blog", "nowhere"));
        Assert.Contains("No live node", unknown.Message);
    }
}
