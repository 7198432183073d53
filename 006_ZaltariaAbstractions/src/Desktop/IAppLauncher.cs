/*
 * Contract for launching an app target; IsSupported reports whether launching is available.
 */
namespace Zaltaria.Abstractions.Desktop;

public interface IAppLauncher
{
    bool IsSupported { get; }

    Task<LaunchedApp> LaunchAsync(AppLaunchTarget target, CancellationToken ct = default);
}
