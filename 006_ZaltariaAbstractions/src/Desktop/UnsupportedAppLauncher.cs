using System.Threading;
using System.Threading.Tasks;

namespace Zaltaria.Abstractions.Desktop;

/// <summary>Fail-closed launcher for platforms without a concrete implementation (e.g. Linux in v1).
/// <see cref="IsSupported"/> is false and <see cref="LaunchAsync"/> always throws with the canonical
/// <c>platform_unsupported: </c> message prefix.</summary>
public sealed class UnsupportedAppLauncher : IAppLauncher
{
    /// <summary>
    /// Constant false, so callers that check IsSupported first never reach the throwing LaunchAsync
    /// on this launcher.
    /// </summary>
    public bool IsSupported => false;

    /// <summary>
    /// Throws synchronously instead of returning a faulted task, so the exception surfaces at the
    /// call itself, before any await.
    /// </summary>
    public Task<LaunchedApp> LaunchAsync(AppLaunchTarget target, CancellationToken ct = default)
        => throw new System.InvalidOperationException("platform_unsupported: app launch is not available on this platform.");
}
