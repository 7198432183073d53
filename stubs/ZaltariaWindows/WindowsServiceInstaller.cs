// Stand-in for the Windows service installer (SCM install/start/stop/uninstall of the host) that
// 014's CLI and tray name. No Windows service control manager here: every command reports
// "Windows only." and exit code 1, as the CLI does off Windows.
namespace Zaltaria.Host;

public static class WindowsServiceInstaller
{
    public static int InstallAndStart(string exePath) => Unsupported();
    public static int Start() => Unsupported();
    public static int TryStop() => Unsupported();
    public static int Restart() => Unsupported();
    public static int Uninstall() => Unsupported();

    /// <summary>No service was started by the stand-in, so there is nothing to stop.</summary>
    public static void RequestStopNoWait()
    {
    }

    private static int Unsupported()
    {
        Console.Error.WriteLine("Windows only.");
        return 1;
    }
}
