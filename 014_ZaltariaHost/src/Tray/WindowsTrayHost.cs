/*
 * Starts the web host in this process, then blocks in the tray message loop until the user quits.
 * A second instance only opens the admin UI and exits. Startup failures show a message box and
 * return a nonzero code.
 */
using Zaltaria.Core.Bootstrap;
using Zaltaria.Core.Config;
using Zaltaria.Desktop.Windows;

namespace Zaltaria.Host.Tray;

/// <summary>
/// Tray-only host: single instance + browser-first UI via the tray menu Open ZALTARIA.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class WindowsTrayHost
{
    public static int Run(string[] args)
    {
        WindowsDpi.EnablePerMonitorV2();
        Native.SetCurrentProcessExplicitAppUserModelID("Elvitia.ZALTARIA.Host");

        var paths = ZaltariaPaths.FromEnvironment();
        var listenUrl = HostApplication.ResolveListenUrl(paths);
        var app = HostApplication.Build(paths, listenUrl, args);

        try
        {
            // When another instance holds the lock, the existing host is reused by opening its UI,
            // and this process returns 0 without starting.
            var singleInstance = app.Services.GetRequiredService<ISingleInstanceLock>();
            if (!singleInstance.TryAcquire(out var lockFile))
            {
                AdminBrowser.OpenUi(listenUrl);
                return 0;
            }

            app.Lifetime.ApplicationStopping.Register(() => singleInstance.Dispose());

            try
            {
                // Exit code 4 means the listen port was already in use, and 3 means any other
                // initialization or start failure.
                HostApplication.InitializeAsync(app).GetAwaiter().GetResult();
                app.StartAsync().GetAwaiter().GetResult();
            }
            catch (Exception ex) when (HostApplication.IsAddressInUse(ex))
            {
                Native.MessageBoxW(
                    IntPtr.Zero,
                    $"Port {new Uri(HostApplication.LocalUrl(listenUrl)).Port} is already in use.",
                    "ZALTARIA",
                    0x10);
                return 4;
            }
            catch (Exception ex)
            {
                Native.MessageBoxW(IntPtr.Zero, ex.Message, "ZALTARIA failed to start", 0x10);
                return 3;
            }

            var logger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Zaltaria.Host");
            logger.LogInformation("ZALTARIA host listening on {ListenUrl} (tray, STA)", listenUrl);
            DesktopAdminShortcut.Ensure(listenUrl);

            var env = app.Services.GetRequiredService<IWebHostEnvironment>();
            var sessions = app.Services.GetRequiredService<RemoteSessionTracker>();
            var remote = app.Services.GetRequiredService<DesktopRemoteGate>();
            var files = app.Services.GetRequiredService<FileShareGate>();
            var updates = app.Services.GetRequiredService<HostUpdateService>();

            // Created on this thread because RunLoop must pump messages for the window the
            // constructor creates; using disposes it after the loop.
            using var tray = new NativeTrayIcon(
                listenUrl: listenUrl,
                contentRoot: env.ContentRootPath,
                sessions: sessions,
                remote: remote,
                files: files,
                updates: updates,
                logger: logger,
                quit: () =>
                {
                    // Stops the host synchronously before posting WM_QUIT, so RunLoop only ends
                    // once the server is down.
                    app.StopAsync().GetAwaiter().GetResult();
                    Native.PostQuitMessage(0);
                },
                drainHost: () => app.StopAsync());

            tray.RunLoop();
            // Covers loop exits that did not go through the quit delegate, such as the window
            // being destroyed.
            app.StopAsync().GetAwaiter().GetResult();
            logger.LogInformation("ZALTARIA host stopped.");
            return 0;
        }
        finally
        {
            // Runs on every path, including the early returns for a second instance or a failed
            // start.
            app.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
    }

    internal static void OpenUi(string listenUrl, string path = "/ui")
    {
        AdminBrowser.OpenUi(listenUrl, path);
    }
}
