using Zaltaria.Abstractions.Desktop;
using Zaltaria.Abstractions.Identity;

namespace Zaltaria.Desktop;

/// <summary>
/// Fallback controller: queries return empty results, while actions throw platform_unsupported with
/// the configured reason.
/// </summary>
public sealed class UnsupportedDesktopController : IDesktopController
{
    private readonly string _platform;
    private readonly string _reason;

    public UnsupportedDesktopController(string? platform = null, string? reason = null)
    {
        // A null platform is detected from the OS; anything other than Linux or macOS becomes
        // "unknown".
        _platform = platform ?? (OperatingSystem.IsLinux() ? "linux" : OperatingSystem.IsMacOS() ? "macos" : "unknown");
        _reason = reason ?? "Desktop automation backend is not available on this platform/build.";
    }

    /// <summary>
    /// Listing returns an empty list instead of throwing, so callers can enumerate windows without
    /// special handling.
    /// </summary>
    public Task<IReadOnlyList<OsWindowSnapshot>> ListWindowsAsync(CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<OsWindowSnapshot>>(Array.Empty<OsWindowSnapshot>());

    /// <summary>
    /// Every handle resolves to null, because no windows are known.
    /// </summary>
    public Task<OsWindowSnapshot?> GetWindowAsync(OsWindowHandle handle, CancellationToken ct = default) =>
        Task.FromResult<OsWindowSnapshot?>(null);

    public Task FocusAsync(OsWindowHandle handle, CancellationToken ct = default) => throw Unsupported();
    public Task<ScreenshotResult> CaptureWindowAsync(OsWindowHandle handle, CaptureOptions options, CancellationToken ct = default) => throw Unsupported();
    public Task<ScreenshotResult> CaptureRegionAsync(OsWindowHandle handle, RectInt regionWindowRelative, CaptureOptions options, CancellationToken ct = default) => throw Unsupported();
    public Task MouseMoveAsync(OsWindowHandle handle, PointInt clientPoint, CancellationToken ct = default) => throw Unsupported();
    public Task MouseButtonAsync(OsWindowHandle handle, PointInt clientPoint, MouseButton button, ButtonPhase phase, int clickCount, CancellationToken ct = default) => throw Unsupported();
    public Task MouseWheelAsync(OsWindowHandle handle, PointInt clientPoint, int dx, int dy, CancellationToken ct = default) => throw Unsupported();
    public Task MouseDragAsync(OsWindowHandle handle, PointInt fromClient, PointInt toClient, MouseButton button, int steps, CancellationToken ct = default) => throw Unsupported();
    public Task KeyEventAsync(OsWindowHandle handle, KeySpec key, KeyPhase phase, CancellationToken ct = default) => throw Unsupported();
    public Task TypeTextAsync(OsWindowHandle handle, string text, TypeTextOptions options, CancellationToken ct = default) => throw Unsupported();
    public Task SetBoundsAsync(OsWindowHandle handle, RectInt boundsScreen, CancellationToken ct = default) => throw Unsupported();

    /// <summary>
    /// Both permission states stay null, as neither was checked; the reason explains why.
    /// </summary>
    public Task<DesktopPermissionHealth> GetPermissionHealthAsync(CancellationToken ct = default) =>
        Task.FromResult(new DesktopPermissionHealth(null, null, _reason));

    /// <summary>
    /// Only the last capability depends on the platform and is true only when the platform string
    /// is exactly "linux".
    /// </summary>
    public DesktopCapabilities GetCapabilities() => new(_platform, false, false, _platform == "linux");

    private InvalidOperationException Unsupported() => new("platform_unsupported: " + _reason);
}
