using Stubs.WindowsServices;

namespace Elvitia.Srv.Host;

/// <summary>
/// <c>srvd --install [options]</c> registers this binary as the <c>srvd</c> service with the given
/// options; <c>srvd --uninstall</c> removes it. Service registration is a host action, so it goes
/// through the service-control stand-in (stubs/SrvdServiceControl), which records what it would run.
/// </summary>
public static class ServiceInstaller
{
    public const string ServiceName = "srvd";

    /// <returns>The exit code when the arguments asked for an install action; null otherwise.</returns>
    public static int? TryHandle(string[] args)
    {
        if (args.Contains("--uninstall"))
        {
            ServiceControlManager.Delete(ServiceName, Console.Out);
            return 0;
        }
        if (!args.Contains("--install"))
        {
            return null;
        }
        var rest = args.Where(a => a != "--install").ToArray();
        if (Program.UnknownCommandLineOption(rest) is { } unknown)
        {
            Console.Error.WriteLine($"srvd: unknown option '{unknown}'.");
            return 2;
        }
        // The apphost beside srvd.dll, not the dotnet host that may be running it.
        var apphost = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? ServiceName + ".exe" : ServiceName);
        var binary = File.Exists(apphost) ? apphost : Environment.ProcessPath ?? apphost;
        try
        {
            ServiceControlManager.Create(ServiceName, binary, string.Join(' ', rest.Select(Quote)), Console.Out);
            ServiceControlManager.Start(ServiceName, Console.Out);
            return 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Console.Error.WriteLine($"srvd: install failed: {ex.Message}");
            return 1;
        }
    }

    private static string Quote(string argument) =>
        argument.Contains(' ') ? "\"" + argument.Replace("\"", "\\\"") + new string('\\', argument.Length - argument.TrimEnd('\\').Length) + "\"" : argument;
}
