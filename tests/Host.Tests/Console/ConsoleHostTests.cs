using System.Reflection;
using Elvitia.Host.Console.Services;
using Elvitia.Host.Console.Tui;
using Elvitia.Protos.V1;
using Elvitia.SDK.Clients.V1.Host;
using Grpc.Net.Client;
using Host.Tests.HostCore;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Host.Tests.Console;

public class ConsoleHostTests
{
    /// <summary>The console host's Program, its Main and App (it names its port, 4242, itself).</summary>
    private static readonly Type ProgramType = typeof(DesktopSettingsService).Assembly.GetType("Program")!;

    [Fact]
    public async Task Console_host_serves_settings_and_tools_over_h2c_on_4242()
    {
        var (orc, secret) = await OrcStandInRun.StartAsync();
        var home = Directory.CreateTempSubdirectory("elvitia-home").FullName;
        File.WriteAllText(Path.Combine(home, DesktopSettingsService.FileName),
            $"{{\"Host\":{{\"SecretKey\":\"{secret.Key}\",\"OrcIpAddressOrDomain\":\"127.0.0.1\",\"OrcPort\":{Elvitia.SDK.Models.ElvitiaStaticSettings.OrcPort}}}}}");
        var (oldHome, oldOut, oldError) = (Environment.GetEnvironmentVariable("HOME"), System.Console.Out, System.Console.Error);
        Environment.SetEnvironmentVariable("HOME", home);
        try
        {
            var main = (Task)ProgramType.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { Array.Empty<string>() })!;
            WebApplication? app = null;
            for (var i = 0; i < 300 && !main.IsCompleted; i++)
            {
                app = (WebApplication?)ProgramType.GetProperty("App")!.GetValue(null);
                if (app is not null && app.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStarted.IsCancellationRequested) break;
                await Task.Delay(100);
            }
            Assert.NotNull(app);

            using var channel = GrpcChannel.ForAddress("http://127.0.0.1:4242");
            var settings = await new SettingsProto.SettingsProtoClient(channel).GetAllAsync(new GetAllSettingsRequest());
            var tool = await new ToolClient("127.0.0.1").ExecuteToolAsync(new ExecuteToolRequest { ToolId = "no-such-tool" });

            app.Services.GetRequiredService<IHostApplicationLifetime>().StopApplication();
            await main.WaitAsync(TimeSpan.FromSeconds(30));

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
        var feed = new ActivityFeed(2);
        feed.Add(FeedLevel.Info, "a");
        feed.Add(FeedLevel.Info, "b");
        var seen = feed.Count;
        feed.Add(FeedLevel.Error, "c");
        feed.Add(FeedLevel.Info, "d");

        Assert.Equal(new[] { "c", "d" }, feed.GetEntriesSince(seen).Select(e => e.Message));
        Assert.Equal(new[] { "d" }, feed.GetEntriesSince(seen + 1).Select(e => e.Message));
    }
}
