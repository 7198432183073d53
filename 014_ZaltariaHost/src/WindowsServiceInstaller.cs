using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.ServiceProcess;

namespace Zaltaria.Host;

/// <summary>
/// The ZALTARIA Windows service: registered with the service manager as <c>"exe" --service</c>
/// (automatic start, LocalSystem), which runs <see cref="SessionHostWatchdog"/>. The commands print
/// what happened and return the CLI's exit code (0 done, 1 failed).
/// </summary>
[SupportedOSPlatform("windows")]
public static class WindowsServiceInstaller
{
    public const string ServiceName = "ZALTARIA";

    /// <summary>
    /// Service manager access rights: connect, plus create for registering.
    /// </summary>
    private const uint ScManagerConnect = 0x0001;
    private const uint ScManagerCreateService = 0x0002;
    private const uint ServiceAllAccess = 0xF01FF;
    private const uint ServiceWin32OwnProcess = 0x10;
    private const uint ServiceAutoStart = 2;
    private const uint ServiceErrorNormal = 1;
    private const uint Delete = 0x10000;
    /// <summary>
    /// ERROR_SERVICE_EXISTS. The existing registration, including its binary path, is left as it is
    /// and only started.
    /// </summary>
    private const int ErrorServiceExists = 1073;
    /// <summary>
    /// Start and stop wait up to 30 seconds; after that ServiceController throws TimeoutException,
    /// which is reported as exit 1.
    /// </summary>
    private static readonly TimeSpan StatusWait = TimeSpan.FromSeconds(30);

    /// <summary>Registers the service (kept as it is when already registered) and starts it.</summary>
    public static int InstallAndStart(string exePath)
    {
        var scm = OpenSCManagerW(null, null, ScManagerConnect | ScManagerCreateService);
        if (scm == 0) return Fail($"Cannot open the service manager (error {Marshal.GetLastWin32Error()}); run as administrator.");
        try
        {
            var service = CreateServiceW(scm, ServiceName, ServiceName, ServiceAllAccess, ServiceWin32OwnProcess, ServiceAutoStart,
                ServiceErrorNormal, $"\"{exePath}\" {SessionHostArgs.Service}", null, 0, null, null, null);
            if (service != 0)
                _ = CloseServiceHandle(service);
            else if (Marshal.GetLastWin32Error() is var error and not ErrorServiceExists)
                return Fail($"Cannot register the {ServiceName} service (error {error}).");
        }
        finally
        {
            // The manager handle is closed before Start opens its own through ServiceController.
            _ = CloseServiceHandle(scm);
        }
        return Start();
    }

    public static int Start() => Control(sc =>
    {
        // Only a stopped service is started; one already starting is just waited for.
        if (sc.Status == ServiceControllerStatus.Stopped) sc.Start();
        sc.WaitForStatus(ServiceControllerStatus.Running, StatusWait);
    }, "running");

    public static int TryStop() => Control(sc =>
    {
        // A pending stop is only waited for; an already stopped service returns at once.
        if (sc.Status is ServiceControllerStatus.Running or ServiceControllerStatus.Paused) sc.Stop();
        sc.WaitForStatus(ServiceControllerStatus.Stopped, StatusWait);
    }, "stopped");

    public static int Restart()
    {
        var stopped = TryStop();
        // A failed stop skips the start and returns its own exit code.
        return stopped != 0 ? stopped : Start();
    }

    /// <summary>Stops the service, then deletes its registration.</summary>
    public static int Uninstall()
    {
        // The stop result is ignored, so deletion is tried even when the stop failed or timed out.
        _ = TryStop();
        var scm = OpenSCManagerW(null, null, ScManagerConnect);
        if (scm == 0) return Fail($"Cannot open the service manager (error {Marshal.GetLastWin32Error()}); run as administrator.");
        try
        {
            // The Delete right alone is enough for DeleteService.
            var service = OpenServiceW(scm, ServiceName, Delete);
            if (service == 0) return Fail($"Cannot open the {ServiceName} service (error {Marshal.GetLastWin32Error()}).");
            try
            {
                if (!DeleteService(service)) return Fail($"Cannot delete the {ServiceName} service (error {Marshal.GetLastWin32Error()}).");
            }
            finally
            {
                _ = CloseServiceHandle(service);
            }
        }
        finally
        {
            _ = CloseServiceHandle(scm);
        }
        Console.WriteLine($"{ServiceName} service removed.");
        return 0;
    }

    /// <summary>
    /// Asks the service to stop and returns at once (Quit from the tray, so the watchdog does not
    /// start the session host again). Not installed, or no right to stop it: nothing happens; the
    /// watchdog also ends when the session host exits cleanly.
    /// </summary>
    public static void RequestStopNoWait()
    {
        try
        {
            // InvalidOperationException covers a service that is not installed and access denied;
            // both are ignored here.
            using var sc = new ServiceController(ServiceName);
            // Only a running service is asked to stop; any other status is left as it is.
            if (sc.Status == ServiceControllerStatus.Running) sc.Stop();
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Only these two exception types map to exit 1; any other exception propagates to the caller.
    /// </summary>
    private static int Control(Action<ServiceController> action, string state)
    {
        try
        {
            using var sc = new ServiceController(ServiceName);
            action(sc);
            Console.WriteLine($"{ServiceName} service {state}.");
            return 0;
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ServiceProcess.TimeoutException)
        {
            return Fail(ex.Message);
        }
    }

    private static int Fail(string message)
    {
        Console.Error.WriteLine(message);
        return 1;
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint OpenSCManagerW(string? machineName, string? databaseName, uint desiredAccess);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateServiceW(nint scm, string serviceName, string displayName, uint desiredAccess, uint serviceType,
        uint startType, uint errorControl, string binaryPathName, string? loadOrderGroup, nint tagId, string? dependencies,
        string? serviceStartName, string? password);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint OpenServiceW(nint scm, string serviceName, uint desiredAccess);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DeleteService(nint service);

    [DllImport("advapi32.dll")]
    private static extern bool CloseServiceHandle(nint handle);
}
