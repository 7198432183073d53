using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.RenderTree;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Zaltaria.Core.Bootstrap;
using Zaltaria.Core.Config;
using Zaltaria.Host;
using Zaltaria.Host.Cli;
using Zaltaria.Host.Orc;
using Zaltaria.Host.Ui;
using Zaltaria.Host.Components.Pages;
using Elvitia.Protos.V1;
using System.Threading.Channels;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.JSInterop;
using OrcStandIn;

namespace Zaltaria.Tests.Host;

/// <summary>The Zaltaria host started in-process on a free loopback port, with the CLI pointed at it.</summary>
public sealed class ZaltariaHostFixture : IAsyncLifetime
{
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "zhost-" + Guid.NewGuid().ToString("N"));
    public string Url { get; private set; } = "";
    public ZaltariaPaths Paths { get; private set; } = null!;
    public WebApplication App { get; private set; } = null!;
    public HttpClient Http { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        // The CLI reads the config root and the listen URL from the environment.
        Environment.SetEnvironmentVariable(ZaltariaPaths.ConfigRootEnvVar, Root);
        Environment.SetEnvironmentVariable("ZALTARIA_LISTEN_URL", Url);
        Environment.SetEnvironmentVariable("ZALTARIA_DEBUG_LISTEN", "off");
        Paths = new ZaltariaPaths(Root);
        App = HostApplication.Build(Paths, Url);
        Assert.True(App.Services.GetRequiredService<ISingleInstanceLock>().TryAcquire(out _));
        await HostApplication.InitializeAsync(App);
        await App.StartAsync();
        Http = new HttpClient { BaseAddress = new Uri(Url) };
    }

    public HttpClient Admin()
    {
        var client = new HttpClient { BaseAddress = new Uri(Url) };
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", File.ReadAllText(Paths.AdminTokenPath).Trim());
        return client;
    }

    public async Task DisposeAsync()
    {
        Http.Dispose();
        await App.StopAsync();
        await App.DisposeAsync();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

[CollectionDefinition("ZaltariaHost", DisableParallelization = true)]
public sealed class ZaltariaHostCollection : ICollectionFixture<ZaltariaHostFixture>;

[Collection("ZaltariaHost")]
public sealed class ZaltariaHostTests(ZaltariaHostFixture host)
{
    private static (bool Handled, int Exit, string Out) Cli(params string[] args)
    {
        var original = Console.Out;
        var captured = new StringWriter();
        Console.SetOut(captured);
        try
        {
            var handled = CliDispatcher.TryHandleNonServerCommands(args, out var exit);
            return (handled, exit, captured.ToString());
        }
        finally
        {
            Console.SetOut(original);
        }
    }

    [Fact]
    public void Help_prints_usage_and_run_starts_the_host()
    {
        var help = Cli("help");
        Assert.True(help.Handled);
        Assert.Equal(0, help.Exit);
        Assert.Contains("agent list|add|revoke", help.Out);
        Assert.False(Cli("run").Handled);
        var bad = Cli("frobnicate");
        Assert.Equal((true, 1), (bad.Handled, bad.Exit));
    }

    [Fact]
    public async Task Health_answers_ok()
    {
        var response = await host.Http.GetAsync("/health");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("\"ZALTARIA\"", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Admin_api_needs_the_admin_token()
    {
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.Http.GetAsync("/api/v1/agents")).StatusCode);
        using var wrong = new HttpRequestMessage(HttpMethod.Get, "/api/v1/agents");
        wrong.Headers.Authorization = new AuthenticationHeaderValue("Bearer", "adm_wrong");
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.Http.SendAsync(wrong)).StatusCode);
    }

    [Fact]
    public void Cli_agent_add_then_list_shows_the_agent()
    {
        var add = Cli("agent", "add", "--name", "cli-bot");
        Assert.Equal(0, add.Exit);
        Assert.Contains("zaltaria_", add.Out);
        Assert.Contains(host.Url + "/mcp", add.Out);
        var list = Cli("agent", "list");
        Assert.Equal(0, list.Exit);
        Assert.Contains("\"cli-bot\"", list.Out);
    }

    [Theory]
    [InlineData("http://*:{0}")]
    [InlineData("http://127.0.0.1:{0};http://[::1]:{0}")]
    public void Cli_reaches_the_host_when_the_listen_url_is_a_wildcard_or_a_list(string form)
    {
        var port = new Uri(host.Url).Port;
        Environment.SetEnvironmentVariable("ZALTARIA_LISTEN_URL", string.Format(form, port));
        try
        {
            var list = Cli("agent", "list");
            Assert.Equal(0, list.Exit);
        }
        finally
        {
            Environment.SetEnvironmentVariable("ZALTARIA_LISTEN_URL", host.Url);
        }
    }

    private sealed class Nav : NavigationManager
    {
        public string? To;
        public Nav() => Initialize("http://127.0.0.1/", "http://127.0.0.1/ui");
        protected override void NavigateToCore(string uri, NavigationOptions options) => To = uri;
    }

    private sealed class NoJs : IJSRuntime
    {
        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object?[]? args) => throw new NotSupportedException(identifier);
        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object?[]? args) => throw new NotSupportedException(identifier);
    }

    /// <summary>Renders a page and keeps each button's click handler by the button's text.</summary>
    private sealed class ClickRenderer(IServiceProvider services) : Renderer(services, NullLoggerFactory.Instance)
    {
        public readonly Dictionary<string, ulong> Clicks = new();
        public override Dispatcher Dispatcher { get; } = Dispatcher.CreateDefault();
        public Task RenderAsync<T>() where T : IComponent => RenderRootComponentAsync(AssignRootComponentId(InstantiateComponent(typeof(T))));
        protected override void HandleException(Exception exception) => throw exception;

        protected override Task UpdateDisplayAsync(in RenderBatch batch)
        {
            ulong click = 0;
            for (var i = 0; i < batch.ReferenceFrames.Count; i++)
            {
                var frame = batch.ReferenceFrames.Array[i];
                if (frame.FrameType == RenderTreeFrameType.Attribute && frame.AttributeName == "onclick") click = frame.AttributeEventHandlerId;
                else if (frame.FrameType == RenderTreeFrameType.Text && click != 0) (Clicks[frame.TextContent], click) = (click, 0);
            }
            return Task.CompletedTask;
        }
    }

    [Theory]
    [InlineData("New agent", "/ui/agents")]
    [InlineData("Approve app", "/ui/apps")]
    [InlineData("MCP setup", "/ui/connect")]
    public async Task Overview_quick_actions_go_to_their_own_pages(string button, string page)
    {
        var nav = new Nav();
        var services = new ServiceCollection().AddSingleton<NavigationManager>(nav).AddSingleton<IJSRuntime>(new NoJs())
            .AddSingleton(host.App.Services.GetRequiredService<OperatorConsole>()).BuildServiceProvider();
        await using var renderer = new ClickRenderer(services);
        await renderer.Dispatcher.InvokeAsync(renderer.RenderAsync<Overview>);
        await renderer.Dispatcher.InvokeAsync(() => renderer.DispatchEventAsync(renderer.Clicks[button], null, new MouseEventArgs()));
        Assert.Equal(page, nav.To);
    }

    [Fact]
    public async Task Running_apps_are_empty_off_windows()
    {
        using var admin = host.Admin();
        Assert.Equal("[]", await admin.GetStringAsync("/api/v1/apps/running"));
    }

    [Fact]
    public void Second_start_is_refused_by_the_single_instance_lock()
    {
        using var second = new SingleInstanceLock(host.Paths);
        Assert.False(second.TryAcquire(out var message));
        Assert.False(string.IsNullOrEmpty(message));
    }

    [Fact]
    public async Task Mcp_with_an_agent_token_lists_the_tools_and_a_bad_token_gets_401()
    {
        using var admin = host.Admin();
        var created = await admin.PostAsync("/api/v1/agents", new StringContent("{\"name\":\"mcp-bot\"}", System.Text.Encoding.UTF8, "application/json"));
        var token = System.Text.Json.JsonDocument.Parse(await created.Content.ReadAsStringAsync()).RootElement.GetProperty("token").GetString();
        HttpRequestMessage ToolsList(string bearer)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, "/mcp")
            {
                Content = new StringContent("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"tools/list\"}", System.Text.Encoding.UTF8, "application/json"),
            };
            request.Headers.Accept.ParseAdd("application/json");
            request.Headers.Accept.ParseAdd("text/event-stream");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            return request;
        }
        var listed = await host.Http.SendAsync(ToolsList(token!));
        Assert.Contains("screenshot.capture", await listed.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.Http.SendAsync(ToolsList("zaltaria_not_a_token"))).StatusCode);
    }

    [Fact]
    public async Task Brabevex_inference_streams_tokens_and_counts_them()
    {
        var brabevex = host.App.Services.GetRequiredService<BrabevexInferenceService>();
        await brabevex.WarmupAsync();
        var created = await brabevex.CreateAsync(new CreateInferenceRequest { SessionId = "s1", ModelName = "Brabevex" }, default);
        Assert.StartsWith("inf-", created.InferenceId);
        var chunks = new List<SendInferenceResponse>();
        await foreach (var chunk in brabevex.SendAsync(new SendInferenceRequest { SessionId = "s1", InferenceId = created.InferenceId, Text = "hello there" }, default))
            chunks.Add(chunk);
        Assert.NotEmpty(chunks);
        Assert.All(chunks, c => Assert.Equal(InferenceResponseTypes.TokenChunk, c.Type));
        Assert.True(brabevex.Stats(new InferenceStatsRequest { InferenceId = created.InferenceId }).SessionTokenCount > 0);
        Assert.True(brabevex.Close(new CloseInferenceRequest { InferenceId = created.InferenceId }).Success);
        await foreach (var unknown in brabevex.SendAsync(new SendInferenceRequest { InferenceId = created.InferenceId, Text = "again" }, default))
            Assert.Equal("unknown_inference", unknown.Content);
    }

    [Fact]
    public async Task Runtime_connects_to_the_orc_and_brabevex_inference_commands_reach_the_engine()
    {
        await using var orc = OrcStandInServer.Build(Path.Combine(host.Root, "orc"), 0);
        await orc.StartAsync();
        var secret = orc.Services.GetRequiredService<OrcStore>().AddSecretKey("zaltaria");
        var settings = host.App.Services.GetRequiredService<Elvitia.Host.Core.Services.Interfaces.ISettingsService>();
        settings.Settings.Host.SecretKey = secret.Key;
        settings.Settings.Host.OrcIpAddressOrDomain = "127.0.0.1";
        settings.Settings.Host.OrcPort = new Uri(orc.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First()).Port;
        settings.Settings.Host.OrcUseSSL = false;
        await settings.SaveAsync();
        await host.App.Services.GetServices<IHostedService>().OfType<ZaltariaHostRuntime>().Single().StartAsync(default);

        var hub = orc.Services.GetRequiredService<OrcHostHub>();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        await hub.WaitForHostAsync(secret.AccountId, timeout.Token);
        await host.App.Services.GetRequiredService<BrabevexInferenceService>().WarmupAsync();
        Command Cmd(string name, IMessage payload) => new() { Name = name, Payload = Any.Pack(payload) };
        var created = (await hub.SendAsync(secret.AccountId, Cmd("CreateInferenceRequest", new CreateInferenceRequest { ModelName = "Brabevex" }), timeout.Token))
            .Payload.Unpack<CreateInferenceResponse>();
        var chunks = Channel.CreateUnbounded<Command>();
        await hub.SendAsync(secret.AccountId, Cmd("SendInferenceRequest", new SendInferenceRequest { InferenceId = created.InferenceId, Text = "What is 12 plus 30?" }),
            c => chunks.Writer.TryWrite(c), timeout.Token);
        var text = "";
        await foreach (var chunk in chunks.Reader.ReadAllAsync(timeout.Token))
            if ((text += chunk.Payload.Unpack<SendInferenceResponse>().Content).Contains("42")) break;
        var unknown = await hub.SendAsync(secret.AccountId, Cmd("SendInferenceRequest", new SendInferenceRequest { InferenceId = "inf-none", Text = "hi" }), timeout.Token);

        Assert.StartsWith("inf-", created.InferenceId); // an id of BrabevexInferenceService's
        Assert.Contains("42", text);
        Assert.Equal(InferenceResponseTypes.Error, unknown.Payload.Unpack<SendInferenceResponse>().Type);
    }

    [Fact]
    public async Task Settings_save_writes_elvitia_settings_json()
    {
        var settings = host.App.Services.GetRequiredService<Elvitia.Host.Core.Services.Interfaces.ISettingsService>();
        settings.Settings.Host.Name = "test-box";
        await settings.SaveAsync();
        Assert.Contains("test-box", await File.ReadAllTextAsync(host.Paths.ElvitiaSettingsPath));
    }
}
