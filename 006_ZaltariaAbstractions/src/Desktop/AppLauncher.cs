using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Zaltaria.Abstractions.Desktop;

/// <summary>Everything needed to start an application: an executable path plus optional Windows-style
/// AppUserModelID and macOS-style bundle identifier. Platform implementations use whichever fields
/// they understand and ignore the rest.</summary>
/// <param name="ExecutablePath">Absolute path to the application's executable (on macOS, the Mach-O
/// binary inside the bundle's Contents/MacOS/ directory).</param>
/// <param name="DesktopId">Windows AppUserModelID (e.g. "Microsoft.WindowsNotepad_8wekyb3d8bbwe!App"),
/// or null when not applicable.</param>
/// <param name="BundleId">macOS bundle identifier (e.g. "com.apple.TextEdit"), or null when not
/// applicable.</param>
public sealed record AppLaunchTarget(string ExecutablePath, string? DesktopId = null, string? BundleId = null)
{
    /// <summary>Command-line arguments to pass to the launched process. Defaults to empty.</summary>
    public IReadOnlyList<string> Arguments { get; init; } = [];
}

/// <summary>
/// Process id of the started process as reported by the platform launcher. It can stop being valid
/// once that process exits, so callers should not treat it as a lasting identity.
/// </summary>
public sealed record LaunchedApp(int Pid);

/// <summary>Platform-implementable abstraction for launching applications.</summary>
public interface IAppLauncher
{
    /// <summary>False when the current platform does not support launching applications (e.g. Linux in v1).
    /// Callers should check this before calling <see cref="LaunchAsync"/>.</summary>
    bool IsSupported { get; }

    /// <summary>Launches the application described by <paramref name="target"/>.</summary>
    /// <exception cref="InvalidOperationException">Thrown when <see cref="IsSupported"/> is false — the
    /// message is prefixed with <c>platform_unsupported: </c> so callers can match on that.</exception>
    Task<LaunchedApp> LaunchAsync(AppLaunchTarget target, CancellationToken ct = default);
}
