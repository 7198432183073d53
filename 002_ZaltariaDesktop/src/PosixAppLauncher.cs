using System.Diagnostics;
using Zaltaria.Abstractions.Desktop;

namespace Zaltaria.Desktop;

/// <summary>
/// Launch priority is executable path, then Linux desktop ID, then macOS bundle ID; a target with
/// none usable on this OS throws platform_unsupported.
/// </summary>
public sealed class PosixAppLauncher : IAppLauncher
{
    public bool IsSupported => OperatingSystem.IsLinux() || OperatingSystem.IsMacOS();

    public Task<LaunchedApp> LaunchAsync(AppLaunchTarget target, CancellationToken ct = default)
    {
        ProcessStartInfo startInfo;
        if (!string.IsNullOrWhiteSpace(target.ExecutablePath))
        {
            startInfo = new ProcessStartInfo(target.ExecutablePath)
            {
                WorkingDirectory = Path.GetDirectoryName(target.ExecutablePath) ?? ""
            };
        }
        else if (!string.IsNullOrWhiteSpace(target.DesktopId) && OperatingSystem.IsLinux())
        {
            // gtk-launch takes the ID without its suffix, so "org.app.desktop" becomes "org.app".
            var desktopId = target.DesktopId.EndsWith(".desktop", StringComparison.Ordinal)
                ? target.DesktopId[..^".desktop".Length]
                : target.DesktopId;
            startInfo = new ProcessStartInfo("gtk-launch");
            startInfo.ArgumentList.Add(desktopId);
        }
        else if (!string.IsNullOrWhiteSpace(target.BundleId) && OperatingSystem.IsMacOS())
        {
            startInfo = new ProcessStartInfo("open");
            startInfo.ArgumentList.Add("-b");
            startInfo.ArgumentList.Add(target.BundleId);
            // open passes only what follows --args to the app, so the marker is added just when
            // arguments exist.
            if (target.Arguments.Count > 0) startInfo.ArgumentList.Add("--args");
        }
        else
        {
            throw new InvalidOperationException("platform_unsupported: no launch target for this platform.");
        }

        foreach (var arg in target.Arguments)
            startInfo.ArgumentList.Add(arg);

        startInfo.UseShellExecute = false;
        using var p = Process.Start(startInfo) ?? throw new InvalidOperationException("launch_failed: process did not start.");
        // For gtk-launch and open the started process is the helper, not the app, so its PID is
        // not reported and 0 is returned.
        var pid = string.IsNullOrWhiteSpace(target.ExecutablePath) ? 0 : p.Id;
        return Task.FromResult(new LaunchedApp(pid));
    }
}
