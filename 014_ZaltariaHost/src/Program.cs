using Zaltaria.Core.Bootstrap;
using Zaltaria.Core.Config;
using Zaltaria.Host.Cli;

namespace Zaltaria.Host;

/// <summary>
/// Console start: CLI commands first; otherwise build the host, take the single-instance lock,
/// initialize and run. Exit codes as the tray host: 0 normal or another instance running, 3 start
/// failure, 4 port taken.
/// </summary>
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        if (CliDispatcher.TryHandleNonServerCommands(args, out var exitCode))
        {
            return exitCode;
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
            Console.Error.WriteLine($"Port {new Uri(listenUrl).Port} is already in use.");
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
}
