using System.Reflection;
using Elvitia.Host.Console.Services;
using Elvitia.Host.Console.Tui;
using Elvitia.Host.Core.Services;
using Elvitia.Protos.V1;
using Elvitia.SDK.Clients.V1.Host;
using Grpc.Core;
using Grpc.Net.Client;
using Host.Tests.HostCore;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using OrcStandIn;

namespace Host.Tests.Console;

public class ConsoleHostTests
{
    /// <summary>The console host's Program, its Main and App (it names its port, 4242, itself).</summary>
    private static readonly Type ProgramType = typeof(DesktopSettingsService).Assembly.GetType("Program")!;

    [Fact]
    public async Task Console_host_serves_settings_and_tools_over_h2c_on_4242_to_known_client_keys_only()
    {
        var (orc, secret) = await OrcStandInRun.StartAsync();
        var home = Directory.CreateTempSubdirectory("elvitia-home").FullName;
        File.WriteAllText(Path.Combine(home, DesktopSettingsService.FileName),
            $"{{\"Host\":{{\"SecretKey\":\"{secret.Key}\",\"OrcIpAddressOrDomain\":\"127.0.0.1\",\"OrcPort\":{Elvitia.SDK.Models.ElvitiaStaticSettings.OrcPort}}}}}");
        // HOME and both console writers are saved so the finally block can restore them, whatever
        // Main does to them.
        var (oldHome, oldOut, oldError) = (Environment.GetEnvironmentVariable("HOME"), System.Console.Out, System.Console.Error);
        // HOME points at the temp directory so the host reads the settings file written above.
        Environment.SetEnvironmentVariable("HOME", home);
        try
        {
            // Main is private and static. It runs on a pool thread so the test can poll App while
            // it runs, and it is awaited after StopApplication.
            var main = Task.Run(() => (Task)ProgramType.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { Array.Empty<string>() })!);
            WebApplication? app = null;
            // This polls up to 300 × 100 ms (about 30 s) and stops early if Main ends. The host
            // counts as ready only once it holds a client key, not merely once App is set.
            for (var i = 0; i < 300 && !main.IsCompleted; i++)
            {
                app = (WebApplication?)ProgramType.GetProperty("App")!.GetValue(null);
                if (app?.Services.GetRequiredService<HostClientKeyProvider>().GetClientKey() is not null) break;
                await Task.Delay(100);
            }
            Assert.NotNull(app);

            // Each call carries its key in the x-elvitia-client-key metadata entry.
            Metadata Key(string key) => new() { { "x-elvitia-client-key", key } };
            using var channel = GrpcChannel.ForAddress("http://127.0.0.1:4242");
            var settingsClient = new SettingsProto.SettingsProtoClient(channel);
            // These three calls must be refused: one with no key, one with an unknown key, and a
            // ToolClient call that carries no key at all.
            var anonymous = await Assert.ThrowsAsync<RpcException>(() => settingsClient.GetAllAsync(new GetAllSettingsRequest()).ResponseAsync);
            var madeUp = await Assert.ThrowsAsync<RpcException>(() => settingsClient.GetAllAsync(new GetAllSettingsRequest(), Key("made-up")).ResponseAsync);
            var anonymousTool = await Assert.ThrowsAsync<RpcException>(() => new ToolClient("127.0.0.1").ExecuteToolAsync(new ExecuteToolRequest { ToolId = "no-such-tool" }));
            var settings = await settingsClient.GetAllAsync(new GetAllSettingsRequest(), Key(app!.Services.GetRequiredService<HostClientKeyProvider>().GetClientKey()!));
            // A user key issued by the Orc for the same account is also let through. That tool
            // call fails only because the tool does not exist.
            var userKey = orc.Services.GetRequiredService<OrcStore>().IssueClientKey("user", secret.AccountId, null, TimeSpan.FromHours(1)).Key;
            var tool = await new ToolsProto.ToolsProtoClient(channel).ExecuteAsync(new ExecuteToolRequest { ToolId = "no-such-tool" }, Key(userKey));

            // The host is stopped before any assertion, so a failed assertion cannot leave port
            // 4242 held.
            app.Services.GetRequiredService<IHostApplicationLifetime>().StopApplication();
            // WaitAsync throws a TimeoutException if Main has not returned within 30 s.
            await main.WaitAsync(TimeSpan.FromSeconds(30));

            Assert.All(new[] { anonymous, madeUp, anonymousTool }, e => Assert.Equal(StatusCode.Unauthenticated, e.StatusCode));
            Assert.Equal(secret.Key, settings.Settings.Host.SecretKey);
            Assert.False(tool.Success);
        }
        finally
        {
            Environment.SetEnvironmentVariable("HOME", oldHome);
            System.Console.SetOut(oldOut);
            System.Console.SetError(oldError);
            await orc.StopAsync();
        }
    }

    [Fact]
    public void Activity_feed_hands_out_only_entries_added_since_a_count_after_trimming()
    {
        // The feed keeps at most 2 entries.
        var feed = new ActivityFeed(2);
        feed.Add(FeedLevel.Info, "a");
        feed.Add(FeedLevel.Info, "b");
        var seen = feed.Count;
        feed.Add(FeedLevel.Error, "c");
        feed.Add(FeedLevel.Info, "d");

        // Count is a running total of entries added, not the trimmed size. After 4 adds, "a" and
        // "b" are gone, yet GetEntriesSince(2) still gives "c" and "d".
        Assert.Equal(new[] { "c", "d" }, feed.GetEntriesSince(seen).Select(e => e.Message));
        Assert.Equal(new[] { "d" }, feed.GetEntriesSince(seen + 1).Select(e => e.Message));
    }
}
