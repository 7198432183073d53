using System.IO.Pipelines;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ModelContextProtocol;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Zaltaria.Abstractions.Auth;
using Zaltaria.Abstractions.Desktop;
using Zaltaria.Core.Config;
using Zaltaria.Core.History;
using Zaltaria.Core.Hosting;
using Zaltaria.Core.Policy;
using Zaltaria.Desktop;
using Zaltaria.Mcp;

namespace Zaltaria.Tests.Mcp;

public sealed class ZaltariaMcpToolsTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "zmcp-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The two pipes form an in-memory duplex. The server reads _toServer and writes _toClient, and
    /// the client does the reverse.
    /// </summary>
    private readonly Pipe _toServer = new(), _toClient = new();
    private readonly ServiceProvider _sp;

    public ZaltariaMcpToolsTests()
    {
        var services = new ServiceCollection();
        services.AddSingleton<ILoggerFactory>(NullLoggerFactory.Instance);
        // This open generic registration satisfies ILogger<T> for any T.
        services.AddSingleton(typeof(ILogger<>), typeof(NullLogger<>));
        services.AddZaltariaCore(new ZaltariaPaths(_root));
        services.AddZaltariaMcpTools();
        // The unsupported controller makes desktop.windows return an empty list and
        // screenshot.capture fail with platform_unsupported.
        services.AddSingleton<IDesktopController>(new UnsupportedDesktopController("linux"));
        services.AddSingleton<IAppLauncher, PosixAppLauncher>();
        services.AddSingleton<IInstalledAppCatalog, EmptyInstalledAppCatalog>();
        services.AddMcpServer()
            .WithStreamServerTransport(_toServer.Reader.AsStream(), _toClient.Writer.AsStream())
            .WithTools<ZaltariaMcpTools>();
        _sp = services.BuildServiceProvider();
        // The history store must exist before any tool call records a row. The constructor cannot
        // await, so it blocks here.
        _sp.GetRequiredService<IHistoryStore>().EnsureCreatedAsync().GetAwaiter().GetResult();
        // Tools take the calling agent from this accessor. Clearing it makes them answer
        // unauthorized, as the Rules test shows.
        _sp.GetRequiredService<IAgentContextAccessor>().Current = new AgentContext("agt_1", "bot", ["*"], 0);
    }

    public void Dispose()
    {
        _sp.DisposeAsync().AsTask().GetAwaiter().GetResult();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }

    private ZaltariaMcpTools Tools => _sp.GetRequiredService<ZaltariaMcpTools>();

    /// <summary>
    /// File tools are denied until policy lets agents use them, as
    /// Rules_FilesNeedAgentsAllowedAndLaunchNeedsApprovedApp checks.
    /// </summary>
    private void AllowAgentFiles()
    {
        var store = _sp.GetRequiredService<IPolicyStore>();
        var doc = store.Current;
        doc.FileShare.AllowAgents = true;
        store.Save(doc);
    }

    [Fact]
    public async Task OverMcp_ListsToolsWindowsAndRefusesScreenshot()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // The server loop is not awaited. It ends when cts is cancelled at the end of the test.
        var run = _sp.GetRequiredService<McpServer>().RunAsync(cts.Token);
        await using var client = await McpClient.CreateAsync(
            new StreamClientTransport(_toServer.Writer.AsStream(), _toClient.Reader.AsStream()), cancellationToken: cts.Token);

        var names = (await client.ListToolsAsync(cancellationToken: cts.Token)).Select(t => t.Name).ToList();
        Assert.Contains("screenshot.capture", names);
        Assert.Contains("file.put", names);

        var windows = await client.CallToolAsync("desktop.windows", new Dictionary<string, object?>(), cancellationToken: cts.Token);
        Assert.Equal("[]", Assert.IsType<TextContentBlock>(windows.Content.Single()).Text);

        var shot = await client.CallToolAsync("screenshot.capture", new Dictionary<string, object?> { ["windowId"] = "wnd_x" }, cancellationToken: cts.Token);
        Assert.True(shot.IsError);
        Assert.Contains("platform_unsupported", Assert.IsType<TextContentBlock>(shot.Content.Single()).Text);

        var rows = await _sp.GetRequiredService<IHistoryStore>().ListRecentAsync(10);
        // History is listed newest first, so the later screenshot call comes before
        // desktop.windows.
        Assert.Equal(["screenshot.capture", "desktop.windows"], rows.Select(r => r.ToolName));
        cts.Cancel();
    }

    [Fact]
    public async Task Files_PutListGetRoundTripInsideSharedArea()
    {
        AllowAgentFiles();
        var data = Convert.ToBase64String("hello area"u8.ToArray());
        await Tools.FilePut("shared-files", "notes/a.txt", data);
        var list = (IEnumerable<Zaltaria.Core.Files.FileListEntry>)await Tools.FileList("shared-files", "notes");
        Assert.Equal("a.txt", list.Single().Name);
        var got = System.Text.Json.JsonSerializer.SerializeToElement(await Tools.FileGet("shared-files", "notes/a.txt"));
        Assert.Equal(data, got.GetProperty("data").GetString());
        Assert.True(got.GetProperty("eof").GetBoolean());

        // A path that climbs out of the shared area is rejected with bad_path. The attempt is
        // still written to history.
        var outside = await Assert.ThrowsAsync<McpException>(() => Tools.FileGet("shared-files", "../policy.json"));
        Assert.StartsWith("bad_path", outside.Message);
        var history = await _sp.GetRequiredService<IHistoryStore>().ListRecentAsync(10);
        // Newest first: the rejected get, the successful get, the list, then the put.
        Assert.Equal(["file.get", "file.get", "file.list", "file.put"], history.Select(r => r.ToolName));
    }

    [Fact]
    public async Task Rules_FilesNeedAgentsAllowedAndLaunchNeedsApprovedApp()
    {
        var files = await Assert.ThrowsAsync<McpException>(() => Tools.FileList("shared-files"));
        Assert.StartsWith("permission_denied", files.Message);
        var launch = await Assert.ThrowsAsync<McpException>(() => Tools.Launch("calc"));
        Assert.StartsWith("app_not_approved", launch.Message);

        _sp.GetRequiredService<IAgentContextAccessor>().Current = null;
        Assert.StartsWith("unauthorized", (await Assert.ThrowsAsync<McpException>(() => Tools.FileHosts())).Message);
    }
}
