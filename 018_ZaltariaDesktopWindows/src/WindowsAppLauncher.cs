using System.Diagnostics;
using Zaltaria.Abstractions.Desktop;

namespace Zaltaria.Desktop.Windows;

public sealed class WindowsAppLauncher : IAppLauncher
{
    public bool IsSupported => OperatingSystem.IsWindows();

    public Task<LaunchedApp> LaunchAsync(AppLaunchTarget target, CancellationToken ct = default)
    {
        // Only a direct executable path is supported; the shell is not used.
        if (string.IsNullOrWhiteSpace(target.ExecutablePath))
            throw new InvalidOperationException("platform_unsupported: Windows launch needs an executable path.");

        var psi = new ProcessStartInfo(target.ExecutablePath)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(target.ExecutablePath) ?? "",
        };
        // ArgumentList quotes each argument separately, so arguments with spaces reach the program
        // intact.
        foreach (var arg in target.Arguments)
            psi.ArgumentList.Add(arg);

        using var process = Process.Start(psi)
            ?? throw new InvalidOperationException("launch_failed: process did not start.");
        // Only the id is kept; disposing the Process object does not end the child.
        return Task.FromResult(new LaunchedApp(process.Id));
    }
}
