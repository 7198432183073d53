using System.Runtime.Versioning;
using Zaltaria.Core.Bootstrap;
using Zaltaria.Core.Config;
using Zaltaria.Host.Cli;
using Zaltaria.Host.Tray;

namespace Zaltaria.Host;

/// <summary>
/// Console start: CLI commands first; otherwise build the host, take the single-instance lock,
/// initialize and run. Exit codes as the tray host: 0 normal or another instance running, 3 start
/// failure, 4 port taken. On Windows, <c>--service</c> is the service manager's watchdog and
/// <c>--host</c> the tray session host it starts; elsewhere both run the console host.
/// </summary>
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        if (CliDispatcher.TryHandleNonServerCommands(args, out var exitCode))
        {
            return exitCode;
        }

        if (OperatingSystem.IsWindows() && args.Length > 0)
        {
            if (args[0].Equals(SessionHostArgs.Service, StringComparison.OrdinalIgnoreCase))
            {
                await SessionHostWatchdog.RunAsync(args);
                return 0;
            }

            if (args[0].Equals(SessionHostArgs.Host, StringComparison.OrdinalIgnoreCase))
            {
                return RunTray(args);
            }
        }

        var paths = ZaltariaPaths.FromEnvironment();
        var listenUrl = HostApplication.ResolveListenUrl(paths);
        await using var app = HostApplication.Build(paths, listenUrl, args);
        var singleInstance = app.Services.GetRequiredService<ISingleInstanceLock>();
        if (!singleInstance.TryAcquire(out var failure))
        {
            Console.Error.WriteLine(failure);
            return 0;
        }

        app.Lifetime.ApplicationStopping.Register(singleInstance.Dispose);
        try
        {
            await HostApplication.InitializeAsync(app);
            await app.StartAsync();
        }
        catch (Exception ex) when (HostApplication.IsAddressInUse(ex))
        {
            Console.Error.WriteLine($"Port {new Uri(HostApplication.LocalUrl(listenUrl)).Port} is already in use.");
            return 4;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("ZALTARIA failed to start: " + ex.Message);
            return 3;
        }

        app.Logger.LogInformation("ZALTARIA host listening on {ListenUrl}", listenUrl);
        await app.WaitForShutdownAsync();
        return 0;
    }

    /// <summary>The tray's window and message loop live on their own STA thread.</summary>
    [SupportedOSPlatform("windows")]
    private static int RunTray(string[] args)
    {
        var exit = 0;
        var tray = new Thread(() => exit = WindowsTrayHost.Run(args));
        tray.SetApartmentState(ApartmentState.STA);
        tray.Start();
        tray.Join();
        return exit;
    }
}
