using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace Zaltaria.Host;

/// <summary>
/// The <c>--service</c> mode under the service manager. A service runs in session 0, which has no
/// desktop to capture or tray to show, so this keeps one session host (<c>--host</c>: tray, web
/// host, capture) running in the signed-in user's session: it starts one when a user is signed in,
/// starts it again after a crash, and stops the service when it exits cleanly (Quit from the tray,
/// or another session host already running). Stopping the service ends the session host.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class SessionHostWatchdog(IHostApplicationLifetime lifetime, ILogger<SessionHostWatchdog> log) : BackgroundService
{
    private static readonly TimeSpan Retry = TimeSpan.FromSeconds(5);
    private const uint NoSession = 0xFFFFFFFF;
    private const uint CreateUnicodeEnvironment = 0x0000_0400;
    private const uint CreateNoWindow = 0x0800_0000;

    public static Task RunAsync(string[] args)
    {
        var builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder(args);
        builder.Services.AddWindowsService(options => options.ServiceName = WindowsServiceInstaller.ServiceName);
        builder.Services.AddHostedService<SessionHostWatchdog>();
        return builder.Build().RunAsync();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var exe = new SessionHostExe(Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "Zaltaria.Host.exe"));
        while (!stoppingToken.IsCancellationRequested)
        {
            using var host = StartInUserSession(exe);
            if (host is null)
            {
                await Task.Delay(Retry, stoppingToken);
                continue;
            }

            try
            {
                await host.WaitForExitAsync(stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // A Quit from the tray stops the service while the session host is already
                // stopping, so it gets a moment to finish before it is ended.
                if (!host.WaitForExit(5000)) host.Kill(entireProcessTree: true);
                throw;
            }

            if (host.ExitCode == 0)
            {
                log.LogInformation("Session host exited cleanly; stopping the service.");
                lifetime.StopApplication();
                return;
            }

            log.LogWarning("Session host exited with code {Code}; starting it again.", host.ExitCode);
            await Task.Delay(Retry, stoppingToken);
        }
    }

    /// <summary>The session host started as the console session's user, or null while no user is
    /// signed in or the start failed.</summary>
    private Process? StartInUserSession(SessionHostExe exe)
    {
        var session = WTSGetActiveConsoleSessionId();
        if (session == NoSession || !WTSQueryUserToken(session, out var token)) return null;
        var environment = nint.Zero;
        try
        {
            _ = CreateEnvironmentBlock(out environment, token, false);
            var startup = new StartupInfo { cb = Marshal.SizeOf<StartupInfo>(), lpDesktop = @"winsta0\default" };
            var commandLine = new StringBuilder($"\"{exe.Path}\" {SessionHostArgs.Host}");
            if (!CreateProcessAsUserW(token, exe.Path, commandLine, 0, 0, false, CreateUnicodeEnvironment | CreateNoWindow,
                    environment, Path.GetDirectoryName(exe.Path), ref startup, out var started))
            {
                log.LogWarning("Starting the session host in session {Session} failed (error {Error}).", session, Marshal.GetLastWin32Error());
                return null;
            }

            _ = CloseHandle(started.hThread);
            try
            {
                var process = Process.GetProcessById(started.dwProcessId);
                // Opens the Process object's own handle while ours still keeps the process alive.
                _ = process.Handle;
                return process;
            }
            catch (ArgumentException)
            {
                return null;
            }
            finally
            {
                _ = CloseHandle(started.hProcess);
            }
        }
        finally
        {
            if (environment != 0) _ = DestroyEnvironmentBlock(environment);
            _ = CloseHandle(token);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public nint lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public nint hProcess;
        public nint hThread;
        public int dwProcessId;
        public int dwThreadId;
    }

    [DllImport("kernel32.dll")] private static extern uint WTSGetActiveConsoleSessionId();
    [DllImport("wtsapi32.dll", SetLastError = true)] private static extern bool WTSQueryUserToken(uint sessionId, out nint token);
    [DllImport("userenv.dll", SetLastError = true)] private static extern bool CreateEnvironmentBlock(out nint environment, nint token, bool inherit);
    [DllImport("userenv.dll")] private static extern bool DestroyEnvironmentBlock(nint environment);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint handle);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateProcessAsUserW(nint token, string? applicationName, StringBuilder commandLine, nint processAttributes,
        nint threadAttributes, bool inheritHandles, uint creationFlags, nint environment, string? currentDirectory,
        ref StartupInfo startupInfo, out ProcessInformation processInformation);
}
