using Stubs.WindowsServices;

namespace Elvitia.Srv.Control;

/// <summary>
/// <c>srvd-control --install [options]</c> registers this binary as the <c>srvd-control</c> service;
/// <c>--uninstall</c> / <c>--force-uninstall</c> remove it. Registration goes through the
/// service-control stand-in (stubs/SrvdServiceControl), which records what it would run.
/// </summary>
public static class ControlServiceInstaller
{
    public const string ServiceName = "srvd-control";

    /// <returns>The exit code when the arguments asked for an install action; null otherwise.</returns>
    public static int? TryHandle(string[] args)
    {
        if (args.Contains("--uninstall") || args.Contains("--force-uninstall"))
        {
            ServiceControlManager.Delete(ServiceName, Console.Out);
            return 0;
        }
        if (!args.Contains("--install")) return null;

        var rest = args.Where(a => a != "--install").ToArray();
        var apphost = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? ServiceName + ".exe" : ServiceName);
        var binary = File.Exists(apphost) ? apphost : Environment.ProcessPath ?? apphost;
        try
        {
            ServiceControlManager.Create(ServiceName, binary,
                string.Join(' ', rest.Select(a => a.Contains(' ') ? "\"" + a.Replace("\"", "\\\"") + new string('\\', a.Length - a.TrimEnd('\\').Length) + "\"" : a)), Console.Out);
            ServiceControlManager.Start(ServiceName, Console.Out);
            return 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Console.Error.WriteLine($"srvd-control: install failed: {ex.Message}");
            return 1;
        }
    }
}
